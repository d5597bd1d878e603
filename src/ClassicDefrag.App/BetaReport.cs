/*
 * Holds one diagnostic report: environment details and timestamps taken at creation, the operation
 * and drive, media info, before and after map snapshots and images, report rows, and performance
 * and packing progress. The defaults describe an unfinished run, so a report captured mid-run or
 * after an interruption still reads sensibly.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using ClassicDefrag.Core;
namespace ClassicDefrag.App;

internal sealed record BetaReport
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Version { get; init; } = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "Unknown";
    public string Windows { get; init; } = RuntimeInformation.OSDescription;
    public string Architecture { get; init; } = RuntimeInformation.ProcessArchitecture.ToString();
    public DateTimeOffset StartedAt { get; init; } = DateTimeOffset.Now;
    public DateTimeOffset CapturedAt { get; init; } = DateTimeOffset.Now;
    public string Operation { get; init; } = "";
    public string Drive { get; init; } = "";
    public bool Maintenance { get; init; }
    public bool Finished { get; init; }
    public string Outcome { get; init; } = "Starting. No completion has been recorded.";
    public VolumeMediaInfo? Media { get; init; }
    public MapSnapshot? Before { get; init; }
    public MapSnapshot? After { get; init; }
    public ReportRow[] Rows { get; init; } = [];
    public PerformanceSnapshot? Performance { get; init; }
    public PackingProgress? Packing { get; init; }
    public byte[]? BeforeImage { get; init; }
    public byte[]? AfterImage { get; init; }
    public string BeforeImageNote { get; init; } = "Not captured. Maintenance may not have started.";
    public string AfterImageNote { get; init; } = "Not captured. This may be an interrupted run or an in-progress checkpoint.";
    /// <summary>
    /// Joins the local start time as yyyyMMdd-HHmmss with the first 8 hex digits of Id, so two
    /// reports started in the same second still almost always get different names.
    /// </summary>
    public string FileName => $"ClassicDefrag-{StartedAt:yyyyMMdd-HHmmss}-{Id.ToString("N")[..8]}.zip";

}
