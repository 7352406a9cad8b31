/*
 * Abstracts writing a registry value and checking or granting full permissions on a path.
 */
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Eft.Launcher.Services.AccessService
{
    public interface IAccessService
    {
        void AddEntryToRegistry(string subKey, string valueName, string value, RegistryValueKind valueKind);

        Task AssignFullPermissions(string path);

        bool CheckPermissions(string path);
    }
}
