/*
 * Rewrites a version 0 settings object in place into the version 1 layout, copying known keys,
 * turning the old game settings string into a profile entry and setting schemaVersion to 1.
 */
using Eft.Launcher.Base.Services.JalmetraProductServices;
using Eft.Launcher.Base.Services.GameClientService;
using Eft.Launcher.Base.Services.LauncherUpdateService;
using Eft.Launcher.Base.Services.SettingsMigration;
using Eft.Launcher.Base.Services.UpdateService;
using Newtonsoft.Json.Linq;
using System;

namespace Eft.Launcher.Base.Services.SettingsService
{
    class SettingsMigration_0_1 : ISettingsMigration
    {
        public int FromVersion => 0;

        public void Migrate(JObject json)
        {
            var newSettings = new JObject();
            var oldGameSettings = json["oldGameSettings"];

            // Leading backslashes and question marks are trimmed, so "\\?\C:\Games" becomes
            // "C:\Games"; if the key is absent, no profile list is written.
            var activationPath = oldGameSettings?.Value<string>()?.TrimStart('\\', '?');

            if (activationPath != null)
            {
                newSettings["profileInfo"] = new JArray(new JObject
                {
                    {"profileLocation", activationPath },
                    {"enableOldPath", true },
                    {"displayName", "Activation Path" },
                });
            }

            newSettings["ip"] = json["ip"]?.Value<string>();
            newSettings["port"] = json["port"]?.Value<string>();
            newSettings["gameArguments"] = json["gameArguments"]?.Value<string>();
            // Absent keys are copied as null, except that the fetch time and launch and repair
            // flags default to the minimum DateTime, false and true.
            newSettings["clientConfigFetchTime"] = json["clientConfigFetchTime"]?.Value<DateTime>() ?? default(DateTime);
            newSettings["clientConfig"] = json["clientConfig"]?.Value<string>();
            newSettings["launchGame"] = json["launchGame"]?.Value<bool>() ?? false;
            newSettings["doRepairBeforeLaunch"] = json["doRepairBeforeLaunch"]?.Value<bool>() ?? true;
            newSettings["serverUrl"] = json["serverUrl"]?.Value<string>();

            newSettings["schemaVersion"] = 1;

            // Clearing and refilling keeps the caller's object; keys not copied above, including
            // oldGameSettings, are dropped.
            json.RemoveAll();
            foreach (var newValue in newSettings)
            {
                json.Add(newValue.Key, newValue.Value);
            }
        }
    }
}
