/*
 * Exception raised by the consistency service, built from a JalmetraExceptionCode with string
 * arguments and optionally an inner exception.
 */
using System;

namespace Eft.Launcher.Services.ConsistencyService
{
  public class ConsistencyServiceException : JalmetraException
  {
    public ConsistencyServiceException(JalmetraExceptionCode code, params string[] args) : base(code, args)
    {
    }

    public ConsistencyServiceException(JalmetraExceptionCode code, Exception innerException, params string[] args) : base(code, innerException, args)
    {
    }
  }
}
