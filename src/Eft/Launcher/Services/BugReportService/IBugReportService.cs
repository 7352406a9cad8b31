using System;

namespace Eft.Launcher.Services.BugReportService
{
    public interface IBugReportService : IDisposable
    {
    }
}
