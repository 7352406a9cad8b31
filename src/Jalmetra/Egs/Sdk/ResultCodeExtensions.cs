/*
 * Turns SDK result codes into EgsSdkException. EnsureSuccess accepts only Success, while Ensure
 * accepts any code in the given list, so NotFound passes only when it is listed.
 */
using System;

namespace Jalmetra.Egs.Sdk
{
    public static class ResultCodeExtensions
    {
        public static void EnsureSuccess(this ResultCode code, string operation)
        {
            if (code != ResultCode.Success)
                throw new EgsSdkException(code, operation);
        }

        public static void Ensure(ResultCode code, ResultCode[] accepted, string operation)
        {
            if (Array.IndexOf(accepted, code) < 0)
                throw new EgsSdkException(code, operation);
        }
    }
}
