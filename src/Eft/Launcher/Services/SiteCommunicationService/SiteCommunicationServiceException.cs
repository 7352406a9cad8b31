/*
 * Exception raised by the site communication service, built from a JalmetraExceptionCode with
 * string arguments and optionally an inner exception.
 */
using System;

namespace Eft.Launcher.Services.SiteCommunicationService
{
  public class SiteCommunicationServiceException : JalmetraException
  {
    public SiteCommunicationServiceException(JalmetraExceptionCode code, params string[] args) : base(code, args)
    {
    }

    public SiteCommunicationServiceException(JalmetraExceptionCode code, Exception innerException, params string[] args) : base(code, innerException, args)
    {
    }
  }
}
