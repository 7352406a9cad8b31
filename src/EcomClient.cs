/*
 * Turns the native ecommerce queries into tasks. QueryOffersAsync, QueryOwnershipBySandboxIdsAsync
 * and QueryOwnershipTokenAsync run on the injected TaskFactory and encode their string arguments
 * into stack buffers. They parse the user id into an account id, start the native query with a
 * completion promise's handle as context, and return the promise's task through Unwrap. The
 * shorter overloads forward with a null namespace. GetOfferCount, CopyOffers and the two item
 * helpers read offers and their items by index into managed arrays. Each helper converts a native
 * record's strings and releases the record once its fields are copied.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Jalmetra.Egs.Sdk;
using Jalmetra.Egs.Sdk.Ecom;
using EcomNative = EosSdkNative.EcomNative;
using EpicAccountIdNative = EosSdkNative.EpicAccountIdNative;

internal unsafe partial class EcomClient : IEgsEcom
{
    private readonly void*                      _handle;
    private readonly TaskFactory                _taskFactory;
    /// <summary>
    /// Callback delegates are built once and kept in fields, so the same instances stay reachable
    /// while native queries that received them are pending.
    /// </summary>
    private readonly EcomNative.QueryOwnershipBySandboxIdsCallback _queryOwnershipCallbackFn;
    private readonly EcomNative.QueryOffersCallback _queryOffersCallbackFn;
    private readonly EcomNative.QueryOwnershipTokenCallback _queryOwnershipTokenCallbackFn;

    public EcomClient(void* handle, TaskFactory taskFactory)
    {
        _handle                        = handle;
        _taskFactory                   = taskFactory;
        _queryOwnershipCallbackFn      = QueryOwnershipCallback;
        _queryOffersCallbackFn         = QueryOffersCallback;
        _queryOwnershipTokenCallbackFn = QueryOwnershipTokenCallback;
    }

    public Task<CatalogOffer[]> QueryOffersAsync(string localUserId, CancellationToken cancellationToken)
    {
        // Forwards with no namespace override, so OverrideCatalogNamespace stays unset.
        return QueryOffersAsync(localUserId, null, cancellationToken);
    }

    public Task<CatalogOffer[]> QueryOffersAsync(
        string localUserId,
        string? overrideCatalogNamespace,
        CancellationToken cancellationToken
    )
    {
        return TaskWrapper.Unwrap(_taskFactory.StartNew(() =>
        {
            // The options struct starts zeroed, so any field not set below keeps its default.
            var options = new EcomNative.QueryOffersOptions();
            options.ApiVersion = EcomNative.QueryOffersApiVersion;

            var localUserIdLength = localUserId.GetUtf8BufferSize();
            byte* localUserIdPtr = stackalloc byte[localUserIdLength];
            Utf8Sizing.WriteUtf8(localUserId, localUserIdPtr, localUserIdLength);
            options.LocalUserId = EpicAccountIdNative.FromString(localUserIdPtr);

            // A null override leaves OverrideCatalogNamespace as a null pointer. The buffer
            // allocated inside this block stays valid until the lambda returns, because stackalloc
            // memory outlives its block.
            if (overrideCatalogNamespace is not null)
            {
                var overrideCatalogNamespaceLength = overrideCatalogNamespace.GetUtf8BufferSize();
                byte* overrideCatalogNamespacePtr = stackalloc byte[overrideCatalogNamespaceLength];
                Utf8Sizing.WriteUtf8(overrideCatalogNamespace, overrideCatalogNamespacePtr,
                    overrideCatalogNamespaceLength);
                options.OverrideCatalogNamespace = overrideCatalogNamespacePtr;
            }

            // The promise is tied to cancellationToken; its handle goes to the native query as
            // context, and Unwrap returns its task rather than the factory task.
            var tcs = AsyncPinner.CreateCompletionPromise<CatalogOffer[]>(cancellationToken);
            EcomNative.QueryOffers(_handle, &options, (void*) tcs.Handle, _queryOffersCallbackFn);
            return tcs;
        }), cancellationToken);
    }

    /// <summary>
    /// Returns how many offers the last query cached for this user. CopyOffers uses this count to
    /// size its result.
    /// </summary>
    private uint GetOfferCount(void* localUserId)
    {
        var options = new EcomNative.GetOfferCountOptions
        {
            ApiVersion   = EcomNative.GetOfferCountApiVersion,
            LocalUserId  = localUserId,
        };

        return EcomNative.GetOfferCount(_handle, &options);
    }

    /// <summary>
    /// Builds one CatalogOffer for each index from 0 to offerCount - 1; with a count of 0 it
    /// returns an empty array and makes no native calls.
    /// </summary>
    private unsafe CatalogOffer[] CopyOffers(void* localUserId, uint offerCount)
    {
        var catalogOffers = new CatalogOffer[offerCount];
        for (uint i = 0; i < offerCount; i++)
        {
            var     options = new EcomNative.CopyOfferByIndexOptions();
            options.ApiVersion   = EcomNative.CopyOfferByIndexApiVersion;
            options.LocalUserId  = localUserId;
            options.OfferIndex   = i;

            EcomNative.CatalogOffer* offerPtr = null;
            // Besides Success, the two listed ecom codes are accepted, so an offer reported as
            // stale or with an invalid price is still copied into the result. The final string
            // names the operation for any error.
            ResultCodeExtensions.Ensure(EcomNative.CopyOfferByIndex(
                    _handle,
                    &options,
                    &offerPtr
                ),
                new[]
                {
                    ResultCode.Success,
                    ResultCode.EcomCatalogOfferPriceInvalid,
                    ResultCode.EcomCatalogOfferStale,
                },
                "QueryOffersCallback");

            // Items are read while offerPtr is still held, because the offer's native Id pointer
            // is passed straight to the item calls; releasing the offer first would leave that
            // pointer dangling.
            var catalogItemCount = CatalogGetOfferItemCount(localUserId, offerPtr->Id);
            var catalogItems     = CatalogCopyOfferItems(localUserId, offerPtr->Id, catalogItemCount);

            // PtrToString throws for a null pointer, so every text field except
            // LongDescriptionText must be present; numeric and timestamp fields are copied as they
            // are.
            catalogOffers[i] = new CatalogOffer
            {
                Items                   = catalogItems,
                ServerIndex             = offerPtr->ServerIndex,
                CatalogNamespace        = Utf8Marshaller.PtrToString(offerPtr->CatalogNamespace),
                Id                      = Utf8Marshaller.PtrToString(offerPtr->Id),
                TitleText               = Utf8Marshaller.PtrToString(offerPtr->TitleText),
                DescriptionText         = Utf8Marshaller.PtrToString(offerPtr->DescriptionText),
                LongDescriptionText     = Utf8Marshaller.PtrToNullableString(offerPtr->LongDescriptionText),
                CurrencyCode            = Utf8Marshaller.PtrToString(offerPtr->CurrencyCode),
                PriceResult             = offerPtr->PriceResult,
                DiscountPercentage      = offerPtr->DiscountPercentage,
                ExpirationTimestamp     = offerPtr->ExpirationTimestamp,
                PurchaseLimit           = offerPtr->PurchaseLimit,
                AvailableForPurchase    = offerPtr->AvailableForPurchase,
                OriginalPrice64         = offerPtr->OriginalPrice64,
                CurrentPrice64          = offerPtr->CurrentPrice64,
                DecimalPoint            = offerPtr->DecimalPoint,
                ReleaseDateTimestamp    = offerPtr->ReleaseDateTimestamp,
                EffectiveDateTimestamp  = offerPtr->EffectiveDateTimestamp,
            };

            // The release comes only after every field, including the items, has been copied out.
            EcomNative.CatalogOfferRelease(offerPtr);
        }

        return catalogOffers;
    }

    /// <summary>
    /// Counts the items of one offer, identified by the native Id pointer taken from
    /// CopyOfferByIndex.
    /// </summary>
    private uint CatalogGetOfferItemCount(
        void* localUserId,
        byte* offerId
    )
    {
        var options = new EcomNative.GetOfferItemCountOptions
        {
            ApiVersion   = EcomNative.GetOfferItemCountApiVersion,
            LocalUserId  = localUserId,
            OfferId      = offerId,
        };

        return EcomNative.GetOfferItemCount(_handle, &options);
    }

    /// <summary>
    /// Mirrors CopyOffers for the items of one offer, but each copy must return Success, with no
    /// stale or invalid-price exceptions.
    /// </summary>
    private unsafe CatalogItem[] CatalogCopyOfferItems(
        void* localUserId,
        byte* offerId,
        uint offerItemsCount
    )
    {
        // With a count of 0 the array is empty and no native item calls are made.
        var catalogOfferItems = new CatalogItem[offerItemsCount];
        for (uint i = 0; i < offerItemsCount; i++)
        {
            var     options = new EcomNative.CopyOfferItemByIndexOptions();
            options.ApiVersion   = EcomNative.CopyOfferItemByIndexApiVersion;
            options.LocalUserId  = localUserId;
            options.OfferId      = offerId;
            options.ItemIndex    = i;

            EcomNative.CatalogItem* itemPtr = null;
            ResultCodeExtensions.EnsureSuccess(EcomNative.CopyOfferItemByIndex(_handle, &options, &itemPtr),
                "CatalogCopyOfferItems");

            // LongDescriptionText and TechnicalDetailsText may be null; a null in any other text
            // field throws.
            catalogOfferItems[i] = new CatalogItem
            {
                CatalogNamespace        = Utf8Marshaller.PtrToString(itemPtr->CatalogNamespace),
                Id                      = Utf8Marshaller.PtrToString(itemPtr->Id),
                EntitlementName         = Utf8Marshaller.PtrToString(itemPtr->EntitlementName),
                TitleText               = Utf8Marshaller.PtrToString(itemPtr->TitleText),
                DescriptionText         = Utf8Marshaller.PtrToString(itemPtr->DescriptionText),
                LongDescriptionText     = Utf8Marshaller.PtrToNullableString(itemPtr->LongDescriptionText),
                TechnicalDetailsText    = Utf8Marshaller.PtrToNullableString(itemPtr->TechnicalDetailsText),
                DeveloperText           = Utf8Marshaller.PtrToString(itemPtr->DeveloperText),
                ItemType                = itemPtr->ItemType,
                EntitlementEndTimestamp = itemPtr->EntitlementEndTimestamp,
            };

            EcomNative.CatalogItemRelease(itemPtr);
        }

        return catalogOfferItems;
    }

    public Task<SandboxIdItemOwnership[]> QueryOwnershipBySandboxIdsAsync(
        string localUserId,
        IReadOnlyCollection<string> sandboxIds,
        CancellationToken cancellationToken
    )
    {
        return TaskWrapper.Unwrap(_taskFactory.StartNew(() =>
        {
            var options = new EcomNative.QueryOwnershipBySandboxIdsOptions();
            options.ApiVersion20 = 1;

            var localUserIdLength = localUserId.GetUtf8BufferSize();
            byte* localUserIdPtr = stackalloc byte[localUserIdLength];
            Utf8Sizing.WriteUtf8(localUserId, localUserIdPtr, localUserIdLength);
            options.LocalUserId = EpicAccountIdNative.FromString(localUserIdPtr);
            // One pointer slot per sandbox id and one shared buffer sized for all ids plus a
            // terminator each; FillUtf8Array stores each id's start address in its slot. For
            // {"ab", "c"} the buffer is GetMaxByteCount(3 + 2) = 18 bytes.
            byte** sandboxIdPtrs = stackalloc byte*[sandboxIds.Count];
            var bufLength     = sandboxIds.GetUtf8BufferSize();
            byte* buf         = stackalloc byte[bufLength];
            Utf8Marshaller.FillUtf8Array(sandboxIdPtrs, buf, bufLength, sandboxIds);
            options.SandboxIds            = sandboxIdPtrs;
            options.SandboxIdCount        = (uint) sandboxIds.Count;

            var tcs = AsyncPinner.CreateCompletionPromise<SandboxIdItemOwnership[]>(cancellationToken);
            EcomNative.QueryOwnershipBySandboxIds(_handle, &options, (void*) tcs.Handle,
                _queryOwnershipCallbackFn);
            return tcs;
        }), cancellationToken);
    }

    public Task<string> QueryOwnershipTokenAsync(
        string localUserId,
        IReadOnlyCollection<string> catalogItemIds,
        CancellationToken cancellationToken
    )
    {
        // Forwards with a null namespace, leaving the options' Namespace unset.
        return QueryOwnershipTokenAsync(localUserId, catalogItemIds, null, cancellationToken);
    }

    public Task<string> QueryOwnershipTokenAsync(
        string localUserId,
        IReadOnlyCollection<string> catalogItemIds,
        string? catalogNamespace,
        CancellationToken cancellationToken
    )
    {
        return TaskWrapper.Unwrap(_taskFactory.StartNew(() =>
        {
            var options = new EcomNative.QueryOwnershipTokenOptions();
            options.ApiVersion21 = 1;

            var localUserIdLength = localUserId.GetUtf8BufferSize();
            byte* localUserIdPtr = stackalloc byte[localUserIdLength];
            Utf8Sizing.WriteUtf8(localUserId, localUserIdPtr, localUserIdLength);
            options.LocalUserId = EpicAccountIdNative.FromString(localUserIdPtr);
            // Catalog item ids are packed the same way as the sandbox ids: a pointer table and one
            // shared buffer.
            byte** catalogItemIdPtrs = stackalloc byte*[catalogItemIds.Count];
            var bufLength         = catalogItemIds.GetUtf8BufferSize();
            byte* buf             = stackalloc byte[bufLength];
            Utf8Marshaller.FillUtf8Array(catalogItemIdPtrs, buf, bufLength, catalogItemIds);
            options.CatalogItemIds      = catalogItemIdPtrs;
            options.CatalogItemIdCount  = (uint) catalogItemIds.Count;

            // Without a namespace the Namespace field stays a null pointer; the buffer allocated
            // here lasts until the lambda returns.
            if (catalogNamespace != null)
            {
                var catalogNamespaceLength = catalogNamespace.GetUtf8BufferSize();
                byte* catalogNamespacePtr = stackalloc byte[catalogNamespaceLength];
                Utf8Sizing.WriteUtf8(catalogNamespace, catalogNamespacePtr, catalogNamespaceLength);
                options.Namespace = catalogNamespacePtr;
            }

            var tcs = AsyncPinner.CreateCompletionPromise<string>(cancellationToken);
            EcomNative.QueryOwnershipToken(_handle, &options, (void*) tcs.Handle, _queryOwnershipTokenCallbackFn);
            return tcs;
        }), cancellationToken);
    }
}
