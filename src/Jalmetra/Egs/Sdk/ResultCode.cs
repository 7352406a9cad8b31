namespace Jalmetra.Egs.Sdk
{
    /// <summary>
    /// Result codes of the native SDK calls and callbacks; only the values the wrapper reads are
    /// named.
    /// </summary>
    public enum ResultCode
    {
        Success = 0,
        InvalidParameters = 2,
        InvalidUser = 3,
        AlreadyConfigured = 15,
        NotFound = 18,
        OperationWillRetry = 19,
        LimitExceeded = 22,
        EcomCatalogOfferStale = 4001,
        EcomCatalogOfferPriceInvalid = 4003,
    }
}
