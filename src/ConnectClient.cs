/*
 * Exposes the native connect calls as tasks that share one native handle and one TaskFactory.
 * Every method runs on the factory, where string arguments are encoded into stack buffers as
 * null-terminated UTF-8 before the native call. CopyIdTokenAsync and GetLoginStatusAsync finish
 * inside that work item. CreateUserAsync, LoginAsync and QueryExternalAccountMappingsAsync instead
 * start a native request with a completion promise's handle as context and pass one of the
 * callback delegates kept in fields. They then return the promise's task through Unwrap.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Jalmetra.Egs.Sdk;
using Jalmetra.Egs.Sdk.Connect;
using ConnectNative = EosSdkNative.ConnectNative;
using ProductUserIdNative = EosSdkNative.ProductUserIdNative;

internal unsafe partial class ConnectClient : IEgsConnect
{
    private readonly void*                         _handle;
    /// <summary>
    /// The token given to StartNew only stops a work item that has not started yet.
    /// </summary>
    private readonly TaskFactory                   _taskFactory;
    /// <summary>
    /// Callbacks are created once in the constructor and kept in fields, so the same delegate
    /// instances stay reachable while native requests that received them are pending.
    /// </summary>
    private readonly ConnectNative.LoginCallback   _loginCallbackFn;
    private readonly ConnectNative.CreateUserCallback _createUserCallbackFn;
    private readonly ConnectNative.QueryExternalAccountMappingsCallback _queryExternalAccountMappingsCallbackFn;

    public ConnectClient(void* handle, TaskFactory taskFactory)
    {
        _handle                              = handle;
        _taskFactory                         = taskFactory;
        _loginCallbackFn                     = LoginCallback;
        _createUserCallbackFn                = CreateUserCallback;
        _queryExternalAccountMappingsCallbackFn = QueryExternalAccountMappingsCallback;
    }

    public Task<string> CopyIdTokenAsync(string accountId, CancellationToken cancellationToken)
    {
        return _taskFactory.StartNew(() =>
        {
            var accountIdLength = accountId.GetUtf8BufferSize();
            // Sized by GetUtf8BufferSize, the worst-case UTF-8 length plus a terminator byte, so
            // the write always fits; the buffer lasts only until this lambda returns.
            byte* accountIdPtr = stackalloc byte[accountIdLength];
            Utf8Sizing.WriteUtf8(accountId, accountIdPtr, accountIdLength);

            var idTokenOptions = new ConnectNative.CopyIdTokenOptions
            {
                LocalUserId = ProductUserIdNative.FromString(accountIdPtr),
                ApiVersion = ConnectNative.CopyIdTokenApiVersion,
            };

            // get the id token for a userId
            ConnectNative.ConnectIdToken* response = null;
            // The response pointer is read only after EnsureSuccess has checked the result code.
            ResultCodeExtensions.EnsureSuccess(ConnectNative.CopyIdToken(_handle, &idTokenOptions, &response),
                "CopyIdTokenAsync");

            // The token text is copied to a managed string before the stack buffers go away and the
            // token is released.
            var jsonWebToken = Utf8Marshaller.PtrToString(response->JsonWebToken);
            ConnectNative.IdTokenRelease(response);
            return jsonWebToken;
        }, cancellationToken);
    }

    public Task<string> CreateUserAsync(ContinuanceToken continuanceToken, CancellationToken cancellationToken)
    {
        return TaskWrapper.Unwrap(_taskFactory.StartNew(() =>
        {
            // The continuance token's raw value is passed through as it is; no strings are
            // marshalled here.
            var createUserOptions = new ConnectNative.CreateUserOptions
            {
                ApiVersion       = ConnectNative.CreateUserApiVersion,
                ContinuanceToken = continuanceToken.Token
            };

            // The promise's handle is the context pointer for the native call, and returning the
            // promise lets Unwrap hand back its Task<string> instead of the factory task.
            var tcs = AsyncPinner.CreateCompletionPromise<string>(cancellationToken);
            ConnectNative.CreateUser(_handle, &createUserOptions, (void*) tcs.Handle,
                _createUserCallbackFn);

            return tcs;
        }), cancellationToken);
    }

    public Task<LoginStatus> GetLoginStatusAsync(string localUserId, CancellationToken cancellationToken)
    {
        return _taskFactory.StartNew(() =>
        {
            var localUserIdLength = localUserId.GetUtf8BufferSize();
            byte* localUserIdPtr = stackalloc byte[localUserIdLength];
            Utf8Sizing.WriteUtf8(localUserId, localUserIdPtr, localUserIdLength);
            // The id is parsed from the stack copy and the native status is returned directly, so
            // no callback is involved.
            return ConnectNative.GetLoginStatus(
                _handle,
                (byte*) ProductUserIdNative.FromString(localUserIdPtr)
            );
        }, cancellationToken);
    }

    public Task<LoginInfo> LoginAsync(string token, ExternalCredentialType credentialType,
        CancellationToken cancellationToken)
    {
        return TaskWrapper.Unwrap(_taskFactory.StartNew(() =>
        {
            var creds = new ConnectNative.ConnectCredentials
            {
                ApiVersion   = 1,
                ExternalType = credentialType,
            };

            var tokenLength = token.GetUtf8BufferSize();
            byte* tokenPtr = stackalloc byte[tokenLength];
            Utf8Sizing.WriteUtf8(token, tokenPtr, tokenLength);
            // creds only points at the stack copy of the token, and loginOptions points at creds,
            // so both stay valid only until this lambda returns.
            creds.Token = tokenPtr;

            var loginOptions = new ConnectNative.LoginOptions
            {
                ApiVersion   = ConnectNative.LoginApiVersion,
                Credentials  = &creds,
            };

            var tcs = AsyncPinner.CreateCompletionPromise<LoginInfo>(cancellationToken);
            ConnectNative.Login(_handle, &loginOptions, (void*) tcs.Handle, _loginCallbackFn);

            return tcs;
        }), cancellationToken);
    }

    public Task<ExternalAccountMappingsInfo> QueryExternalAccountMappingsAsync(
        IList<string> externalAccountIds,
        string? localUserId,
        ExternalAccountType accountType,
        CancellationToken cancellationToken
    )
    {
        return TaskWrapper.Unwrap(_taskFactory.StartNew(() =>
        {
            var options = new ConnectNative.QueryExternalAccountMappingsOptions
            {
                ApiVersion = ConnectNative.QueryExternalAccountMappingsApiVersion,
            };

            // A null localUserId leaves LocalUserId at its default null pointer. The stackalloc
            // inside this block outlives the block, because stack memory is released only when the
            // lambda returns.
            if (localUserId != null)
            {
                var localUserIdLength = localUserId.GetUtf8BufferSize();
                byte* localUserIdPtr = stackalloc byte[localUserIdLength];
                Utf8Sizing.WriteUtf8(localUserId, localUserIdPtr, localUserIdLength);
                options.LocalUserId = (byte*) ProductUserIdNative.FromString(localUserIdPtr);
            }

            options.AccountIdType = accountType;

            // One pointer slot per id plus one shared byte buffer: FillUtf8Array writes the ids
            // back to back into the buffer and stores each start address in its slot.
            byte** externalAccountIdPointers = stackalloc byte*[externalAccountIds.Count];
            var externalAccountIdsLength  = externalAccountIds.GetUtf8BufferSize();
            byte* externalAccountIdsBuffer = stackalloc byte[externalAccountIdsLength];
            Utf8Marshaller.FillUtf8Array(externalAccountIdPointers, externalAccountIdsBuffer,
                externalAccountIdsLength, externalAccountIds);

            options.ExternalAccountIds     = externalAccountIdPointers;
            options.ExternalAccountIdCount = (uint) externalAccountIds.Count;

            var tcs = AsyncPinner.CreateCompletionPromise<ExternalAccountMappingsInfo>(cancellationToken);
            ConnectNative.QueryExternalAccountMappings(_handle, &options, (void*) tcs.Handle,
                _queryExternalAccountMappingsCallbackFn);

            return tcs;
        }), cancellationToken);
    }
}
