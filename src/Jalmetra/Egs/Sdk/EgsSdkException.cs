using System;
using Jalmetra.Egs.Sdk.Connect;

namespace Jalmetra.Egs.Sdk
{
    public class EgsSdkException : Exception
    {
        public ResultCode ResultCode { get; }

        /// <summary>
        /// Set when a Connect login answered InvalidUser: CreateUserAsync takes it to create the
        /// user.
        /// </summary>
        public ContinuanceToken ContinuanceToken { get; set; }

        public EgsSdkException(string message) : base(message)
        {
        }

        public EgsSdkException(ResultCode resultCode, string operation)
            : base(operation + " failed: " + resultCode)
        {
            ResultCode = resultCode;
        }
    }
}
