/*
 * Serves a file-scheme request from disk by building a Windows path from the URL host, a
 * string-table value and the local path, with the MIME type taken from the extension.
 */
using System;
using System.IO;
using CefSharp;

internal class FileSchemeHandlerFactory : ISchemeHandlerFactory
{
    /// <inheritdoc/>
    public IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request)
    {
        var uri = new Uri(request.Url);
        string filePath = (uri.Host + StringTable.grq(38481) + uri.LocalPath).Replace('/', '\\');
        string mimeType = Cef.GetMimeType(Path.GetExtension(filePath));
        return ResourceHandler.FromFilePath(filePath, mimeType, true);
    }
}
