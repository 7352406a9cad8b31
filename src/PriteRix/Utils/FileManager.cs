/*
 * Carries out IFileManager with System.IO calls and logs each move and delete that succeeds at
 * debug level. The batch Delete calls the single-path Delete for each path. It turns an
 * IOException into a warning so the loop goes on, while other exceptions, such as
 * UnauthorizedAccessException, still end it.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Extensions.Logging;

namespace PriteRix.Utils
{
    internal class FileManager : IFileManager
    {
        private readonly ILogger<FileManager> _logger;

        public FileManager(ILogger<FileManager> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// With overwrite an existing destination is replaced.
        /// </summary>
        public void Move(string sourcePath, string destinationPath, bool overwrite)
        {
            // Without overwrite, an existing destination makes File.Move throw an IOException.
            // With it, that file is deleted first, so the replace takes two steps and is not
            // atomic.
            if (overwrite && File.Exists(destinationPath))
                File.Delete(destinationPath);
            File.Move(sourcePath, destinationPath);
            _logger.LogDebug("Moved {Source} to {Destination}", sourcePath, destinationPath);
        }

        /// <summary>
        /// A file that can't be deleted is logged and skipped, so the others still go.
        /// </summary>
        public void Delete(IEnumerable<string> paths)
        {
            foreach (var path in paths)
            {
                try
                {
                    Delete(path);
                }
                catch (IOException ex)
                {
                    _logger.LogWarning(ex, "Could not delete {Path}", path);
                }
            }
        }

        public void Delete(string path)
        {
            // File.Delete does not throw for a missing file whose folder exists, so such a path is
            // still logged as deleted.
            File.Delete(path);
            _logger.LogDebug("Deleted {Path}", path);
        }

        public Stream CaptureFile(string path, FileMode mode, FileAccess access, FileShare share)
        {
            // The caller owns the returned stream and must dispose it.
            return new FileStream(path, mode, access, share);
        }
    }
}
