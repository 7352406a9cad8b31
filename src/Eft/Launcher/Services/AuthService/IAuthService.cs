using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PriteRix.Services.AuthService;

namespace Eft.Launcher.Services.AuthService
{
    /// <summary>
    /// The user's session at the auth center: sign-in, the token every authenticated request carries, its refresh
    /// and sign-out. A sign-in the server refuses for an unknown device throws <see cref="AuthServiceException"/>
    /// with <see cref="JalmetraExceptionCode.HardwareActivationRequired"/>; <see cref="ActivateHardware"/> then sends
    /// the code the user received and completes the sign-in.
    /// </summary>
    public interface IAuthService
    {
        /// <summary>
        /// Raised when the session cannot be renewed (the refresh was refused); the user must sign in again.
        /// </summary>
        event AuthorizationErrorEventHandler OnAuthorizationError;

        /// <summary>
        /// The current token; null while signed out.
        /// </summary>
        JalmetraToken Token { get; }

        Task LogIn(string loginOrEmail, string password, CancellationToken cancellationToken);

        Task ActivateHardware(string code, CancellationToken cancellationToken = default);

        Task<JToken> BindPhoneAsync(string phone, CancellationToken cancellationToken = default);

        Task<JToken> VerifyPhoneAsync(string verificationCode, CancellationToken cancellationToken = default);

        /// <summary>
        /// Signs in with a store account's credentials (the external sign-in services send theirs through it).
        /// </summary>
        Task LogInExternal(AuthServiceType authServiceType, JObject credentials, string loginOrEmail,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Renews the token; throws <see cref="AuthServiceTokenExpiredException"/> when the auth center refuses.
        /// </summary>
        Task RefreshTokenAsync(CancellationToken cancellationToken);

        Task LogOut();
    }
}
