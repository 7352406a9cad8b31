using System.Threading.Tasks;

namespace Eft.Launcher.Services.BackendService
{
    public interface ILauncherBackendService
    {
        Task<GamePackageInfo> GetGamePackage(string gameName, string branchName, JalmetraVersion version = default(JalmetraVersion));
    }
}
