/*
 * The file operations FileManager carries out: moving with optional overwrite, deleting one or
 * many paths, and opening a stream.
 */
using System.Collections.Generic;
using System.IO;

namespace PriteRix.Utils
{
    public interface IFileManager
    {
        void Move(string sourcePath, string destinationPath, bool overwrite);
        void Delete(IEnumerable<string> paths);
        void Delete(string path);
        Stream CaptureFile(string path, FileMode mode, FileAccess access, FileShare share);
    }
}
