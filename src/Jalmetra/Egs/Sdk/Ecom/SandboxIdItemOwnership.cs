/*
 * Pairs a sandbox identifier with the catalog item identifiers owned in it.
 */
using System;

namespace Jalmetra.Egs.Sdk.Ecom
{
    public class SandboxIdItemOwnership
    {
        private string sandboxId;

        /// <summary>
        /// Starts empty rather than null, so new instances enumerate without a null check.
        /// </summary>
        public string[] OwnedCatalogItemIds { get; set; } = Array.Empty<string>();

        public string SandboxId
        {
            get
            {
                return this.sandboxId;
            }
            set
            {
                this.sandboxId = value;
            }
        }
    }
}
