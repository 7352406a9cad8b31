namespace PriteRix.Services.UpdateServices
{
    /// <summary>
    /// One installed file: its path relative to the game folder, its size, whether the quick check reads it,
    /// and the Int32 sum of its bytes (0 = not compared).
    /// </summary>
    public class ConsistencyInfoEntry
    {
        public string Path { get; set; }

        public long Size { get; set; }

        public bool IsCritical { get; set; }

        public int Checksum { get; set; }
    }
}
