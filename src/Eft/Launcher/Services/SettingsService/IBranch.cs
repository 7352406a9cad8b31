/*
 * A branch's two addresses: its game backend and its site.
 */
using System;

namespace Eft.Launcher.Services.SettingsService
{
    public interface IBranch
    {
        Uri GameBackendUri { get; }

        Uri SiteUri { get; }
    }
}
