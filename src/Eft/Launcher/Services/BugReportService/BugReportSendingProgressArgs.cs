/*
 * Immutable event data for bug report sending: the current state and a percent, both set once in
 * the constructor.
 */
using System;

namespace Eft.Launcher.Services.BugReportService
{
  public class BugReportSendingProgressArgs : EventArgs
  {
    public BugReportSendingState State { get; }

    /// <summary>
    /// Percent, 0 to 100.
    /// </summary>
    public int Progress { get; }

    public BugReportSendingProgressArgs(BugReportSendingState state, int progress)
    {
      State = state;
      Progress = progress;
    }
  }
}
