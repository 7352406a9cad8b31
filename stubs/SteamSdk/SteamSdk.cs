// A stand-in for the Steam client wrapper (Jalmetra.Steam.Sdk): finds an installed app the way the client lays it
// out, in a library folder holding steamapps/appmanifest_<appId>.acf whose "installdir" names the folder under
// steamapps/common. The library folder is HKCU\Software\Valve\Steam\SteamPath (file-backed under Mono).
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Jalmetra.Steam.Sdk
{
    public class SteamSdk : ISteamSdk
    {
        public string GetGameFolder(int appId)
        {
            string libraryDir;
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
            {
                libraryDir = key?.GetValue("SteamPath") as string;
            }

            var manifest = libraryDir == null ? null : Path.Combine(libraryDir, "steamapps", $"appmanifest_{appId}.acf");
            if (manifest == null || !File.Exists(manifest))
            {
                return null;
            }

            var installDir = Regex.Match(File.ReadAllText(manifest), "\"installdir\"\\s+\"([^\"]*)\"", RegexOptions.IgnoreCase);
            return installDir.Success ? Path.Combine(libraryDir, "steamapps", "common", installDir.Groups[1].Value) : null;
        }
    }
}
