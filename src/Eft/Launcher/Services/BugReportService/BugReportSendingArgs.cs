/*
 * Event data for a bug report send attempt: category name, crash type and a success flag. The flag
 * is a public mutable field, so handlers can change it; the other two are read-only.
 */
using Eft.Launcher.Services.GameService;

namespace Eft.Launcher.Services.BugReportService
{
  public class BugReportSendingArgs : System.EventArgs
  {
    public bool IsSendingSuccessful;
    private readonly string _categoryNameEn;
    private readonly CrashType _crashType;

    public string CategoryNameEn => _categoryNameEn;

    public CrashType CrashType => _crashType;

    public BugReportSendingArgs(bool isSendingSuccessful, string categoryNameEn, CrashType crashType)
    {
      IsSendingSuccessful = isSendingSuccessful;
      _categoryNameEn = categoryNameEn;
      _crashType = crashType;
    }
  }
}
