/*
 * Turns numeric error codes into plain exceptions with fixed English messages. GetErrorMessage
 * looks the code up in a switch, and CreateError and CreateErrorWithDetail build an Exception
 * around that text, the second adding caller-supplied detail. The global alias makes the class
 * reachable as ExceptionTranslator from every file in the project. WrapException hands back the
 * exception it receives unchanged.
 */
global using ExceptionTranslator = MelmeTro.Support.DataErrors;
using System;

namespace MelmeTro.Support
{
    /// <summary>
    /// Maps numeric codes to the provider's standard error messages.
    /// </summary>
    internal sealed class DataErrors
    {
        /// <summary>
        /// An unknown code gives an Exception whose message is empty, not an error of its own.
        /// </summary>
        internal static Exception CreateError(int code)
        {
            return new Exception(GetErrorMessage(code));
        }

        internal static Exception CreateErrorWithDetail(int code, string detail)
        {
            // The detail follows the message after a colon; an unknown code leaves only ":" and
            // the detail.
            return new Exception(string.Concat(GetErrorMessage(code), ":", detail));
        }

        /// <summary>
        /// Only nine codes have text (101, 200, 201, 240, 300, 301, 302, 401 and 450); every other
        /// code, including zero and negative numbers, falls through to the default branch.
        /// </summary>
        internal static string GetErrorMessage(int code)
        {
            string message;
            switch (code)
            {
                case 101:
                    {
                        message = "The command could not be executed within the specified timeout.";
                        break;
                    }
                case 200:
                    {
                        message = "The connection is already open.";
                        break;
                    }
                case 201:
                    {
                        message = "Cannot execute a command on a closed connection.";
                        break;
                    }
                case 240:
                    {
                        message = "You must specify a connection object before executing the command.";
                        break;
                    }
                case 300:
                    {
                        message = "Cannot read a closed data reader.";
                        break;
                    }
                case 301:
                    {
                        message = "Cannot access values on result set without calling Read() at least once.";
                        break;
                    }
                case 302:
                    {
                        message = "Cannot read past the last record in the result set.";
                        break;
                    }
                case 401:
                    {
                        message = "Unable to resolve the function name.";
                        break;
                    }
                case 450:
                    {
                        message = "The specified command cannot be executed when offline.";
                        break;
                    }
                default:
                    {
                        // Codes without an entry, such as 400, return an empty message.
                        message = "";
                        break;
                    }
            }
            return message;
        }

        /// <summary>
        /// Returns the very instance it receives, with no new exception wrapped around it, so a
        /// null argument comes back as null.
        /// </summary>
        internal static Exception WrapException(Exception error)
        {
            return error;
        }
    }
}
