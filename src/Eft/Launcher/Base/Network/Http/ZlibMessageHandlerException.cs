/*
 * Exception type for the Zlib message handler, built from a message and optionally the exception
 * that caused it.
 */
using System;

namespace Eft.Launcher.Base.Network.Http
{
    internal class ZlibMessageHandlerException : Exception
    {
        public ZlibMessageHandlerException(string message) : base(message)
        {
        }

        public ZlibMessageHandlerException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
