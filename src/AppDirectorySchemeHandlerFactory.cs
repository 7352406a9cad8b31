/*
 * Maps a custom-scheme URL path onto a file inside a fixed subfolder of the application base
 * directory and serves it. Paths that resolve outside that folder, or to no file, get a 404 error
 * page instead.
 */
using System;
using System.IO;
using System.Net;
using CefSharp;

internal class AppDirectorySchemeHandlerFactory : ISchemeHandlerFactory
{
    /// <inheritdoc/>
    public IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request)
    {
        var uri = new Uri(request.Url);
        string baseDirectory = Path.GetFullPath(Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory,
            StringTable.grq(33758)));
        // GetFullPath resolves ".." segments first, so "/../x.dll" lands above the folder and
        // fails the check below.
        string filePath = Path.GetFullPath(Path.Combine(
            baseDirectory,
            uri.LocalPath.TrimStart('/').Replace('/', '\\')));

        if (!IsInsideDirectory(baseDirectory, filePath) || !File.Exists(filePath))
        {
            return ResourceHandler.ForErrorMessage(StringTable.grq(46406) + filePath + StringTable.grq(46463), HttpStatusCode.NotFound);
        }

        string mimeType = Cef.GetMimeType(Path.GetExtension(filePath));
        return ResourceHandler.FromFilePath(filePath, mimeType, true);
    }

    private static bool IsInsideDirectory(string directory, string path)
    {
        // The added separator stops a sibling such as "web2" from matching base "web"; letter case
        // is ignored.
        string prefix = directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }
}
