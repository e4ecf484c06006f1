namespace PixelShare.Services;

/// <summary>One board seen on the network: who answered, how to reach it, and
/// how many viewers it still admits.</summary>
internal sealed record FoundBoard(string Id, string Name, string Address, int Port,
                                   int FreeTiles, string Code, bool Pin = false)
{
    /// <summary>
    /// Full only at exactly zero free tiles.
    /// </summary>
    public bool IsFull => FreeTiles == 0;
}
