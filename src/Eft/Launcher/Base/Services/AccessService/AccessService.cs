using Eft.Launcher.Services.AccessService;
using Microsoft.Win32;
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;

namespace Eft.Launcher.Base.Services.AccessService
{
    /// <summary>
    /// Writes machine-wide registry entries and folder permissions. Under Mono the registry is Mono's file-backed one.
    /// </summary>
    public class AccessService : IAccessService
    {
        public void AddEntryToRegistry(string subKey, string valueName, string value, RegistryValueKind valueKind)
        {
            using (var registryKey = Registry.LocalMachine.CreateSubKey(subKey))
            {
                registryKey.SetValue(valueName, value, valueKind);
            }
        }

        /// <summary>
        /// Creates the folder and grants full control over it and its contents to all users (Windows ACLs only).
        /// </summary>
        public Task AssignFullPermissions(string path)
        {
            return Task.Run(() =>
            {
                var directory = Directory.CreateDirectory(path);
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    var security = directory.GetAccessControl();
                    security.AddAccessRule(new FileSystemAccessRule(
                        new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                        FileSystemRights.FullControl,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None,
                        AccessControlType.Allow));
                    directory.SetAccessControl(security);
                }
            });
        }

        /// <summary>
        /// True when a file can be created and deleted in the folder.
        /// </summary>
        public bool CheckPermissions(string path)
        {
            var probeFile = Path.Combine(path, Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllText(probeFile, string.Empty);
                File.Delete(probeFile);
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}
