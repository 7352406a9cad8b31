/*
 * Exception raised by the auth service, built from a JalmetraExceptionCode with string arguments
 * and optionally an inner exception.
 */
using System;

namespace Eft.Launcher.Services.AuthService
{
  public class AuthServiceException : JalmetraException
  {
    public AuthServiceException(JalmetraExceptionCode code, params string[] args) : base(code, args)
    {
    }

    public AuthServiceException(JalmetraExceptionCode code, Exception innerException, params string[] args) : base(code, innerException, args)
    {
    }
  }
}
