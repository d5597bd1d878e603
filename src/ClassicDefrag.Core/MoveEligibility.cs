/*
 * Screens files for moving: Reason applies name, attribute, path and identity rules first and
 * hands the rest to LayoutReason, which walks the extents; an empty string means the file may
 * move. Sparse files are not opted out by attribute, but they must have no holes and their extents
 * must align to 16-cluster units, the same unit that Granularity and ValidateRequest enforce on
 * each request.
 */
namespace ClassicDefrag.Core;

using System.IO;

/// <summary>Decides which files the app moves and in which cluster units.</summary>
internal static class MoveEligibility
{
    /// <summary>
    /// SparseFile is listed here but masked out again in Reason, so only the other attributes opt a
    /// file out.
    /// </summary>
    internal const FileAttributes LayoutAttributes = FileAttributes.ReadOnly | FileAttributes.System |
        FileAttributes.Directory | FileAttributes.SparseFile | FileAttributes.ReparsePoint |
        FileAttributes.Compressed | FileAttributes.Encrypted;

    internal static int Granularity(FileLayout file) =>
        (file.Attributes & FileAttributes.SparseFile) != 0 ? 16 : 1;

    internal static string Reason(FileLayout file, FileAttributes attributes)
    {
        var reason = "";
        // A trailing default stream suffix of seven characters is stripped, so "C:\a\b.txt::$DATA"
        // is checked as "C:\a\b.txt".
        var path = file.Path.EndsWith("::$DATA", StringComparison.OrdinalIgnoreCase)
            ? file.Path[..^7] : file.Path;
        var name = Path.GetFileName(path);
        var optOut = attributes & LayoutAttributes & ~FileAttributes.SparseFile;
        if (name.Equals("pagefile.sys", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("swapfile.sys", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("hiberfil.sys", StringComparison.OrdinalIgnoreCase))
            reason = "Excluded by app: paging or hibernation file; live movement is not attempted.";
        else if (optOut != 0)
            reason = "Excluded by app: " + optOut + " attribute(s).";
        else if (path.Length < 4 || path[1] != ':' || path[2] != '\\' || path[3..].Contains(':') ||
                 path.IndexOfAny(['*', '?', '"', '/', '\r', '\n', '\0']) >= 0 ||
                 path.Split('\\').Skip(1).Any(part => part.Length == 0 || part.StartsWith('$') ||
                                                      part.EndsWith('.') || part.EndsWith(' ')))
            reason = "Excluded by app: metadata, named alternate stream or unsupported path.";
        else if (file.FileId == 0)
            reason = "Excluded by app: stable file identity unavailable.";
        else
            reason = LayoutReason(file, attributes);
        return reason;
    }

    internal static string LayoutReason(FileLayout file, FileAttributes attributes)
    {
        var reason = "";
        long virtualCluster = 0;
        var unit = (attributes & FileAttributes.SparseFile) != 0
            ? 16
            : 1;
        foreach (var extent in file.Extents)
        {
            if (extent.LogicalCluster < 0)
            {
                reason = "Excluded by app: sparse holes require a hole-preserving mover; " +
                         "this version moves fully allocated files only.";
                break;
            }
            // Extents must run contiguously in virtual clusters from zero and have positive
            // lengths; the last test keeps the running total from overflowing.
            if (extent.VirtualCluster != virtualCluster || extent.Length <= 0 ||
                extent.Length > long.MaxValue - virtualCluster)
            {
                reason = "Excluded by app: inconsistent allocation layout.";
                break;
            }
            if (extent.VirtualCluster % unit != 0 || extent.Length % unit != 0)
            {
                reason = "Excluded by app: sparse extent boundaries do not form complete " +
                         "16-cluster move units.";
                break;
            }
            virtualCluster += extent.Length;
        }
        // Example: extents (0, 3) and (3, 5) total 8 clusters, which must equal AllocatedClusters;
        // an empty extent list totals 0 and is rejected.
        if (reason.Length == 0 && (virtualCluster == 0 || virtualCluster != file.AllocatedClusters))
            reason = "Excluded by app: no complete allocated layout to move.";
        return reason;
    }

    /// <summary>Rejects a move request before any process memory changes.</summary>
    internal static void ValidateRequest(FileLayout file, long vcn, long count)
    {
        var unit = Granularity(file);
        if (vcn < 0 || count <= 0 || vcn % unit != 0 || count % unit != 0)
            throw new InvalidDataException(
                "The move does not satisfy the file's cluster granularity.");
    }
}
