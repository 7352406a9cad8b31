using System;
using System.Threading;
using System.Threading.Tasks;
using Jalmetra.Egs.Sdk;
using Jalmetra.Egs.Sdk.Auth;
using AuthNative = EosSdkNative.AuthNative;
using EpicAccountIdNative = EosSdkNative.EpicAccountIdNative;

/// <summary>
/// Account sign-in of a platform: login (e.g. with an exchange code) and the account's id token.
/// </summary>
internal unsafe class AuthClient : IEgsAuth
{
    /// <summary>
    /// Account ids are 32 characters; the declared 32-byte buffer has no room for the terminator.
    /// </summary>
    private const int AccountIdBufferLength = 1024;

    private readonly void*                    _handle;
    private readonly TaskFactory              _taskFactory;
    private readonly AuthNative.LoginCallback _loginCallbackFn;

    public AuthClient(void* handle, TaskFactory taskFactory)
    {
        _handle          = handle;
        _taskFactory     = taskFactory;
        _loginCallbackFn = LoginCallback;
    }

    public Task<LoginInfo> LoginAsync(string id, string token, LoginCredentialType credentialType,
        AuthScopeFlags scopeFlags, CancellationToken cancellationToken)
    {
        return TaskWrapper.Unwrap(_taskFactory.StartNew(() =>
        {
            var credentials = new AuthNative.AuthCredentials
            {
                ApiVersion  = 3,
                LoginType   = credentialType,
            };

            if (id != null)
            {
                var idLength = id.GetUtf8BufferSize();
                byte* idPtr = stackalloc byte[idLength];
                Utf8Sizing.WriteUtf8(id, idPtr, idLength);
                credentials.Id = idPtr;
            }

            if (token != null)
            {
                var tokenLength = token.GetUtf8BufferSize();
                byte* tokenPtr = stackalloc byte[tokenLength];
                Utf8Sizing.WriteUtf8(token, tokenPtr, tokenLength);
                credentials.Token = tokenPtr;
            }

            var loginOptions = new AuthNative.LoginOptions
            {
                ApiVersion  = AuthNative.LoginApiVersion,
                Credentials = &credentials,
                ScopeFlags  = scopeFlags,
            };

            var tcs = AsyncPinner.CreateCompletionPromise<LoginInfo>(cancellationToken);
            AuthNative.Login(_handle, &loginOptions, (void*) tcs.Handle, _loginCallbackFn);
            return tcs;
        }), cancellationToken);
    }

    public Task<string> CopyIdTokenAsync(string accountId, CancellationToken cancellationToken)
    {
        return _taskFactory.StartNew(() =>
        {
            var accountIdLength = accountId.GetUtf8BufferSize();
            byte* accountIdPtr = stackalloc byte[accountIdLength];
            Utf8Sizing.WriteUtf8(accountId, accountIdPtr, accountIdLength);

            var options = new AuthNative.CopyIdTokenOptions
            {
                ApiVersion  = AuthNative.CopyIdTokenApiVersion,
                AccountId   = EpicAccountIdNative.FromString(accountIdPtr),
            };

            AuthNative.IdToken* idToken = null;
            AuthNative.CopyIdToken(_handle, &options, &idToken).EnsureSuccess("EOS_Auth_CopyIdToken");
            return Utf8Marshaller.PtrToString(idToken->JsonWebToken);
        }, cancellationToken);
    }

    private void LoginCallback(AuthNative.LoginCallbackInfo* data)
    {
        if (data->ResultCode == ResultCode.OperationWillRetry)
            return;

        var promise = AsyncPinner.FromClientData<CompletionPromise<LoginInfo>>(data->ClientData);
        try
        {
            data->ResultCode.EnsureSuccess("EOS_Auth_Login");
            promise.SetResult(new LoginInfo
            {
                LocalUserId       = EpicAccountIdToString(data->LocalUserId),
                SelectedAccountId = data->SelectedAccountId == null ? null : EpicAccountIdToString(data->SelectedAccountId),
            });
        }
        catch (Exception e)
        {
            promise.SetException(e);
        }
    }

    private static string EpicAccountIdToString(void* accountId)
    {
        var length = AccountIdBufferLength;
        byte* buffer = stackalloc byte[length];
        EpicAccountIdNative.ToString(accountId, buffer, &length).EnsureSuccess("EOS_EpicAccountId_ToString");
        return Utf8Marshaller.PtrToString(buffer);
    }
}
