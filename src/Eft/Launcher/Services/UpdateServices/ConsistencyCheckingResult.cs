/*
 * Collects the outcome of one consistency check. Callers record broken file paths one by one with
 * AddBrokenFile, or mark the whole check failed with SetFailure. SetFailure returns the same
 * object, so it can be returned in one expression. IsSuccess reads both the reason and the list.
 * IsFullCheck reports the mode given at construction.
 */
using System.Collections.Generic;
using Eft.Launcher.Services.ConsistencyService;
using PriteRix.Services.UpdateServices;

namespace Eft.Launcher.Services.UpdateServices
{
    /// <summary>
    /// The outcome of one consistency check: it succeeds when the info could be read and no file is broken.
    /// </summary>
    public class ConsistencyCheckingResult : IConsistencyCheckingResult
    {
        /// <summary>
        /// Duplicates are kept: adding one path twice lists it twice.
        /// </summary>
        private readonly List<string> _brokenFiles = new List<string>();
        private readonly ConsistencyCheckingMode _mode;
        private ConsistencyCheckingFailureReason? _failureReason;

        public ConsistencyCheckingResult(ConsistencyCheckingMode mode)
        {
            _mode = mode;
        }

        /// <summary>
        /// A failure reason alone fails the check, even with no broken files.
        /// </summary>
        public bool IsSuccess => _failureReason == null && _brokenFiles.Count == 0;

        public IReadOnlyList<string> BrokenFiles => _brokenFiles;

        public bool IsFullCheck => _mode == ConsistencyCheckingMode.Full;

        public ConsistencyCheckingResult SetFailure(ConsistencyCheckingFailureReason reason)
        {
            _failureReason = reason;
            return this;
        }

        public void AddBrokenFile(string path)
        {
            _brokenFiles.Add(path);
        }
    }
}
