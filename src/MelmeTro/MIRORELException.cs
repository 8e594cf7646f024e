using System;

namespace MelmeTro
{
    /// <summary>
    /// An error raised by an operation, a formatter or the engine: a code (scope), a message and details.
    /// </summary>
    public class MIRORELException : Exception
    {
        private string code;
        private string details;

        public MIRORELException(string code, string message) : this(code, message, null)
        {
        }

        public MIRORELException(string code, string message, string details) : base(message)
        {
            this.code = code;
            this.details = details;
        }

        public string GetMessage() { return Message; }

        public string GetDetails() { return details; }
    }
}
