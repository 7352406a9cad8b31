// A stand-in for CefSharp's Cef class and settings (CefSharp.Core): keeps the settings it is initialised with.
// There is no browser process behind it.
using System;
using System.Collections.Generic;

namespace CefSharp
{
    public static class Cef
    {
        private static readonly Dictionary<string, string> s_mimeTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["html"] = "text/html",
            ["htm"] = "text/html",
            ["css"] = "text/css",
            ["js"] = "text/javascript",
            ["json"] = "application/json",
            ["png"] = "image/png",
            ["jpg"] = "image/jpeg",
            ["jpeg"] = "image/jpeg",
            ["gif"] = "image/gif",
            ["svg"] = "image/svg+xml",
            ["ico"] = "image/x-icon",
            ["woff"] = "font/woff",
            ["woff2"] = "font/woff2",
            ["txt"] = "text/plain",
        };

        public static bool IsInitialized { get; private set; }

        public static CefSettingsBase Settings { get; private set; }

        /// <summary>
        /// Always returns true and starts nothing. CefSharp's Initialize returns false when CEF
        /// fails to start.
        /// </summary>
        public static bool Initialize(CefSettingsBase settings)
        {
            if (IsInitialized)
            {
                throw new InvalidOperationException("Cef can only be initialized once per process.");
            }
            Settings = settings;
            IsInitialized = true;
            return true;
        }

        public static void Shutdown()
        {
            IsInitialized = false;
        }

        public static string GetMimeType(string extension)
        {
            if (extension == null)
            {
                return null;
            }
            // An unknown extension gives application/octet-stream here, while CefSharp returns an
            // empty string.
            return s_mimeTypes.TryGetValue(extension.TrimStart('.'), out var mimeType) ? mimeType : "application/octet-stream";
        }
    }

    public class CefSettingsBase
    {
        private readonly List<CefCustomScheme> _customSchemes = new List<CefCustomScheme>();

        public IEnumerable<CefCustomScheme> CefCustomSchemes => _customSchemes;

        public void RegisterScheme(CefCustomScheme scheme)
        {
            _customSchemes.Add(scheme);
        }
    }

    public class CefCustomScheme
    {
        public string SchemeName { get; set; }

        public ISchemeHandlerFactory SchemeHandlerFactory { get; set; }
    }
}

namespace CefSharp.Wpf
{
    public class CefSettings : CefSettingsBase
    {
    }
}
