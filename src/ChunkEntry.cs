/// <summary>
/// Completion only goes one way: nothing in this class ever sets IsFilled back to false.
/// </summary>
class ChunkEntry
{
    public int ChunkIndex { get; }
    
    public long Offset { get; }

    public int ChunkSize { get; }
    
    public bool IsFilled { get; private set; }

    public ChunkEntry(int number, long offset, int size, bool isCompleted)
    {
        ChunkIndex = number;
        Offset = offset;
        ChunkSize = size;
        IsFilled = isCompleted;
    }

    public void MarkCompleted()
    {
        IsFilled = true;
    }
}
