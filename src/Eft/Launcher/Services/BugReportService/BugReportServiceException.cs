/*
 * A bug report failure as a JalmetraException with a code and string arguments, with or without an
 * inner exception.
 */
using System;

namespace Eft.Launcher.Services.BugReportService
{
  public class BugReportServiceException : JalmetraException
  {
    public BugReportServiceException(JalmetraExceptionCode code, params string[] args) : base(code, args)
    {
    }

    public BugReportServiceException(JalmetraExceptionCode code, Exception innerException, params string[] args) : base(code, innerException, args)
    {
    }
  }
}
