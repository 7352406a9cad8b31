/*
 * Exception type that carries only a message and, optionally, the exception that caused it.
 */
using System;

namespace Eft.Launcher.Services.UpdateServices
{
    public class UpdateFileFormatException : Exception
    {
        public UpdateFileFormatException(string message) : base(message) { }
        /// <summary>
        /// The causing exception becomes InnerException, keeping its stack trace.
        /// </summary>
        public UpdateFileFormatException(string message, Exception innerException) : base(message, innerException) { }
    }
}
