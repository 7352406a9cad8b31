namespace PriteRix.Services.UpdateServices
{
    /// <summary>
    /// Quick reads the byte sums of critical entries only, Full those of every entry. The code calls the modes
    /// by two sets of names; FullChecking is the same value as Full.
    /// </summary>
    public enum ConsistencyCheckingMode
    {
        SkipChecking,
        Quick,
        Full,
        FullChecking = Full
    }
}
