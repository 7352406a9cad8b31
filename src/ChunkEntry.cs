/// <summary>
/// Completion only goes one way: nothing in this class ever sets IsCompleted back to false.
/// </summary>
class ChunkEntry
{
    public int Number { get; }
    
    public long Offset { get; }

    public int Size { get; }
    
    public bool IsCompleted { get; private set; }

    public ChunkEntry(int number, long offset, int size, bool isCompleted)
    {
        Number = number;
        Offset = offset;
        Size = size;
        IsCompleted = isCompleted;
    }

    public void MarkCompleted()
    {
        IsCompleted = true;
    }
}
