/*
 * Splits a bitmap range into at most 16 cells of equal width, rounding the width up, and counts
 * the allocated clusters in each cell; when before is given, each cell is flagged if its count
 * differs from the cell at the same index in before.
 */
namespace ClassicDefrag.Core;

/// <summary>Outer cells that make moved and preceding bitmap blocks visible.</summary>
internal static class MoveSampling
{
    internal static MapCell[] Capture(byte[] bitmap, long start, long length, MapCell[]? before = null)
    {
        const long maximumCells = 16;
        var width = 1 + (length - 1) / maximumCells;
        var cells = new List<MapCell>();
        // The bound is written as start > bits - length so that adding start and length cannot
        // overflow.
        if (start < 0 || length <= 0 || start > bitmap.Length * 8L - length)
            throw new ArgumentOutOfRangeException(nameof(length));
        for (long cell = start; cell < start + length; cell += width)
        {
            var cellLength = Math.Min(width, start + length - cell);
            var allocated = ClusterMap.CountBits(bitmap, cell, cellLength);
            cells.Add(new(cell, cellLength, allocated, 0, before != null &&
                allocated != before[cells.Count].Allocated, 0, 0, 0));
        }
        return [.. cells];
    }
}
