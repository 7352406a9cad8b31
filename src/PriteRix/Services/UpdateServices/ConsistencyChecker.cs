/*
 * Compares a branch's installed game files against a list of expected entries, each with a path,
 * size, checksum and critical flag. Check gets the list from ReadConsistencyInfo. That method
 * first reads data through the resource injector from the main executable. If that fails, it reads
 * a consistency file in the game root instead. Each entry is then tested for existence and length,
 * and sometimes by a byte-sum checksum. Mismatching paths are collected in the result, progress is
 * reported per entry, and the outcome, the time taken and up to five broken paths are logged.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Jalmetra.Enterprise.Tools.ResourceInjector;
using PriteRix;
using PriteRix.Logging;
using Eft.Launcher;
using Eft.Launcher.Services.SettingsService;
using Eft.Launcher.Services.UpdateServices;
using Microsoft.Extensions.Logging;

namespace PriteRix.Services.UpdateServices
{
    internal class ConsistencyChecker : IConsistencyChecker
    {
        private readonly IResourceInjector                    _resourceInjector;
        private readonly ILogger<ConsistencyChecker>          _logger;
        
        public ConsistencyChecker(IResourceInjector resourceInjector, ILogger<ConsistencyChecker> logger)
        {
            _resourceInjector     = resourceInjector;
            _logger               = logger;
        }
        
        public ConsistencyCheckingResult Check(Branch branch, ConsistencyCheckingMode mode,
            Action<(int processed, int total)>? onProgress, CancellationToken cancellationToken = default)
        {
            _logger.LogDebug("The consistency checking is started (mode: {mode}).", mode);
            var checkResult = new ConsistencyCheckingResult(mode);
            // SkipChecking returns an empty result at once, without reading the list or touching
            // any file.
            if (mode == ConsistencyCheckingMode.SkipChecking)
                return checkResult;
            
            var startingTimestamp = Stopwatch.GetTimestamp();
            
            ConsistencyInfo? consistencyInfo = null;
            // A failure from both sources of the list becomes a failure result here instead of an
            // exception reaching the caller.
            try
            {
                consistencyInfo = ReadConsistencyInfo(branch);
            }
            catch
            {
                return checkResult.SetFailure(ConsistencyCheckingFailureReason.FailedToReadConsistencyFile);
            }

            var gameRootDir = branch.GetGameRootDir();
            var fullPassCheck = mode == ConsistencyCheckingMode.FullChecking;

            for (int i = 0; i < consistencyInfo.Entries.Length; i++)
            {
                // Cancellation throws, so the partly filled result is not returned.
                cancellationToken.ThrowIfCancellationRequested();
                // Progress is reported before each entry, so calls run from (0, total) to (total -
                // 1, total); with no entries it is never called.
                onProgress?.Invoke((i, consistencyInfo.Entries.Length));
                
                var entry = consistencyInfo.Entries[i];
                var file = Path.Combine(gameRootDir, entry.Path);
                try
                {
                    // The cheap tests run first: a missing file or a wrong length marks the entry
                    // broken without reading it. The contents are summed only in full mode or for
                    // critical entries, and only when the expected checksum is nonzero. For
                    // example, in quick mode a non-critical file of the right size passes even if
                    // its bytes differ.
                    if (!File.Exists(file) || new FileInfo(file).Length != entry.Size
                        || (fullPassCheck || entry.IsCritical)
                               && entry.Checksum != 0
                               && CalculateChecksum(file) != entry.Checksum)
                    {
                        checkResult.AddBrokenFile(entry.Path);
                    }
                }
                catch (FileNotFoundException)
                {
                    checkResult.AddBrokenFile(entry.Path);
                }
            }

            // Timestamp ticks divided by Stopwatch.Frequency give seconds; the log message below
            // truncates them to whole seconds.
            var elapsed = TimeSpan.FromSeconds((double)(Stopwatch.GetTimestamp() - startingTimestamp) / Stopwatch.Frequency);
            // The scope attaches the full broken list, while the message text only says SUCCESS or
            // BROKEN.
            using (_logger.BeginScope(new Dictionary<string, object>{{"BrokenFiles", checkResult.BrokenFiles}}))
            {
                _logger.Log(
                    checkResult.IsSuccess ? LogLevel.Debug : LogLevel.Warning,
                    "The consistency checking completed with the following results: {result}. It took {seconds} seconds.",
                    checkResult.IsSuccess ? "SUCCESS" : "BROKEN", (int)elapsed.TotalSeconds);
            }
            
            if (!checkResult.IsSuccess)
            {
                using var fileOnlyScope = _logger.FileOnlyScope();
                // Only the first five broken paths go into the message text.
                _logger.LogWarning("Some of files are broken: {brokenFiles}", checkResult.BrokenFiles.Take(5).ToList());
            }
            return checkResult;
        }

        public ConsistencyInfo ReadConsistencyInfo(Branch branch)
        {
            _logger.LogDebug("Trying to read the consistency info from the resource...");
            ConsistencyInfo? consistencyInfo;
            try
            {
                using var stream = new MemoryStream(); 
                var exeFilePath  = branch.GetGameMainExeFilePath();
                // The version string read from the executable is the key passed to the resource
                // injector.
                var dataType     = JalmetraVersion.FromFile(exeFilePath).ToString();
                _resourceInjector.Read(stream, exeFilePath, dataType);
                // Rewinding is needed because writing left the position at the end, where parsing
                // would find no data.
                stream.Position = 0;
                consistencyInfo = ConsistencyInfo.FromStream(stream);
            }
            catch (Exception ex)
            {
                consistencyInfo = null;
                _logger.LogWarning(ex,
                    "Attempt to read the consistency info from the resource is failed. Fall back to try reading it " +
                    "from the " + ConsistencyInfo.FileName + " file.");
            }

            // If the fallback also fails, the error is logged and rethrown, and Check turns it
            // into a failure result.
            if (consistencyInfo is null)
            {
                try
                {
                    consistencyInfo = ReadConsistencyInfoOldWay(branch);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, 
                        "Unexpected exception occured. None of the ways to read the consistnecy info were successful.");
                    throw;
                }
            }
            
            _logger.LogDebug("The consistency info is read. {fileCount} entries are found.", consistencyInfo.Entries.Length);
            return consistencyInfo;
        }

        private ConsistencyInfo ReadConsistencyInfoOldWay(Branch branch)
        {
            _logger.LogWarning("Trying to read the consistency info from the " + ConsistencyInfo.FileName + " file.");
            var consistencyInfoFile = Path.Combine(branch.GetGameRootDir(), ConsistencyInfo.FileName);
            // A missing file raises an UpdateServiceException with the FileNotFound code and the
            // path.
            if (!File.Exists(consistencyInfoFile))
            {
                _logger.LogError("Consistency file {file} not found.", consistencyInfoFile);
                throw new UpdateServiceException(JalmetraExceptionCode.FileNotFound, consistencyInfoFile);
            }
            
            using var fileStream = File.OpenRead(consistencyInfoFile);
            return ConsistencyInfo.FromStream(fileStream);
        }

        /// <summary>
        /// The checksum is the plain sum of every byte as a value from 0 to 255. For example, bytes
        /// 1, 2, 255 give 258, an empty file gives 0, and byte order does not affect it.
        /// </summary>
        private static int CalculateChecksum(string filePath)
        {
            using var fs = File.OpenRead(filePath);
            const int chunkSize = 1024 * 1024;
            // The pool may hand out an array longer than 1 MiB. Reads use its full length, and the
            // finally block always returns it.
            var bytes = ArrayPool<byte>.Shared.Rent(chunkSize);
            try
            {
                int result = 0;
                int count;
                // Read returns 0 only at end of file, so partial reads are summed over exactly
                // count bytes.
                while ((count = fs.Read(bytes, 0, bytes.Length)) != 0)
                {
                    for (int i = 0; i < count; i++)
                        result += bytes[i];
                }

                return result;
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(bytes);
            }
        }
    }
}
