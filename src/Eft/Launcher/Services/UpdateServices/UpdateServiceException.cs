using System;

namespace Eft.Launcher.Services.UpdateServices
{
    /// <summary>
    /// An update-service failure identified by a code; the args pass unchanged to the base exception.
    /// </summary>
    public class UpdateServiceException : JalmetraException
    {
        public UpdateServiceException(JalmetraExceptionCode code, params string[] args) : base(code, args)
        {
        }
    }
}
