/*
 * Whether a catalog item is durable, consumable or another kind.
 */
namespace Jalmetra.Egs.Sdk.Ecom
{
    public enum EcomItemType
    {
        Durable = 0,
        Consumable = 1,
        Other = 2,
    }
}
