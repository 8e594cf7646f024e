using System;

namespace MelmeTro
{
    /// <summary>
    /// An operation's input is missing or wrong.
    /// </summary>
    public class MissingParameterException : MIRORELException
    {
        public MissingParameterException(string message) : base("mirorel:parameter", message)
        {
        }

        public MissingParameterException(Exception cause) : this(cause.Message)
        {
        }
    }
}
