/*
 * Declares store queries for a local user: catalog offers, ownership by sandbox ids, and an
 * ownership token for catalog item ids. The offer query and the token query each have an overload
 * taking a catalog namespace, which for offers overrides the default one.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Jalmetra.Egs.Sdk.Ecom
{
    public interface IEgsEcom
    {
        Task<CatalogOffer[]> QueryOffersAsync(string localUserId, CancellationToken cancellationToken);

        Task<CatalogOffer[]> QueryOffersAsync(string localUserId, string overrideCatalogNamespace,
            CancellationToken cancellationToken);

        Task<SandboxIdItemOwnership[]> QueryOwnershipBySandboxIdsAsync(string localUserId,
            IReadOnlyCollection<string> sandboxIds, CancellationToken cancellationToken);

        Task<string> QueryOwnershipTokenAsync(string localUserId, IReadOnlyCollection<string> catalogItemIds,
            CancellationToken cancellationToken);

        Task<string> QueryOwnershipTokenAsync(string localUserId, IReadOnlyCollection<string> catalogItemIds,
            string catalogNamespace, CancellationToken cancellationToken);
    }
}
