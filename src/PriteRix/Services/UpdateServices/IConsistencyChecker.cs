/*
 * Contract for checking a branch's installed files in a chosen mode, with optional (processed,
 * total) progress reports and cancellation, and for reading a branch's consistency info.
 */
using System;
using System.Threading;
using Eft.Launcher.Services.SettingsService;
using Eft.Launcher.Services.UpdateServices;

namespace PriteRix.Services.UpdateServices
{
    public interface IConsistencyChecker
    {
        ConsistencyCheckingResult Check(Branch branch, ConsistencyCheckingMode mode,
            Action<(int processed, int total)>? onProgress, CancellationToken cancellationToken = default);

        ConsistencyInfo ReadConsistencyInfo(Branch branch);
    }
}
