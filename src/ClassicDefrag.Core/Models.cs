/*
 * Immutable positional records that carry move progress, report rows and plan details between
 * components, with no logic and no required call order.
 */
using System;

namespace ClassicDefrag.Core;

public sealed record MoveUpdate(
    string Path,
    long Source,
    long Destination,
    long Clusters,
    string State);

/// <summary>
/// Record equality compares the four MapCell arrays by reference, so samples with identical cell
/// contents are unequal unless they share the same arrays.
/// </summary>
public sealed record MoveSample(
    MoveUpdate Move,
    long Number,
    DateTimeOffset CapturedAt,
    MapCell[] SourceBefore,
    MapCell[] SourceAfter,
    MapCell[] DestinationBefore,
    MapCell[] DestinationAfter);

public sealed record ReportRow(
    string Section,
    string Measurement,
    string Value);

/// <summary>
/// The last three parameters have defaults, so callers may omit them; ExitCode is nullable and may
/// hold no value.
/// </summary>
public sealed record EngineReport(
    string Drive,
    DateTimeOffset StartedAt,
    DateTimeOffset FinishedAt,
    int? ExitCode,
    bool StoppedWaiting,
    bool OutputTruncated,
    ReportRow[] Rows,
    bool Optimization = false,
    bool StopRequested = false,
    string Operation = "");

public sealed record OptimizationPlan(
    string Token,
    string Drive,
    string VolumeName,
    string Label,
    long Capacity,
    long FreeBytes,
    VolumeMediaInfo Media,
    DateTimeOffset PreparedAt);
