/*
 * Immutable result of sending a bug report: how many reports remain and the report's identifier.
 */
namespace Eft.Launcher.Services.SiteCommunicationService
{
  public class BugReportSendingResult
  {
    private readonly int _bugReportsLeft;
    private readonly string _bugReportId;

    public int BugReportsLeft => _bugReportsLeft;
    public string BugReportId => _bugReportId;

    public BugReportSendingResult(int bugReportsLeft, string bugReportId)
    {
      _bugReportsLeft = bugReportsLeft;
      _bugReportId = bugReportId;
    }
  }
}
