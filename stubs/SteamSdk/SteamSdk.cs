// A stand-in for the Steam client wrapper (Jalmetra.Steam.Sdk): finds an installed app the way the client lays out a
// library folder, steamapps/appmanifest_<appId>.acf whose "installdir" names the app's folder under steamapps/common.
// The library folder is the one named by the STEAM_LIBRARY environment variable. The user signed in to the client is
// the one whose numeric id the STEAM_USER_ID environment variable names (none: nobody is signed in).
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Jalmetra.Steam.Sdk
{
    public class SteamSdk : ISteamSdk
    {
        public string GetGameFolder(int appId)
        {
            var libraryDir = Environment.GetEnvironmentVariable("STEAM_LIBRARY");
            var manifest = string.IsNullOrEmpty(libraryDir) ? null : Path.Combine(libraryDir, "steamapps", $"appmanifest_{appId}.acf");
            if (manifest == null || !File.Exists(manifest))
            {
                return null;
            }

            var installDir = Regex.Match(File.ReadAllText(manifest), "\"installdir\"\\s+\"([^\"]*)\"", RegexOptions.IgnoreCase);
            return installDir.Success ? Path.Combine(libraryDir, "steamapps", "common", installDir.Groups[1].Value) : null;
        }

        /// <summary>
        /// The ticket is the user's id (16 hex digits) followed by a fresh nonce.
        /// </summary>
        public string GetAuthSessionTicket()
        {
            return ulong.TryParse(Environment.GetEnvironmentVariable("STEAM_USER_ID"), out var userId) && userId != 0
                ? userId.ToString("x16") + Guid.NewGuid().ToString("N")
                : null;
        }
    }
}
