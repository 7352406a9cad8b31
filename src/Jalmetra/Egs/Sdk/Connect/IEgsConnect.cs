/*
 * Declares the Connect calls: logging in with an external credential, creating a user from a
 * ContinuanceToken, reading a local user's login status, copying an ID token, and mapping external
 * account ids of one account type for a local user. Every call is asynchronous and takes a
 * cancellation token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Jalmetra.Egs.Sdk.Connect
{
    public interface IEgsConnect
    {
        Task<string> CopyIdTokenAsync(string accountId, CancellationToken cancellationToken);

        Task<string> CreateUserAsync(ContinuanceToken continuanceToken, CancellationToken cancellationToken);

        Task<LoginStatus> GetLoginStatusAsync(string localUserId, CancellationToken cancellationToken);

        Task<LoginInfo> LoginAsync(string token, ExternalCredentialType credentialType,
            CancellationToken cancellationToken);

        Task<ExternalAccountMappingsInfo> QueryExternalAccountMappingsAsync(IList<string> externalAccountIds,
            string localUserId, ExternalAccountType accountType, CancellationToken cancellationToken);
    }
}
