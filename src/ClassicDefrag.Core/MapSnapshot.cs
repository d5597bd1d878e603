using System;

namespace ClassicDefrag.Core;

/// <summary>Map snapshot.</summary>
public sealed record MapSnapshot(string Drive, long TotalClusters, int BytesPerCluster, DateTimeOffset CapturedAt, MapCell[] Cells, string MediaEvidence, FileLayout File, AnalysisSummary? Analysis = null, VolumeMediaInfo? Media = null, long? FreeTailClusters = null);

/// <summary>
/// One block of the drive map: its clusters, how many are allocated, and how many of those belong
/// to the selected file, to contiguous or fragmented streams, or to more than one stream.
/// Allocated clusters counted in none of these read as unidentified.
/// </summary>
public sealed record MapCell(long Start, long Length, long Allocated, long Selected, bool Changed, long Contiguous, long Fragmented, long Conflicts);
