/*
 * One item of a catalog offer: its namespace, ids, entitlement name, display texts, type and
 * entitlement end, held as settable properties with no checks of their own.
 */
namespace Jalmetra.Egs.Sdk.Ecom
{
    public class CatalogItem
    {
        public string CatalogNamespace { get; set; }
        public string Id { get; set; }
        public string EntitlementName { get; set; }
        public string TitleText { get; set; }
        public string DescriptionText { get; set; }
        public string LongDescriptionText { get; set; }
        public string TechnicalDetailsText { get; set; }
        public string DeveloperText { get; set; }
        public EcomItemType ItemType { get; set; }
        public long EntitlementEndTimestamp { get; set; }
    }
}
