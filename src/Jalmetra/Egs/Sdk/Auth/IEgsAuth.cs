/*
 * Logs a user in with a credential type and scopes, and copies an account's ID token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Jalmetra.Egs.Sdk.Auth
{
    public interface IEgsAuth
    {
        Task<LoginInfo> LoginAsync(string id, string token, LoginCredentialType credentialType,
            AuthScopeFlags scopeFlags, CancellationToken cancellationToken);

        Task<string> CopyIdTokenAsync(string accountId, CancellationToken cancellationToken);
    }
}
