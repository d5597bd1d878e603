using System;

namespace ClassicDefrag.Core;

/// <summary>Map snapshot.</summary>
public sealed record MapSnapshot(string Drive, long TotalClusters, int BytesPerCluster, DateTimeOffset CapturedAt, MapCell[] Cells, string MediaEvidence, FileLayout File, AnalysisSummary? Analysis = null, VolumeMediaInfo? Media = null, long? FreeTailClusters = null);
