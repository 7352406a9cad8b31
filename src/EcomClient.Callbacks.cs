using System;
using Jalmetra.Egs.Sdk;
using Jalmetra.Egs.Sdk.Ecom;
using EcomNative = EosSdkNative.EcomNative;

/// <summary>
/// The native callbacks: each finds its promise through the client data and completes it.
/// </summary>
internal unsafe partial class EcomClient
{
    private void QueryOwnershipCallback(EcomNative.QueryOwnershipBySandboxIdsCallbackInfo* data)
    {
        if (data->ResultCode == ResultCode.OperationWillRetry)
            return;

        var promise = AsyncPinner.FromClientData<CompletionPromise<SandboxIdItemOwnership[]>>(data->ClientData);
        try
        {
            data->ResultCode.EnsureSuccess("EOS_Ecom_QueryOwnershipBySandboxIds");
            var ownerships = new SandboxIdItemOwnership[data->OwnershipCount];
            for (var i = 0; i < ownerships.Length; i++)
            {
                var ownership = &data->Ownership[i];
                var owned = new string[ownership->SandboxIdCount];
                for (var j = 0; j < owned.Length; j++)
                    owned[j] = Utf8Marshaller.PtrToString(ownership->SandboxIds[j]);

                ownerships[i] = new SandboxIdItemOwnership
                {
                    SandboxId = Utf8Marshaller.PtrToString(ownership->Ownership),
                    OwnedCatalogItemIds = owned,
                };
            }

            promise.SetResult(ownerships);
        }
        catch (Exception e)
        {
            promise.SetException(e);
        }
    }

    private void QueryOffersCallback(EcomNative.QueryOffersCallbackInfo* data)
    {
        if (data->ResultCode == ResultCode.OperationWillRetry)
            return;

        var promise = AsyncPinner.FromClientData<CompletionPromise<CatalogOffer[]>>(data->ClientData);
        try
        {
            data->ResultCode.EnsureSuccess("EOS_Ecom_QueryOffers");
            var offerCount = GetOfferCount(data->LocalUserId);
            promise.SetResult(CopyOffers(data->LocalUserId, offerCount));
        }
        catch (Exception e)
        {
            promise.SetException(e);
        }
    }

    private void QueryOwnershipTokenCallback(EcomNative.QueryOwnershipTokenCallbackInfo* data)
    {
        if (data->ResultCode == ResultCode.OperationWillRetry)
            return;

        var promise = AsyncPinner.FromClientData<CompletionPromise<string>>(data->ClientData);
        try
        {
            data->ResultCode.EnsureSuccess("EOS_Ecom_QueryOwnershipToken");
            promise.SetResult(Utf8Marshaller.PtrToString(data->OwnershipToken));
        }
        catch (Exception e)
        {
            promise.SetException(e);
        }
    }
}
