using System.Threading;
using System.Threading.Tasks;

namespace Eft.Launcher.Services.AuthService
{
    public interface IAuthService
    {
        Task LogIn(string loginOrEmail, string password, CancellationToken cancellationToken);

        Task LogOut();
    }
}
