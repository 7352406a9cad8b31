using System;
using Jalmetra.Egs.Sdk;
using Jalmetra.Egs.Sdk.Connect;
using ConnectNative = EosSdkNative.ConnectNative;
using ProductUserIdToStringNative = EosSdkNative.ProductUserIdToStringNative;

/// <summary>
/// The native callbacks: each finds its promise through the client data and completes it.
/// </summary>
internal unsafe partial class ConnectClient
{
    private void LoginCallback(ConnectNative.LoginCallbackInfo* data)
    {
        if (data->ResultCode == ResultCode.OperationWillRetry)
            return;

        var promise = AsyncPinner.FromClientData<CompletionPromise<LoginInfo>>(data->ClientData);
        try
        {
            // No user is linked to these credentials yet: the token lets CreateUserAsync make one.
            if (data->ResultCode == ResultCode.InvalidUser && data->ContinuanceToken != null)
                throw new EgsSdkException(data->ResultCode, "EOS_Connect_Login")
                    { ContinuanceToken = new ContinuanceToken(data->ContinuanceToken) };

            data->ResultCode.EnsureSuccess("EOS_Connect_Login");
            promise.SetResult(new LoginInfo { LocalUserId = ProductUserIdToString(data->LocalUserId) });
        }
        catch (Exception e)
        {
            promise.SetException(e);
        }
    }

    private void CreateUserCallback(ConnectNative.CreateUserCallbackInfo* data)
    {
        if (data->ResultCode == ResultCode.OperationWillRetry)
            return;

        var promise = AsyncPinner.FromClientData<CompletionPromise<string>>(data->ClientData);
        try
        {
            data->ResultCode.EnsureSuccess("EOS_Connect_CreateUser");
            promise.SetResult(ProductUserIdToString(data->LocalUserId));
        }
        catch (Exception e)
        {
            promise.SetException(e);
        }
    }

    private void QueryExternalAccountMappingsCallback(ConnectNative.QueryExternalAccountMappingsCallbackInfo* data)
    {
        if (data->ResultCode == ResultCode.OperationWillRetry)
            return;

        var promise = AsyncPinner.FromClientData<CompletionPromise<ExternalAccountMappingsInfo>>(data->ClientData);
        try
        {
            data->ResultCode.EnsureSuccess("EOS_Connect_QueryExternalAccountMappings");
            promise.SetResult(new ExternalAccountMappingsInfo { LocalUserId = ProductUserIdToString(data->LocalUserId) });
        }
        catch (Exception e)
        {
            promise.SetException(e);
        }
    }

    private static string ProductUserIdToString(void* productUserId)
    {
        var length = ProductUserIdToStringNative.StringBufferLength;
        byte* buffer = stackalloc byte[length];
        ProductUserIdToStringNative.ProductUserIdToString(productUserId, buffer, &length)
            .EnsureSuccess("EOS_ProductUserId_ToString");
        return Utf8Marshaller.PtrToString(buffer);
    }
}
