/*
 * An offer from the catalog, holding its items, texts, limits and timestamps. Prices are stored as
 * integers alongside a DecimalPoint value and a currency code. PriceResult carries a ResultCode,
 * so a price can come with a non-success code such as EcomCatalogOfferPriceInvalid.
 */
namespace Jalmetra.Egs.Sdk.Ecom
{
    public class CatalogOffer
    {
        public CatalogItem[] Items { get; set; }
        public int ServerIndex { get; set; }
        public string CatalogNamespace { get; set; }
        public string Id { get; set; }
        public string TitleText { get; set; }
        public string DescriptionText { get; set; }
        public string LongDescriptionText { get; set; }
        public string CurrencyCode { get; set; }
        public ResultCode PriceResult { get; set; }
        public byte DiscountPercentage { get; set; }
        public long ExpirationTimestamp { get; set; }
        public int PurchaseLimit { get; set; }
        public int AvailableForPurchase { get; set; }
        public ulong OriginalPrice64 { get; set; }
        public ulong CurrentPrice64 { get; set; }
        public uint DecimalPoint { get; set; }
        public long ReleaseDateTimestamp { get; set; }
        public long EffectiveDateTimestamp { get; set; }
    }
}
