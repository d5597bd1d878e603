/*
 * Reads a volume bitmap as FSCTL_GET_VOLUME_BITMAP lays it out: cluster n is bit n % 8 of byte
 * n / 8, least significant bit first, and a set bit is an allocated cluster.
 */
using System.Numerics;

namespace ClassicDefrag.Core;

internal static class ClusterMap
{
    internal static bool IsSet(byte[] bitmap, long cluster) => (bitmap[cluster >> 3] & (1 << (int)(cluster & 7))) != 0;

    internal static long CountBits(byte[] bitmap, long start, long length)
    {
        long count = 0, cluster = start, end = start + length;
        for (; cluster < end && (cluster & 7) != 0; cluster++)
            if (IsSet(bitmap, cluster)) count++;
        for (; cluster + 8 <= end; cluster += 8)
            count += BitOperations.PopCount(bitmap[cluster >> 3]);
        for (; cluster < end; cluster++)
            if (IsSet(bitmap, cluster)) count++;
        return count;
    }
}
