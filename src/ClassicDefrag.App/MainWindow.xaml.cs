/*
 * Lists the fixed NTFS drives, identifies each as HDD or SSD, and runs read-only scans,
 * defragmentation or SSD retrim through an IReaderConnection whose streamed WorkerReply objects
 * all pass through ShowReply. A shared set of flags (busy, maintenanceInProgress, engineActive,
 * optimizationActive, verifying, closed) gates every button handler and async continuation, and
 * SetBusy resynchronises the controls whenever that state flips. Each scan or maintenance run
 * builds an immutable BetaReport that is replaced through record copies, checkpointed by a
 * 10-second timer and saved with before/after window images. A second, 1-second timer polls the
 * live state files of scheduled runs and replays them through ShowReply as if the worker had sent
 * them. The drive map card can be moved into a separate MapWindow and docked back.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using ClassicDefrag.Core;

namespace ClassicDefrag.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Bytes in one GiB (2^30); cluster counts times cluster size are divided by this for the GiB
    /// text in the map scale and the technical details.
    /// </summary>
    private const double BytesPerGiB = 1073741824;
    /// <summary>
    /// Token source of the drive-type probe, set only while IdentifyDrivesAsync runs; CancelClicked
    /// and WindowClosed cancel through it, and when it is null Stop falls through to the worker
    /// connection.
    /// </summary>
    private CancellationTokenSource? discoveryCancellation;
    /// <summary>
    /// Non-null while the map card is hosted in its own window; UpdateDetailsLayout and
    /// CaptureReportImageAsync use it to choose between the docked and the expanded layout.
    /// </summary>
    private MapWindow? mapWindow;
    /// <summary>
    /// Vertical scroll position of the docked map, saved when the map is undocked and restored
    /// after it returns.
    /// </summary>
    private double dockedMapOffset;
    /// <summary>
    /// Media identity per drive root, keyed case-insensitively like the picker tags, so "C:\" and
    /// "c:\" match; a null value means the probe ran but could not identify that drive.
    /// </summary>
    private readonly Dictionary<string, VolumeMediaInfo?> driveMedia = new(StringComparer.OrdinalIgnoreCase);
    private readonly ReportJournal? reportJournal;
    /// <summary>
    /// Report of the current or last local run; it is replaced, never mutated, through
    /// with-expressions.
    /// </summary>
    private BetaReport? currentReport;
    /// <summary>
    /// Earliest time at which CheckpointReportAsync may save again.
    /// </summary>
    private DateTimeOffset nextReportCheckpoint;
    /// <summary>
    /// Set while a checkpoint save is awaited, so overlapping timer ticks do not start a second
    /// save.
    /// </summary>
    private bool checkpointSaving;
    /// <summary>
    /// Polls the scheduled-run live files once a second after StartScheduleMonitor; it is separate
    /// from the 10-second refresh timer.
    /// </summary>
    private readonly DispatcherTimer scheduleTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Scheduled run currently attached to the window; while it is set, Pause and Stop are sent as
    /// control bytes to that run instead of to the worker connection.
    /// </summary>
    private ScheduleLiveState? scheduledState;
    /// <summary>
    /// Guards PollScheduleAsync against overlapping polls when a read takes longer than one tick.
    /// </summary>
    private bool schedulePolling;
    /// <summary>
    /// True while a pause, resume or stop command is being sent, so ApplyScheduledState keeps Pause
    /// and Stop disabled in the meantime.
    /// </summary>
    private bool scheduledControlPending;
    /// <summary>
    /// Path of the scheduled run's report ZIP; when it is set, Save report copies that file instead
    /// of writing the local report.
    /// </summary>
    private string? scheduledReportSource;
    /// <summary>
    /// Becomes true after the first successful poll, so finished runs are offered only on that
    /// first read and not on every later tick.
    /// </summary>
    private bool scheduleHistoryRead;
    /// <summary>
    /// Last snapshot and move versions shown for the attached run; -1 makes sure the first
    /// published version is always displayed.
    /// </summary>
    private long scheduledSnapshotVersion = -1;
    private long scheduledMoveVersion = -1;
    /// <summary>
    /// Last phase applied, so work tied to a phase change runs once per change rather than on every
    /// poll.
    /// </summary>
    private string scheduledPhase = "";
    /// <summary>
    /// Id requested through RequestScheduledView; it is preferred when choosing a run and cleared
    /// when that run completes.
    /// </summary>
    private string requestedScheduleId = "";
    /// <summary>
    /// RunIds of scheduled runs already shown to completion; they are skipped when choosing a
    /// finished run to display.
    /// </summary>
    private readonly HashSet<string> displayedScheduleRuns = new();
    private ActivityNotice? activityNotice;
    private readonly IReaderConnection connection;
    /// <summary>
    /// Last performance measurements, shown in the performance window for drives that are not SSDs.
    /// </summary>
    private PerformanceSnapshot? performance;
    private PerformanceWindow? performanceWindow;
    /// <summary>
    /// Blocks new scans and operations; it is also set while a scheduled run is attached, so local
    /// actions stay disabled.
    /// </summary>
    private bool busy;
    /// <summary>
    /// True from the start of OptimizeClicked until its finally block; it keeps Exit disabled,
    /// cancels window closing and keeps the activity notice open.
    /// </summary>
    private bool maintenanceInProgress;
    /// <summary>
    /// Whether the drive controls currently use the two-row compact layout.
    /// </summary>
    private bool compactControls;
    /// <summary>
    /// Media of the selected drive; it decides between HDD and SSD wording, the performance view
    /// and the Optimize caption.
    /// </summary>
    private VolumeMediaInfo? selectedMedia;
    /// <summary>
    /// Set once packing measurements arrive during the current operation; it swaps the allocation
    /// tables for the packing view and enlarges the details row.
    /// </summary>
    private bool packingAvailable;
    /// <summary>
    /// Set by WindowClosed; every async continuation checks it before touching controls.
    /// </summary>
    private bool closed;
    /// <summary>
    /// Phase flags for the engine run, the movement or retrim phase and the verification scan; they
    /// choose the Stop wording, how map replies are handled and whether errors are added to the
    /// task report.
    /// </summary>
    private bool engineActive;
    private bool optimizationActive;
    /// <summary>
    /// When true, SetBusy shows the task report column once the window is idle.
    /// </summary>
    private bool reportAvailable;
    private bool verifying;
    private bool stopRequested;
    private bool pauseRequested;
    /// <summary>
    /// Final report of the latest engine run; it drives the SSD result rows and the SSD performance
    /// view.
    /// </summary>
    private EngineReport? lastEngineReport;
    /// <summary>
    /// Snapshot taken from the verification scan's result or cancelled reply, which
    /// VerificationSummary compares with the baseline.
    /// </summary>
    private MapSnapshot? verifiedSnapshot;
    /// <summary>
    /// Plan received from "prepare-optimize"; its Token is passed on to the "optimize" request.
    /// </summary>
    private OptimizationPlan? preparedPlan;
    /// <summary>
    /// Snapshot that arrived with the plan; it serves as the before layout and as the free-tail
    /// reference for engine-map replies.
    /// </summary>
    private MapSnapshot? planningBaseline;
    /// <summary>
    /// Ticks every 10 seconds for report checkpoints and, when Update map is checked, for periodic
    /// re-reads.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// File chosen through Show file details and passed to the worker on reads; drive changes,
    /// analysis and verification clear it.
    /// </summary>
    private string selectedFile = "";
    /// <summary>
    /// Message from an error or cancel that arrived without analysis data during verification, or
    /// from an exception thrown by the verify request.
    /// </summary>
    private string verificationFailure = "";
    /// <summary>
    /// Rows bound to EngineGrid and copied into maintenance reports; at most 2000 streamed rows are
    /// kept.
    /// </summary>
    private readonly ObservableCollection<ReportRow> engineRows = new();

    /// <summary>
    /// Connects to the real worker and writes automatic reports to the journal's default directory.
    /// </summary>
    public MainWindow()
        : this(new ReaderConnection(), new ReportJournal(ReportJournal.DefaultDirectory))
    {
    }

    /// <summary>
    /// Takes the connection and the journal explicitly. A null journal is accepted:
    /// PersistReportAsync then skips automatic saves, while manual Save report still writes through
    /// the static ReportJournal.WriteAsync.
    /// </summary>
    internal MainWindow(
        IReaderConnection connection,
        ReportJournal? journal = null)
    {
        this.connection = connection;
        reportJournal = journal;
        // Theme resources are ensured before the XAML loads, because its styles refer to theme
        // brushes by DynamicResource.
        ThemeManager.EnsureLoaded();
        InitializeComponent();
        ThemeButton.Content = ThemeManager.DisplayName;
        // With no media known, the action button starts as Identify drive and maintenance stays
        // disabled.
        UpdateMaintenanceButton(null);
        EngineGrid.ItemsSource = engineRows;
        try
        {
            // Only drives that are ready, fixed and formatted NTFS are listed; each item's Tag
            // holds the root path, which serves as the key everywhere else.
            foreach (var drive in DriveInfo.GetDrives())
            {
                if (drive.IsReady && drive.DriveType == DriveType.Fixed && drive.DriveFormat == "NTFS")
                    DrivePicker.Items.Add(new ComboBoxItem
                        { Content = drive.Name + "  " + drive.VolumeLabel, Tag = drive.Name });
            }
            // Selecting index 0 raises DriveChanged, which resets the map and shows the still
            // unknown media; -1 leaves nothing selected when no drive qualifies.
            DrivePicker.SelectedIndex = DrivePicker.Items.Count > 0 ? 0 : -1;
            // The refresh timer starts only if enumeration did not throw, since both sit in the
            // same try block.
            timer.Tick += RefreshTick;
            timer.Start();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not enumerate drives: " + ex.Message;
        }
    }

    /// <summary>
    /// Gives the same one-row summary to all three stats grids, so they always describe the same
    /// snapshot; null empties them and disables Technical details.
    /// </summary>
    internal void UpdateAllocationTables(MapSnapshot? snapshot)
    {
        var rows = snapshot is null
            ? Array.Empty<AllocationSummary>()
            : new[] { new AllocationSummary(snapshot) };
        MapStats.ItemsSource = rows;
        ScanStats.ItemsSource = rows;
        DiagnosticStats.ItemsSource = rows;
        AllocationDetailsButton.IsEnabled = snapshot is not null;
    }

    private void AllocationDetailsClicked(object sender, RoutedEventArgs e)
    {
        // The snapshot is read at click time; nothing opens while the map is empty.
        var snapshot = MapView.Snapshot;
        try
        {
            if (snapshot is not null)
            {
                new DetailsWindow("Allocation technical details", BuildMapRows(snapshot), false)
                {
                    Owner = this,
                    Note =
                    {
                        Text = "Snapshot details, including paths and read errors. Main-window columns summarize these measurements. Select rows and press Ctrl+C to copy."
                    }
                }.ShowDialog();
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not show allocation details: " + ex.Message;
        }
    }

    /// <summary>
    /// Probes the media types of all listed drives in one call, using the identify delegate instead
    /// of DiskMediaProbe.IdentifyDrivesAsync when one is supplied. While the probe runs, its token
    /// source is published in discoveryCancellation, so Stop cancels the probe rather than the
    /// worker. The status shown afterwards depends on the drive ApplyDriveInventory selects.
    /// </summary>
    internal async Task IdentifyDrivesAsync(
        Func<string[], CancellationToken, Task<Dictionary<string, VolumeMediaInfo?>>>? identify = null)
    {
        // Tags are read before the busy check; when busy or closed, nothing else happens.
        var driveNames = DrivePicker.Items.Cast<ComboBoxItem>()
            .Select(item => (string)item.Tag!)
            .ToArray();
        // The using declaration disposes the source on every exit path, after the finally block
        // has already cleared discoveryCancellation.
        using var cancellation = new CancellationTokenSource();
        var applied = false;
        if (busy || closed)
            return;
        discoveryCancellation = cancellation;
        busy = true;
        SetBusy(true);
        ModeBadge.Text = "CHECKING DRIVES";
        OptimizeButton.Content = "Checking drive…";
        MediaText.Text = "Identifying HDDs and SSDs…";
        StatusText.Text = "Checking drive types. No file scan or maintenance is running.";
        try
        {
            var identified = await (identify ?? DiskMediaProbe.IdentifyDrivesAsync)(
                driveNames, cancellation.Token);
            // A probe result that arrives after cancellation is discarded rather than applied.
            cancellation.Token.ThrowIfCancellationRequested();
            if (closed)
                return;
            ApplyDriveInventory(identified);
            applied = true;
        }
        catch (OperationCanceledException)
        {
            if (!closed)
                StatusText.Text = "Drive identification cancelled. Analyze a drive to identify it before maintenance.";
        }
        catch (Exception ex)
        {
            if (!closed)
                StatusText.Text = "Drive identification did not finish: " + ex.Message +
                    ". Analyze a drive to retry.";
        }
        finally
        {
            discoveryCancellation = null;
            busy = false;
            if (!closed)
            {
                SetBusy(false);
                ModeBadge.Text = "READY";
                // On a machine with only an SSD, for example, ApplyDriveInventory selects that SSD
                // and the TRIM message is shown.
                if (applied)
                    StatusText.Text = selectedMedia?.Kind == MediaKind.Hdd
                        ? "HDD selected. Analyze its layout or start defragmentation."
                        : selectedMedia?.Kind == MediaKind.Ssd
                            ? "SSD selected. Optimization uses TRIM; files are not moved."
                            : "Drive type could not be confirmed. Analyze drive to retry; maintenance is disabled.";
            }
        }
    }

    /// <summary>
    /// Replaces the cached media with the probe result, relabels each item, and selects the first
    /// HDD, otherwise the first SSD, otherwise the first drive.
    /// </summary>
    private void ApplyDriveInventory(Dictionary<string, VolumeMediaInfo?> identified)
    {
        var items = DrivePicker.Items.Cast<ComboBoxItem>().ToArray();
        driveMedia.Clear();
        foreach (var entry in identified)
            driveMedia[entry.Key] = entry.Value;
        // Text after " · " is the previous type label, and splitting on it keeps labels from
        // stacking: "C:\  System · Unknown" becomes "C:\  System · HDD".
        foreach (var item in items)
            item.Content = item.Content?.ToString()?.Split(" · ")[0] + " · " +
                           DriveTypeName(driveMedia.GetValueOrDefault((string)item.Tag!));
        var preferred = items.FirstOrDefault(item => driveMedia.GetValueOrDefault((string)item.Tag!)?.Kind == MediaKind.Hdd) ??
                        items.FirstOrDefault(item => driveMedia.GetValueOrDefault((string)item.Tag!)?.Kind == MediaKind.Ssd) ??
                        items.FirstOrDefault();
        // Setting SelectedItem raises DriveChanged only when the selection actually changes, so
        // the media display is refreshed explicitly afterwards.
        DrivePicker.SelectedItem = preferred;
        ShowSelectedDriveMedia();
    }

    /// <summary>
    /// A drive missing from the cache, or cached as null, reads as unidentified, and
    /// UpdateMaintenanceButton then keeps maintenance disabled.
    /// </summary>
    private void ShowSelectedDriveMedia()
    {
        var tag = (DrivePicker.SelectedItem as ComboBoxItem)?.Tag as string;
        var media = tag is not null ? driveMedia.GetValueOrDefault(tag) : null;
        MediaText.Text = media?.Summary ??
            "Drive type not identified. Analyze drive to identify it before maintenance.";
        MediaDetailsButton.IsEnabled = media is not null;
        UpdateMaintenanceButton(media);
    }

    private static string DriveTypeName(VolumeMediaInfo? media) => media?.Kind switch
    {
        MediaKind.Hdd => "HDD",
        MediaKind.Ssd => "SSD",
        MediaKind.Mixed => "Mixed storage",
        MediaKind.Virtual => "Virtual",
        _ => "Unknown"
    };

    /// <summary>
    /// When docked, the allocation card sits in row 4 under the map; when undocked, it spans rows
    /// 2-4 and takes the space the map left. The details row is 0 when undocked, 0.9* with packing,
    /// a fixed 220 for the move close-up, and 0.65* otherwise. The row indexes follow the
    /// MainLayout rows in the XAML.
    /// </summary>
    private void UpdateDetailsLayout()
    {
        var mapDocked = mapWindow is null;
        MapRegion.Visibility = mapDocked ? Visibility.Visible : Visibility.Collapsed;
        MapReturnActions.Visibility = mapDocked ? Visibility.Collapsed : Visibility.Visible;
        Grid.SetRow(AllocationCard, mapDocked ? 4 : 2);
        Grid.SetRowSpan(AllocationCard, mapDocked ? 1 : 3);
        DetailsRow.MinHeight = mapDocked ? 160 : 0;
        DetailsRow.Height = !mapDocked
            ? new GridLength(0)
            : packingAvailable
                ? new GridLength(0.9, GridUnitType.Star)
                : MoveDetail.Visibility == Visibility.Visible
                    ? new GridLength(220)
                    : new GridLength(0.65, GridUnitType.Star);
    }

    /// <summary>
    /// When a scheduled report exists, the scheduled ZIP is offered and the local report dialog is
    /// skipped. While busy, the local report is first refreshed as unfinished, so the ZIP carries
    /// the current rows and status. Errors from either path show a message box.
    /// </summary>
    private async void SaveReportClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            if (scheduledReportSource is not null)
                await SaveScheduledReportAsync();
            if (busy)
                UpdateReport(finished: false);
            var report = currentReport;
            if (report is not null && scheduledReportSource is null)
            {
                var dialog = new SaveFileDialog
                {
                    Title = "Save report and app images — review images before sharing",
                    Filter = "Report ZIP (*.zip)|*.zip",
                    DefaultExt = ".zip",
                    AddExtension = true,
                    FileName = report.FileName
                };
                if (dialog.ShowDialog(this) == true)
                {
                    await ReportJournal.WriteAsync(dialog.FileName, report);
                    SaveReportButton.ToolTip = "Report saved to " + dialog.FileName +
                        ". Images may show file names visible in the app.";
                }
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not save the report: " + ex.Message,
                "Save report", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Brings a minimized expanded map back maximized and activates it.
    /// </summary>
    private void ShowMapWindowClicked(object sender, RoutedEventArgs e)
    {
        if (mapWindow is not null)
        {
            if (mapWindow.WindowState == WindowState.Minimized)
                mapWindow.WindowState = WindowState.Maximized;
            mapWindow.Activate();
        }
    }

    /// <summary>
    /// Works as a toggle; closing the map window docks the map again through MapWindowClosed.
    /// </summary>
    private void ExpandMapClicked(object sender, RoutedEventArgs e)
    {
        if (mapWindow is null)
            OpenMapWindow();
        else
            mapWindow.Close();
    }

    /// <summary>
    /// Moves the map card and legend into a new MapWindow. Each element is removed from its docked
    /// parent before being placed in a window host, because a WPF element can have only one logical
    /// parent. The scroll offset is saved first so it can be restored on return. On failure any
    /// created window is closed; once its Closed handler is attached, that docks the card again.
    /// </summary>
    internal void OpenMapWindow(bool maximize = true)
    {
        try
        {
            if (closed || mapWindow is not null)
                return;
            dockedMapOffset = MapScroll.VerticalOffset;
            mapWindow = new MapWindow(this) { Owner = this, WindowState = maximize
                ? WindowState.Maximized
                : WindowState.Normal };
            mapWindow.Closed += MapWindowClosed;
            MapSlot.Children.Remove(MapCard);
            MainLayout.Children.Remove(MapLegend);
            mapWindow.MapHost.Content = MapCard;
            mapWindow.LegendHost.Content = MapLegend;
            MapPlaceholder.Visibility = Visibility.Visible;
            ExpandMapButton.Visibility = Visibility.Collapsed;
            UpdateDetailsLayout();
            mapWindow.Show();
        }
        catch (Exception ex)
        {
            mapWindow?.Close();
            StatusText.Text = "Could not expand the drive map: " + ex.Message;
        }
    }

    /// <summary>
    /// Reverses OpenMapWindow; the null check makes a repeated Closed event harmless. The scroll
    /// restoration is queued at Loaded priority so it runs after layout has measured the re-added
    /// map.
    /// </summary>
    private void MapWindowClosed(object? sender, EventArgs e)
    {
        if (mapWindow is null)
            return;
        mapWindow.Closed -= MapWindowClosed;
        mapWindow.MapHost.Content = null;
        mapWindow.LegendHost.Content = null;
        mapWindow = null;
        MapSlot.Children.Add(MapCard);
        MainLayout.Children.Add(MapLegend);
        MapPlaceholder.Visibility = Visibility.Collapsed;
        UpdateDetailsLayout();
        ExpandMapButton.Visibility = Visibility.Visible;
        if (!closed)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                if (!closed && mapWindow is null)
                {
                    MapScroll.UpdateLayout();
                    MapScroll.ScrollToVerticalOffset(dockedMapOffset);
                }
            }));
        }
    }

    /// <summary>
    /// Starts a fresh local report, detaches any scheduled report, and saves once right away; the
    /// first checkpoint is due 30 seconds later. Maintenance reports say no before image exists
    /// yet, until CaptureReportImageAsync replaces that note.
    /// </summary>
    private async Task BeginReportAsync(string operation, string drive, bool maintenance)
    {
        scheduledReportSource = null;
        currentReport = new BetaReport { Operation = operation, Drive = drive, Maintenance = maintenance,
            BeforeImageNote = maintenance ? "Not captured; preparation has not finished." : "Analysis-only run; no maintenance before image."};
        SaveReportButton.IsEnabled = true;
        nextReportCheckpoint = DateTimeOffset.Now.AddSeconds(30);
        await PersistReportAsync();
    }

    /// <summary>
    /// Folds each worker reply into an unfinished report and leaves a finished or missing report
    /// alone. Before is set only from a reply that carries a plan, so it holds the planning
    /// baseline, while After tracks the latest snapshot from any reply. A plan also renames the
    /// operation according to the media kind.
    /// </summary>
    private void ObserveReport(WorkerReply reply)
    {
        if (currentReport is not { Finished: false })
            return;
        currentReport = currentReport with
        {
            Media = reply.Plan?.Media ?? reply.Snapshot?.Media ?? currentReport.Media,
            Before = reply.Plan is null ? currentReport.Before : reply.Snapshot,
            After = reply.Snapshot ?? currentReport.After,
            Performance = reply.Performance ?? currentReport.Performance,
            Packing = reply.Packing ?? currentReport.Packing,
            Operation = reply.Plan is not null
                ? reply.Plan.Media.Kind == MediaKind.Ssd
                    ? "SSD retrim"
                    : "HDD defragmentation and packing"
                : currentReport.Operation
        };
    }

    /// <summary>
    /// Stamps the report with the time, the finished flag and the current status line as its
    /// outcome. Analysis-only reports keep no rows, even when engineRows holds some.
    /// </summary>
    private void UpdateReport(bool finished)
    {
        if (currentReport is not null)
            currentReport = currentReport with
            {
                CapturedAt = DateTimeOffset.Now,
                Finished = finished,
                Outcome = StatusText.Text,
                Rows = currentReport.Maintenance ?
                    engineRows.ToArray() :
                    Array.Empty<ReportRow>()
            };
    }

    /// <summary>
    /// Writes an automatic copy through the journal; a failure only changes the Save report
    /// tooltip, so a failed save never interrupts a run. With no journal or no report, nothing
    /// happens.
    /// </summary>
    private async Task PersistReportAsync()
    {
        try
        {
            if (reportJournal is null || currentReport is null)
                return;
            await reportJournal.SaveAsync(currentReport);
            SaveReportButton.ToolTip = "Save the current report ZIP, including app images. Automatic copies: " +
                ReportJournal.DefaultDirectory;
        }
        catch (Exception ex)
        {
            SaveReportButton.ToolTip = "Automatic report save failed: " + ex.Message +
                ". Use Save report to choose another folder.";
        }
    }

    /// <summary>
    /// Runs on every refresh tick, but saves only during a busy, unfinished run and at most once
    /// per 30 seconds; with the 10-second tick, checkpoints land about every 30 to 40 seconds. The
    /// next due time is moved forward before the await, so a slow save is not retried by the next
    /// tick.
    /// </summary>
    private async Task CheckpointReportAsync()
    {
        if (!busy || currentReport is not { Finished: false } || checkpointSaving ||
            DateTimeOffset.Now < nextReportCheckpoint)
            return;
        checkpointSaving = true;
        nextReportCheckpoint = DateTimeOffset.Now.AddSeconds(30);
        try
        {
            UpdateReport(finished: false);
            await PersistReportAsync();
        }
        finally
        {
            checkpointSaving = false;
        }
    }

    /// <summary>
    /// Renders the window, or the expanded map window when it is showing, to PNG and stores it as
    /// the report's before or after image together with a note. The Render-priority yield lets
    /// pending layout and drawing finish first. The scale caps the longer pixel side at 3840: at
    /// DPI scale 4, a 1220x790 view is 4880x3160 pixels, so the scale is about 0.787 and the image
    /// is 3840x2487. Failures become note text and the image stays null.
    /// </summary>
    private async Task CaptureReportImageAsync(bool before, string note)
    {
        var source = Content as FrameworkElement;
        byte[]? png = null;
        var imageNote = note;
        try
        {
            if (currentReport is not null && IsLoaded && !closed && source is not null)
            {
                await Dispatcher.Yield(DispatcherPriority.Render);
                source = mapWindow is { IsVisible: true } expanded
                    ? expanded.Content as FrameworkElement
                    : Content as FrameworkElement;
                if (source is null)
                    throw new InvalidOperationException("The visible app view is unavailable.");
                if (mapWindow is { IsVisible: true })
                    imageNote += " Expanded drive-map view.";
                source.UpdateLayout();
                var dpi = VisualTreeHelper.GetDpi(source);
                var scale = Math.Min(1, 3840 /
                    Math.Max(source.ActualWidth * dpi.DpiScaleX, source.ActualHeight * dpi.DpiScaleY));
                var width = (int)Math.Ceiling(source.ActualWidth * dpi.DpiScaleX * scale);
                var height = (int)Math.Ceiling(source.ActualHeight * dpi.DpiScaleY * scale);
                if (width > 0 && height > 0)
                {
                    var bitmap = new RenderTargetBitmap(
                        width,
                        height,
                        96 * dpi.DpiScaleX * scale,
                        96 * dpi.DpiScaleY * scale,
                        PixelFormats.Pbgra32);
                    bitmap.Render(source);
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(bitmap));
                    using var output = new MemoryStream();
                    encoder.Save(output);
                    png = output.ToArray();
                    imageNote += " Captured " + DateTimeOffset.Now.ToString("O") + ".";
                }
            }
            // The note records why no image exists, so the report never silently lacks one.
            if (png is null)
                imageNote += " Image unavailable (window not displayed or already closed).";
        }
        catch (Exception ex)
        {
            imageNote += " Image capture failed: " + ex.Message;
        }
        // The image is attached only if a report still exists after the awaits.
        if (currentReport is not null)
            currentReport = before
                ? currentReport with { BeforeImage = png, BeforeImageNote = imageNote }
                : currentReport with { AfterImage = png, AfterImageNote = imageNote };
    }

    /// <summary>
    /// Captures the after image, marks the report finished and saves it. It is called from finally
    /// blocks, so it runs after success, failure and cancellation alike.
    /// </summary>
    private async Task FinishReportAsync()
    {
        if (!closed)
            ModeBadge.Text = "RESULTS";
        await CaptureReportImageAsync(
            false,
            "App display after observation ended. See outcome and scan completeness; an image alone does not prove success.");
        UpdateReport(true);
        await PersistReportAsync();
    }

    /// <summary>
    /// Accepts only an empty id or a 32-digit "N" format GUID; any other id is ignored. An empty id
    /// just brings the window forward. While the monitor runs, a poll starts at once instead of
    /// waiting for the next tick.
    /// </summary>
    internal void RequestScheduledView(string id)
    {
        if (id.Length > 0 && !Guid.TryParseExact(id, "N", out _))
            return;
        if (id.Length > 0)
        {
            requestedScheduleId = id;
            if (!busy)
            {
                ModeBadge.Text = "CONNECTING";
                StatusText.Text = "Opening scheduled maintenance progress…";
            }
        }
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Show();
        Activate();
        if (id.Length > 0 && scheduleTimer.IsEnabled)
            ScheduleTick(null, EventArgs.Empty);
    }

    /// <summary>
    /// Starts the 1-second poll of scheduled runs and polls once immediately; once the window has
    /// closed, it does nothing.
    /// </summary>
    internal void StartScheduleMonitor()
    {
        if (closed)
            return;
        scheduleTimer.Tick += ScheduleTick;
        scheduleTimer.Start();
        ScheduleTick(null, EventArgs.Empty);
    }

    /// <summary>
    /// async void adapter for the timer; PollScheduleAsync catches its own exceptions.
    /// </summary>
    private async void ScheduleTick(object? sender, EventArgs e) =>
        await PollScheduleAsync();

    /// <summary>
    /// Reads all live state files off the UI thread, then attaches to or follows one run. Once
    /// attached, only the same Id is followed. Otherwise the order of preference is the requested
    /// Id, a fresh running task on the selected drive, any fresh running task, and, on the first
    /// read only, the newest unseen finished run on the selected drive, then anywhere. The read
    /// delegate replaces the file reader when supplied.
    /// </summary>
    internal async Task PollScheduleAsync(Func<ScheduleLiveState[]>? read = null)
    {
        var drive = (DrivePicker.SelectedItem as ComboBoxItem)?.Tag as string;
        var attachedId = scheduledState?.Id;
        if (schedulePolling || closed || (busy && scheduledState is null))
            return;
        schedulePolling = true;
        try
        {
            var live = await Task.Run(read ?? ReadScheduleStates);
            // Checked again after the await, because a local operation may have started in the
            // meantime.
            if (closed || (busy && scheduledState is null))
                return;
            var state = attachedId is null
                ? live.FirstOrDefault(entry => entry.Id == requestedScheduleId &&
                    (entry.Completed || entry.Fresh)) ??
                  live.FirstOrDefault(entry => entry.Drive == drive && !entry.Completed && entry.Fresh) ??
                  live.FirstOrDefault(entry => !entry.Completed && entry.Fresh) ??
                  (scheduleHistoryRead ? null :
                   live.Where(entry => entry.Drive == drive && entry.Completed &&
                       !displayedScheduleRuns.Contains(entry.RunId)).OrderByDescending(entry => entry.UpdatedAt)
                       .FirstOrDefault() ??
                   live.Where(entry => entry.Completed && !displayedScheduleRuns.Contains(entry.RunId))
                       .OrderByDescending(entry => entry.UpdatedAt).FirstOrDefault())
                : live.FirstOrDefault(entry => entry.Id == attachedId);
            scheduleHistoryRead = true;
            // A stale, unfinished state of the attached run counts as a lost connection; the run
            // stays attached, so a later fresh state reconnects it.
            if (state is { Fresh: true } or { Completed: true })
                ApplyScheduledState(state);
            else if (scheduledState is not null)
                ScheduledConnectionLost();
        }
        catch (Exception ex)
        {
            if (scheduledState is not null && !closed)
            {
                ScheduledConnectionLost();
                StatusText.Text += " " + ex.Message;
            }
        }
        finally
        {
            schedulePolling = false;
        }
    }

    /// <summary>
    /// Collects at most 128 files named like "&lt;id&gt;.json.live.json". The part before the first
    /// dot must parse as an "N" GUID, or the file is skipped; so is any file ScheduleLive.Read does
    /// not return a state for.
    /// </summary>
    private static ScheduleLiveState[] ReadScheduleStates()
    {
        var states = new List<ScheduleLiveState>();
        if (Directory.Exists(ScheduleStore.SettingsDirectory))
        {
            foreach (var file in Directory.EnumerateFiles(ScheduleStore.SettingsDirectory,
                         "*.json.live.json").Take(128))
            {
                var id = Path.GetFileName(file).Split('.')[0];
                if (!Guid.TryParseExact(id, "N", out _))
                    continue;
                if (ScheduleLive.Read(id) is { } state)
                    states.Add(state);
            }
        }
        return states.ToArray();
    }

    /// <summary>
    /// Mirrors one scheduled-run state into the window. A new RunId resets the view: the run's
    /// drive is selected (and added to the picker if absent), the previous report, rows, map and
    /// versions are cleared, and the window goes busy. Snapshot and move data are replayed through
    /// ShowReply only when their version changed, so repeated polls of the same state do not flash
    /// the map again.
    /// </summary>
    internal void ApplyScheduledState(ScheduleLiveState state)
    {
        var runChanged = scheduledState?.RunId != state.RunId;
        if (runChanged)
        {
            var existingItem = DrivePicker.Items.Cast<ComboBoxItem>()
                .FirstOrDefault(item => (string?)item.Tag == state.Drive);
            if (existingItem is null)
            {
                existingItem = new ComboBoxItem
                {
                    Content = state.Drive + " · scheduled drive", Tag = state.Drive
                };
                DrivePicker.Items.Add(existingItem);
            }
            DrivePicker.SelectedItem = existingItem;
            currentReport = null;
            performance = null;
            lastEngineReport = null;
            engineRows.Clear();
            MapView.Snapshot = null;
            EmptyText.Visibility = Visibility.Visible;
            scheduledSnapshotVersion = -1;
            scheduledMoveVersion = -1;
            scheduledPhase = "";
            reportAvailable = false;
            busy = true;
            maintenanceInProgress = false;
            WatchBox.IsChecked = false;
            SetBusy(true);
        }
        scheduledState = state;
        engineActive = !state.Completed;
        // Only these two phase names count as active optimization; all other phases leave move and
        // packing data unshown.
        optimizationActive = state.Phase is "Defragmenting" or "Optimizing SSD";
        verifying = state.Phase == "Verifying";
        if (scheduledPhase != state.Phase)
        {
            scheduledPhase = state.Phase;
            // When verification begins, the packing view is swapped back for the allocation
            // tables, once per phase change.
            if (verifying)
            {
                packingAvailable = false;
                PackingView.Visibility = Visibility.Collapsed;
                AllocationTables.Visibility = Visibility.Visible;
            }
        }
        if (state.Snapshot is not null && scheduledSnapshotVersion != state.SnapshotVersion)
        {
            // During optimization the snapshot is replayed as "engine-map", so ShowReply keeps the
            // status line and the allocation tables; other phases use "snapshot". The tables
            // receive the snapshot directly only for the first snapshot of a new run.
            ShowReply(new WorkerReply(optimizationActive ? "engine-map" : "snapshot", "", null,
                state.Snapshot));
            if (runChanged)
                UpdateAllocationTables(state.Snapshot);
            scheduledSnapshotVersion = state.SnapshotVersion;
        }
        if (state.Move is not null && scheduledMoveVersion != state.MoveVersion &&
            optimizationActive)
        {
            ShowReply(new WorkerReply("move", "", Move: state.Move));
            scheduledMoveVersion = state.MoveVersion;
        }
        if (state.Performance is not null)
        {
            performance = state.Performance;
            RefreshPerformanceWindow();
        }
        if (state.Packing is not null && optimizationActive)
            ShowReply(new WorkerReply("packing", "", Packing: state.Packing));
        if (state.Engine is not null)
        {
            lastEngineReport = state.Engine;
            RefreshPerformanceWindow();
        }
        // The buttons follow the task's own flags but stay disabled while a control command is
        // still being sent.
        pauseRequested = state.PauseRequested;
        PauseButton.Content = pauseRequested ? "Resume" : "Pause";
        PauseButton.IsEnabled = state.CanPause && !scheduledControlPending;
        StopButton.IsEnabled = !state.Completed && !state.Stopping && !scheduledControlPending;
        StopButton.Content = state.Stopping ? "Stopping…" : "Stop";
        ModeBadge.Text = state.Completed ? "FINISHED" :
            state.Stopping ? "STOPPING" :
            state.Paused ? "PAUSED" : state.Phase.ToUpperInvariant();
        StatusText.Text = "Scheduled task · " +
            (state.Stopping && !state.Completed
                ? "Stop requested. Waiting for the current operation to finish…" : state.Message) +
            (state.Completed ? "" : " You can close this window; the task will continue.");
        ExitButton.IsEnabled = true;
        // Only a bare file name ending in .zip, with no directory part, is accepted, and it is
        // resolved inside the run's report directory.
        if (state.ReportName.Length > 0 && Path.GetFileName(state.ReportName) == state.ReportName &&
            state.ReportName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            scheduledReportSource = Path.Combine(
                ScheduleRunner.ReportDirectory(state.Id), state.ReportName);
            SaveReportButton.IsEnabled = true;
            SaveReportButton.ToolTip =
                "Save the scheduled task's report, including its before/after map images when available.";
        }
        // On completion the final engine result is replayed, a final-outcome row is added, the run
        // is recorded in displayedScheduleRuns and detached, and the window returns to idle with
        // the report panel available.
        if (state.Completed)
        {
            if (state.Engine is not null)
                ShowReply(new WorkerReply("engine-result", "", null, null, null, state.Engine));
            engineRows.Add(new ReportRow("Scheduled task", "Final outcome", state.Message));
            EngineHeading.Text = "Scheduled maintenance & verification";
            EngineState.Text = state.Message;
            reportAvailable = true;
            busy = engineActive = optimizationActive = verifying = false;
            displayedScheduleRuns.Add(state.RunId);
            requestedScheduleId = "";
            scheduledState = null;
            SetBusy(false);
            ModeBadge.Text = "FINISHED";
            StatusText.Text = "Scheduled task · " + state.Message;
        }
    }

    /// <summary>
    /// Keeps the run attached but disables its controls; the next fresh state re-enables them
    /// through ApplyScheduledState.
    /// </summary>
    private void ScheduledConnectionLost()
    {
        PauseButton.IsEnabled = StopButton.IsEnabled = false;
        ModeBadge.Text = "DISCONNECTED";
        StatusText.Text =
            "Scheduled task updates are unavailable. Its completion is unknown. Waiting to reconnect; you can close this window.";
    }

    /// <summary>
    /// Sends a control byte to the attached run: PauseClicked uses 1 to pause and 2 to resume, and
    /// CancelClicked uses 3 to stop. The buttons stay disabled while sending, and the next applied
    /// state decides whether they come back. Without an attached run this throws IOException, which
    /// the callers turn into status text.
    /// </summary>
    private async Task SendScheduledControlAsync(byte command)
    {
        var current = scheduledState;
        scheduledControlPending = true;
        PauseButton.IsEnabled = StopButton.IsEnabled = false;
        try
        {
            if (current is null)
                throw new IOException("No scheduled task is connected.");
            await ScheduleLive.SendAsync(current, command);
        }
        finally
        {
            scheduledControlPending = false;
        }
    }

    /// <summary>
    /// Copies the scheduled ZIP to a path the user chooses, on a worker thread, overwriting any
    /// existing file. The source path is captured before the modal dialog opens, so the copy uses
    /// the path the dialog was offered for.
    /// </summary>
    private async Task SaveScheduledReportAsync()
    {
        var dialog = new SaveFileDialog
        {
            Title = "Save scheduled task report",
            Filter = "Report ZIP (*.zip)|*.zip",
            DefaultExt = ".zip",
            AddExtension = true,
            FileName = Path.GetFileName(scheduledReportSource) ?? "scheduled-report.zip"
        };
        var source = scheduledReportSource;
        if (source is not null && dialog.ShowDialog(this) == true)
            await Task.Run(() => File.Copy(source, dialog.FileName, true));
    }

    private void SsdLayoutChanged(object? sender, RoutedEventArgs e)
    {
        try
        {
            UpdateSsdPresentation();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not change the map view: " + ex.Message;
        }
    }

    /// <summary>
    /// Switches texts, legend and columns between HDD and SSD wording. With an SSD and the layout
    /// box checked, the map shows fragmentation-style colors; the plain SSD view shows used space
    /// only and hides the fragmentation legend, the scan tables and Fragmented files. The HDD
    /// swatch colors equal the XAML defaults #3DD6BC and #FF7F8D, so they are restored after an SSD
    /// view.
    /// </summary>
    private void UpdateSsdPresentation()
    {
        var isSsd = selectedMedia?.Kind == MediaKind.Ssd;
        var usageLayout = isSsd && SsdLayoutBox.IsChecked == true;
        MapView.ShowSsdFileLayout = usageLayout;
        SsdLayoutBox.Visibility = isSsd ? Visibility.Visible : Visibility.Collapsed;
        SsdExplanation.Visibility = isSsd ? Visibility.Visible : Visibility.Collapsed;
        SsdExplanation.Text = usageLayout
            ? "Blue: file data stored together. Purple: file data stored in separate pieces. " +
              "This alone does not mean your SSD is slow or needs repair."
            : "Blue shows used space. The remaining space is available for files. " +
              "Gaps are normal; SSD optimization does not tidy this map.";
        MapHeading.Text = isSsd ? (usageLayout ? "SSD file layout" : "SSD space usage") : "Drive map";
        SingleLegendText.Text = isSsd ? (usageLayout ? "Stored together" : "Used space") : "Contiguous";
        MultipleLegendText.Text = isSsd ? "Stored in pieces" : "Fragmented";
        UnknownLegendText.Text = isSsd ? "File details not read" : "Unidentified";
        UnknownLegend.Visibility = isSsd && !usageLayout ? Visibility.Collapsed : Visibility.Visible;
        SingleLegendSwatch.Background = isSsd ? DiskMapView.SsdUsed :
            new SolidColorBrush(Color.FromRgb(61, 214, 188));
        MultipleLegendSwatch.Background = isSsd ? DiskMapView.SsdMultiple :
            new SolidColorBrush(Color.FromRgb(255, 127, 141));
        MultipleLegend.Visibility = isSsd && !usageLayout ? Visibility.Collapsed : Visibility.Visible;
        SelectedLegend.Visibility = isSsd && MapView.Snapshot?.File is not null ?
            Visibility.Visible : Visibility.Collapsed;
        ChangeLegendText.Text = isSsd ? "Allocation changed · 0.5s flash" : "Move / change · 0.5s flash";
        ChangeLegend.Visibility = isSsd ? Visibility.Collapsed : Visibility.Visible;
        MoveLegendText.Visibility = isSsd ? Visibility.Collapsed : Visibility.Visible;
        FragmentedButton.Content = isSsd ? "Files stored in pieces…" : "Fragmented files…";
        FragmentedButton.Visibility = isSsd && !usageLayout ? Visibility.Collapsed : Visibility.Visible;
        AnalyzeButton.ToolTip = isSsd
            ? "Read file locations for the optional detailed map. This is not required before SSD optimization."
            : "Color the map using actual file extents.";
        EmptyText.Text = isSsd
            ? "See how your SSD’s space is used.\n\nChoose Analyze drive to update the map and read file details."
            : "Your drive, brought into view.\n\nAnalyze your drive to see its file layout.";
        ScanStats.Visibility = isSsd && !usageLayout ? Visibility.Collapsed : Visibility.Visible;
        DiagnosticStats.Visibility = isSsd && !usageLayout ? Visibility.Collapsed : Visibility.Visible;
        // Column indexes follow MapStats in the XAML: 1 USED, 2 FREE, 3 ALLOCATION RUNS, 4 MAP
        // CAPTURED; reordering those columns means changing these indexes.
        MapStats.Columns[3].Visibility = isSsd ? Visibility.Collapsed : Visibility.Visible;
        MapStats.Columns[1].Header = isSsd ? "SPACE USED" : "USED";
        MapStats.Columns[2].Header = isSsd ? "SPACE AVAILABLE" : "FREE";
        MapStats.Columns[4].Header = isSsd ? "LAST CHECKED" : "MAP CAPTURED";
        // Only the SSD heading and note are set here; the HDD texts come from DriveChanged and
        // ShowReply.
        if (isSsd)
        {
            AllocationHeading.Text = "Drive space";
            MapNote.Text = "Available space can be used for new files wherever it appears on this map. Technical details includes the full scan measurements.";
        }
        UpdateSsdResult();
    }

    /// <summary>
    /// For an SSD retrim result, the grid shows four fixed explanation rows instead of the raw
    /// engine rows, which stay reachable through Task details. trimResult counts as success only
    /// with exit code 0 and neither a stop request nor the stopped-waiting flag; a null report
    /// counts as unconfirmed.
    /// </summary>
    private void UpdateSsdResult()
    {
        var isSsd = selectedMedia?.Kind == MediaKind.Ssd;
        var trimResult = lastEngineReport is { ExitCode: 0, StopRequested: false, StoppedWaiting: false };
        EngineDetailsButton.Visibility = isSsd ? Visibility.Visible : Visibility.Collapsed;
        EngineDetailsButton.IsEnabled = engineRows.Count > 0;
        EngineFootnote.Text = isSsd
            ? "Task status only. SSD health and speed are not tested."
            : "Reported measurements · no estimated progress";
        EngineGrid.Columns[0].Header = isSsd ? "ABOUT THIS RESULT" : "MEASUREMENT";
        EngineGrid.Columns[1].Header = isSsd ? "WHAT IT MEANS" : "VALUE / MESSAGE";
        // SSD rows give the explanation column more width than the label column, the reverse of
        // the HDD measurement layout.
        EngineGrid.Columns[0].Width = new(isSsd ? 0.8 : 1.1, DataGridLengthUnitType.Star);
        EngineGrid.Columns[1].Width = new(isSsd ? 1.5 : 1.0, DataGridLengthUnitType.Star);
        if (isSsd && lastEngineReport?.Operation == "retrim")
        {
            EngineGrid.ItemsSource = new[]
            {
                new ReportRow("SSD", "What happened", trimResult
                    ? "Reported unused space to your SSD so it can prepare that space for reuse."
                    : "Optimization was not confirmed complete."),
                new ReportRow("SSD", "Your files", "This task does not delete or rearrange your files, or add free space."),
                new ReportRow("SSD", "The map", "SSD optimization works with unused space. It does not pack files together."),
                new ReportRow("SSD", "What to do next", trimResult
                    ? "Nothing else is needed for this task. You can close the app."
                    : "Open Task details to review what happened before trying again.")
            };
        }
        else
            EngineGrid.ItemsSource = engineRows;
        RefreshPerformanceWindow();
    }

    /// <summary>
    /// Acts only while the performance window is open: SSDs get the engine report and whether
    /// optimization is running, and other drives get the last performance snapshot.
    /// </summary>
    private void RefreshPerformanceWindow()
    {
        var selectedDrive = (DrivePicker.SelectedItem as ComboBoxItem)?.Tag as string ?? "—";
        if (performanceWindow is null)
            return;
        if (selectedMedia?.Kind == MediaKind.Ssd)
            performanceWindow.UpdateSsd(lastEngineReport, optimizationActive, selectedDrive);
        else
            performanceWindow.Update(performance);
    }

    /// <summary>
    /// Keeps a single performance window; its Closed handler clears the field, so the next click
    /// creates a new one.
    /// </summary>
    private void PerformanceClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            if (performanceWindow is null)
            {
                performanceWindow = new PerformanceWindow { Owner = this };
                performanceWindow.Closed += (_, _) => performanceWindow = null;
                RefreshPerformanceWindow();
                performanceWindow.Show();
            }
            else
            {
                RefreshPerformanceWindow();
                performanceWindow.Activate();
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not open performance measurements: " + ex.Message;
        }
    }

    /// <summary>
    /// Opens the schedule editor for the selected drive, loading stored settings under the default
    /// settings' Id when they exist; the drive field always follows the current selection. Nothing
    /// opens while busy.
    /// </summary>
    private void ScheduleClicked(object sender, RoutedEventArgs e)
    {
        var drive = (DrivePicker.SelectedItem as ComboBoxItem)?.Tag as string;
        try
        {
            if (!busy && drive is not null)
            {
                var defaults = ScheduleSettings.CreateDefault(drive,
                    OptimizationPlanner.VolumeName(drive));
                defaults = ScheduleStore.Read(defaults.Id) ?? defaults;
                new ScheduleWindow(defaults with { Drive = drive }, false) { Owner = this }
                    .ShowDialog();
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not open the schedule: " + ex.Message;
        }
    }

    private void EngineDetailsClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            new DetailsWindow("SSD task details", engineRows.ToArray(), false)
            {
                Owner = this,
                Note =
                {
                    Text = "Detailed task output. TRIM tells the SSD which space is no longer in use. " +
                           "It does not rearrange files."
                }
            }.ShowDialog();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not show task details: " + ex.Message;
        }
    }

    /// <summary>
    /// Shows the keep-open notice once per maintenance run, and only while maintenance runs on a
    /// loaded, open window. If the notice cannot open, the warning moves into the Exit tooltip
    /// instead.
    /// </summary>
    private void ShowActivityNotice()
    {
        try
        {
            if (!maintenanceInProgress || !IsLoaded || closed || activityNotice is not null)
                return;
            activityNotice = new ActivityNotice { Owner = this };
            activityNotice.Show();
        }
        catch (Exception ex)
        {
            activityNotice = null;
            ExitButton.ToolTip = "Please keep the app open until work finishes. Notice could not open: " +
                                 ex.Message;
        }
    }

    /// <summary>
    /// The field is cleared before Complete, so a nested call cannot complete the same notice
    /// twice.
    /// </summary>
    private void FinishActivityNotice()
    {
        var notice = activityNotice;
        activityNotice = null;
        notice?.Complete();
    }

    private void ExitClicked(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Builds a fresh menu on every click, so the check mark follows the current theme.
    /// </summary>
    private void ThemeClicked(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu
        {
            PlacementTarget = ThemeButton,
            Placement = PlacementMode.Bottom,
            Style = (Style)FindResource("ThemeMenu")
        };
        foreach (var theme in Enum.GetValues<AppTheme>())
        {
            var item = new MenuItem
            {
                Header = ThemeManager.Name(theme),
                Tag = theme,
                IsCheckable = true,
                IsChecked = theme == ThemeManager.Current,
                Style = (Style)FindResource("ThemeMenuItem")
            };
            item.Click += SelectTheme;
            menu.Items.Add(item);
        }
        ThemeButton.ContextMenu = menu;
        menu.IsOpen = true;
    }

    /// <summary>
    /// The button caption and map redraw run even when saving the preference failed, because the
    /// theme has already changed by then.
    /// </summary>
    private void SelectTheme(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is MenuItem { Tag: AppTheme theme })
                ThemeManager.Apply(theme, true);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Theme changed, but the preference could not be saved: " + ex.Message;
        }
        ThemeButton.Content = ThemeManager.DisplayName;
        MapView.InvalidateVisual();
        MoveDetail.RefreshTheme();
    }

    /// <summary>
    /// Only viewport size changes are passed to the map; plain scrolling leaves its layout width
    /// alone.
    /// </summary>
    private void MapScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (MapView is not null && MapScroll.ViewportWidth > 0 && MapScroll.ViewportHeight > 0 &&
            (e.ViewportWidthChange != 0 || e.ViewportHeightChange != 0))
            MapView.SetViewportWidth(MapScroll.ViewportWidth);
    }

    /// <summary>
    /// Clears the file selection and earlier rows, then runs a whole-drive, read-only analysis that
    /// records a report.
    /// </summary>
    private async void AnalyzeClicked(object sender, RoutedEventArgs e)
    {
        selectedFile = "";
        WatchBox.IsChecked = false;
        reportAvailable = false;
        engineRows.Clear();
        await ReadAsync(true, true);
    }

    private void MediaDetailsClicked(object sender, RoutedEventArgs e)
    {
        var media = selectedMedia;
        try
        {
            if (media is not null)
                new DetailsWindow("Drive identification", DetailsWindow.MediaRows(media), false) { Owner = this }
                    .ShowDialog();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not show drive details: " + ex.Message;
        }
    }

    /// <summary>
    /// Runs the full maintenance flow. "prepare-optimize" delivers a plan and a baseline snapshot
    /// through ShowReply, and MaintenancePolicy chooses between retrim and defragmentation or
    /// rejects the drive. The before image and the report are saved, then "optimize" runs with the
    /// plan's token. Afterwards, HDD runs are verified by a fresh analysis, while SSD runs only
    /// refresh the space map. The finally block always finishes the report and returns the window
    /// to idle.
    /// </summary>
    private async void OptimizeClicked(object sender, RoutedEventArgs e)
    {
        var drive = (DrivePicker.SelectedItem as ComboBoxItem)?.Tag as string;
        var refreshIssue = "";
        if (busy || drive is null)
            return;
        busy = true;
        maintenanceInProgress = true;
        WatchBox.IsChecked = false;
        SetBusy(true);
        preparedPlan = null;
        planningBaseline = null;
        lastEngineReport = null;
        stopRequested = false;
        pauseRequested = false;
        engineRows.Clear();
        try
        {
            ModeBadge.Text = "CHECKING";
            StatusText.Text = "Checking drive type before maintenance…";
            ShowActivityNotice();
            await BeginReportAsync("Drive maintenance", drive, true);
            // ShowReply sets preparedPlan and planningBaseline from the plan reply while this
            // request streams.
            await connection.ExecuteAsync(new WorkerRequest("prepare-optimize", drive, "", "", ""), ShowReply);
            // The baseline delivered with the plan is kept here for verification.
            var before = planningBaseline;
            // A missing plan, or a stop during preparation, skips maintenance and goes straight to
            // the finally block.
            if (preparedPlan is not null && !closed && !stopRequested)
            {
                var retrim = MaintenancePolicy.For(preparedPlan.Media) == MaintenanceKind.Retrim;
                if (MaintenancePolicy.For(preparedPlan.Media) == MaintenanceKind.Unavailable)
                    throw new InvalidOperationException(MaintenancePolicy.UnavailableReason(preparedPlan.Media));
                // Defragmentation needs a complete, uncancelled analysis as its baseline; retrim
                // needs none.
                if (!retrim && before?.Analysis is not { Complete: true, Cancelled: false })
                    throw new InvalidOperationException(
                        "The completed planning baseline was not received. Analyze again before starting.");
                // The plan is confirmed before anything is captured or requested; Cancel ends here
                // with nothing changed.
                if (new DetailsWindow(retrim ? "Optimize SSD" : "Defragment HDD", DetailsWindow.PlanRows(preparedPlan), true)
                    { Owner = this }.ShowDialog() != true)
                    throw new OperationCanceledException("Maintenance was not started. Nothing was changed.");
                StatusText.Text = retrim
                    ? "Drive space checked. Ready to optimize your SSD."
                    : "Analysis ready. Starting layout captured before defragmentation.";
                ModeBadge.Text = "BEFORE";
                await CaptureReportImageAsync(true, retrim
                    ? "Fresh allocation map before SSD retrim (no file movement)."
                    : "Most recent completed file analysis, captured before HDD movement. Sample timestamps show when the layout was observed.");
                UpdateReport(false);
                await PersistReportAsync();
                // A stop pressed while the before image was being taken cancels here, before any
                // change is requested.
                if (stopRequested || closed)
                    throw new OperationCanceledException("Stopped before maintenance started.");
                engineActive = true;
                optimizationActive = true;
                performance = null;
                RefreshPerformanceWindow();
                reportAvailable = true;
                EngineHeading.Text = retrim ? "SSD optimization" : "Defragmentation";
                ModeBadge.Text = retrim ? "OPTIMIZING SSD" : "DEFRAGMENTING";
                StatusText.Text = retrim
                    ? "Optimizing your SSD’s unused space. Your files stay in place."
                    : "Defragmenting the selected HDD…";
                StopButton.IsEnabled = true;
                // Pause is offered only for defragmentation.
                PauseButton.IsEnabled = !retrim;
                await connection.ExecuteAsync(new WorkerRequest("optimize", drive, "", preparedPlan.Token, ""), ShowReply);
                PauseButton.IsEnabled = false;
                // Verification runs only if the engine produced a final report; stopRequested is
                // reset so an earlier stop does not carry into the verification scan.
                if (!retrim && lastEngineReport is not null && !closed)
                {
                    stopRequested = false;
                    await VerifyOptimizationAsync(drive, preparedPlan.VolumeName, before);
                }
                else if (retrim && lastEngineReport is not null && !closed)
                {
                    optimizationActive = false;
                    engineActive = false;
                    stopRequested = false;
                    // The map refresh after retrim is a read that Stop may cancel; its error or
                    // cancel message is kept for the status line.
                    StopButton.IsEnabled = true;
                    ModeBadge.Text = "REFRESHING";
                    await connection.ExecuteAsync(new WorkerRequest("read", drive, "", "", preparedPlan.VolumeName), reply =>
                    {
                        ShowReply(reply);
                        if (reply.Kind is "error" or "cancelled")
                            refreshIssue = reply.Message;
                    });
                    StatusText.Text = EngineState.Text + (refreshIssue.Length > 0
                        ? " Map refresh did not finish: " + refreshIssue
                        : " Your drive-space map is up to date.");
                }
            }
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // Native error 1223 is treated as a declined approval prompt.
            StatusText.Text = "Administrator approval was declined. No operation was started.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Operation interrupted: " + ex.Message;
            // If the exception arrived during optimization, the status says completion is unknown.
            if (optimizationActive)
                StatusText.Text += " Completion could not be confirmed; the helper will request a stop.";
            EngineState.Text = StatusText.Text;
        }
        finally
        {
            // The report is finished before maintenanceInProgress is cleared, so the after image
            // is taken while Exit is still disabled and the final status is still shown.
            await FinishReportAsync();
            maintenanceInProgress = false;
            FinishActivityNotice();
            busy = false;
            engineActive = false;
            optimizationActive = false;
            verifying = false;
            preparedPlan = null;
            if (!closed)
            {
                SetBusy(false);
                ModeBadge.Text = "READY";
                if (engineRows.Count > 0)
                    EngineGrid.ScrollIntoView(engineRows[0]);
            }
        }
    }

    /// <summary>
    /// Flips the pause flag and caption before the request is sent; a scheduled run receives
    /// control byte 1 or 2, and a local run a PauseAsync call.
    /// </summary>
    private async void PauseClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            pauseRequested = !pauseRequested;
            PauseButton.Content = pauseRequested ? "Resume" : "Pause";
            StatusText.Text = pauseRequested ? "Pause requested. Finishing the current move…" : "Resuming…";
            if (scheduledState is not null)
                await SendScheduledControlAsync(pauseRequested ? (byte)1 : (byte)2);
            else
                await connection.PauseAsync(pauseRequested);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not change pause state: " + ex.Message;
        }
    }

    /// <summary>
    /// Reads only the chosen file's allocation instead of analyzing the whole drive, and records a
    /// report for it; the dialog starts at the selected drive's root.
    /// </summary>
    private async void FileClicked(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose a local file on the selected drive",
            CheckFileExists = true
        };
        var drive = (DrivePicker.SelectedItem as ComboBoxItem)?.Tag as string;
        if (drive is null)
            return;
        dialog.InitialDirectory = drive;
        if (dialog.ShowDialog(this) == true)
        {
            selectedFile = dialog.FileName;
            await ReadAsync(false, true);
        }
    }

    /// <summary>
    /// Picks the stop target in this order: the attached scheduled run, then the drive-type probe,
    /// then the worker connection. The wording depends on the current phase flags. If the request
    /// fails, Stop is enabled again while still busy.
    /// </summary>
    private async void CancelClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            StopButton.IsEnabled = false;
            stopRequested = true;
            PauseButton.IsEnabled = false;
            StopButton.Content = "Stopping…";
            WatchBox.IsChecked = false;
            StatusText.Text = optimizationActive
                ? "Stop requested. Waiting for the operation to stop; cancellation is not yet confirmed."
                : verifying
                    ? "Stopping verification. Optimization has already finished; partial scan results will be retained."
                    : engineActive
                        ? "Stopping report collection. Read-only analysis may finish in the background."
                        : "Cancellation requested; waiting for the current read to finish.";
            if (scheduledState is not null)
                await SendScheduledControlAsync(3);
            else if (discoveryCancellation is not null)
                discoveryCancellation.Cancel();
            else
                await connection.CancelAsync();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not request cancellation: " + ex.Message;
            StopButton.Content = "Stop";
            StopButton.IsEnabled = busy && !closed;
        }
    }

    /// <summary>
    /// Every 10 seconds the report is checkpointed, which only happens while busy; when idle, with
    /// Update map checked and a map present, the drive is re-read without starting a new report.
    /// </summary>
    private async void RefreshTick(object? sender, EventArgs e)
    {
        await CheckpointReportAsync();
        if (!busy && !closed && WatchBox.IsChecked == true && MapView.Snapshot is not null)
            await ReadAsync(false, false);
    }

    /// <summary>
    /// Resets every per-drive view when the selection changes (map, tables, packing view, engine
    /// rows, performance and report panel), then shows the cached media of the new drive. The
    /// MapView check skips the handler if it fires before the named map control exists.
    /// </summary>
    private void DriveChanged(object sender, SelectionChangedEventArgs e)
    {
        if (MapView is null)
            return;
        packingAvailable = false;
        PackingView.Visibility = Visibility.Collapsed;
        AllocationHeading.Text = "Allocation details";
        AllocationTables.Visibility = Visibility.Visible;
        UpdateDetailsLayout();
        selectedFile = "";
        SsdLayoutBox.IsChecked = false;
        MapView.Snapshot = null;
        MapScroll.ScrollToHome();
        MapView.InvalidateVisual();
        EmptyText.Visibility = Visibility.Visible;
        UpdateAllocationTables(null);
        FragmentedButton.IsEnabled = false;
        engineRows.Clear();
        lastEngineReport = null;
        performance = null;
        reportAvailable = false;
        EnginePanel.Visibility = Visibility.Collapsed;
        ReportColumn.Width = new GridLength(0);
        ShowSelectedDriveMedia();
    }

    /// <summary>
    /// Stores the media as selectedMedia, caches it for the selected drive and relabels that item.
    /// MaintenancePolicy decides the button caption and whether Optimize is enabled, while Schedule
    /// needs a plain HDD or SSD. A null media clears selectedMedia but leaves the cache untouched.
    /// The HDD/SSD presentation is refreshed at the end.
    /// </summary>
    private void UpdateMaintenanceButton(VolumeMediaInfo? media)
    {
        var kind = MaintenancePolicy.For(media);
        var item = DrivePicker.SelectedItem as ComboBoxItem;
        selectedMedia = media;
        if (media is not null && item?.Tag is string drive)
        {
            driveMedia[drive] = media;
            item.Content = item.Content?.ToString()?.Split(" · ")[0] + " · " + DriveTypeName(media);
        }
        OptimizeButton.Content = kind == MaintenanceKind.Defragment
            ? "Defragment"
            : media?.Kind == MediaKind.Ssd
                ? "Optimize SSD"
                : media is null ? "Identify drive" : "Unavailable";
        OptimizeButton.IsEnabled = !busy && kind != MaintenanceKind.Unavailable;
        ScheduleButton.IsEnabled = !busy && media?.Kind is MediaKind.Hdd or MediaKind.Ssd;
        OptimizeButton.ToolTip = kind switch
        {
            MaintenanceKind.Retrim =>
                "Tell the SSD which space is no longer used, so it can prepare it for reuse (TRIM).",
            MaintenanceKind.Defragment =>
                "Analyze and defragment this HDD; consolidate eligible file data.",
            _ when media is not null => MaintenancePolicy.UnavailableReason(media),
            _ => "Identify the drive, then defragment an HDD or retrim a supported SSD."
        };
        UpdateSsdPresentation();
    }

    /// <summary>
    /// Runs a read-only scan of the selected drive, or of selectedFile. analyzeWholeDrive asks the
    /// worker for a full analysis; the watch timer passes captureReport false, so periodic
    /// refreshes create no reports. Replies stream into ShowReply, and the finally block finishes
    /// any report and restores the idle controls.
    /// </summary>
    private async Task ReadAsync(bool analyzeWholeDrive = false, bool captureReport = true)
    {
        var drive = (DrivePicker.SelectedItem as ComboBoxItem)?.Tag as string;
        if (busy || drive is null)
            return;
        busy = true;
        SetBusy(true);
        ModeBadge.Text = analyzeWholeDrive ? "ANALYZING" : "READING";
        StatusText.Text = "Preparing a read-only scan. Administrator approval may be required.";
        if (captureReport)
            await BeginReportAsync(analyzeWholeDrive
                ? "Read-only file analysis"
                : "Read-only allocation / file inspection", drive, false);
        try
        {
            if (!closed)
                await connection.ReadAsync(drive, selectedFile, ShowReply, analyzeWholeDrive);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // Native error 1223 is treated as a declined approval prompt, which also stops
            // watching.
            StatusText.Text = "Administrator approval was declined. No disk scan was started.";
            WatchBox.IsChecked = false;
        }
        catch (Exception ex)
        {
            StatusText.Text = "Read failed: " + ex.Message;
            WatchBox.IsChecked = false;
        }
        finally
        {
            if (captureReport)
                await FinishReportAsync();
            busy = false;
            if (!closed)
            {
                SetBusy(false);
                ModeBadge.Text = "READY";
            }
        }
    }

    /// <summary>
    /// Single sink for worker replies, both from the connection and from replayed scheduled states.
    /// Each optional part of a reply is handled in turn: report, performance, packing, move sample,
    /// pause state, message, plan, streamed row, final engine report, error, snapshot and
    /// verification. The status line at entry is kept, because engine-map snapshots must not
    /// replace it. The SSD result view is refreshed at the end.
    /// </summary>
    private void ShowReply(WorkerReply reply)
    {
        var snapshot = reply.Snapshot;
        var previousStatus = StatusText.Text;
        var engine = reply.Engine;
        if (closed)
            return;
        // While the window is open, the report sees every reply before any UI handling.
        ObserveReport(reply);
        if (reply.Performance is not null)
        {
            performance = reply.Performance;
            RefreshPerformanceWindow();
        }
        if (reply.Packing is not null)
        {
            packingAvailable = true;
            PackingView.Update(reply.Packing);
            PackingView.Visibility = Visibility.Visible;
            AllocationHeading.Text = "Measured packing progress";
            MoveDetail.Visibility = Visibility.Collapsed;
            AllocationTables.Visibility = Visibility.Collapsed;
            UpdateDetailsLayout();
        }
        // Move close-ups appear only when no packing view is active and a map exists to place them
        // on.
        if (!packingAvailable && reply.MoveSample is not null && MapView.Snapshot is not null)
        {
            MoveDetail.ShowSample(reply.MoveSample, MapView.Snapshot);
            MoveDetail.Visibility = Visibility.Visible;
            UpdateDetailsLayout();
            AllocationTables.Visibility = Visibility.Collapsed;
        }
        if (reply.Kind is "paused" or "resumed")
            ModeBadge.Text = reply.Kind == "paused" ? "PAUSED" : "DEFRAGMENTING";
        if (reply.Move is not null)
            MapView.FlashMove(reply.Move);
        if (reply.Message.Length > 0)
            StatusText.Text = reply.Message;
        // Analysis replies relabel the badge only in the preparation part of maintenance, not
        // during movement or verification.
        if (reply.Kind == "analysis" && maintenanceInProgress && !verifying && !optimizationActive)
            ModeBadge.Text = "ANALYZING";
        // The plan's media replaces the drive's cached media, so the button and wording match what
        // preparation measured.
        if (reply.Plan is not null)
        {
            preparedPlan = reply.Plan;
            planningBaseline = reply.Snapshot;
            MediaText.Text = reply.Plan.Media.Summary;
            MediaDetailsButton.IsEnabled = true;
            UpdateMaintenanceButton(reply.Plan.Media);
        }
        if (reply.Row is not null)
        {
            // At 2000 rows the oldest row is dropped before adding, so the list stays at 2000.
            if (engineRows.Count >= 2000)
                engineRows.RemoveAt(0);
            // "Message" rows are relabelled Error for the Windows error section and Status
            // otherwise, and their value becomes the status line.
            engineRows.Add(reply.Row.Measurement == "Message"
                ? reply.Row with { Measurement = reply.Row.Section == "Windows error" ? "Error" : "Status" }
                : reply.Row);
            StatusText.Text = reply.Row.Measurement == "Message"
                ? reply.Row.Value
                : "Receiving analysis and progress measurements.";
            EngineState.Text = "Running • Latest results shown below";
        }
        // The final engine report replaces all streamed rows with its own rows plus run metadata.
        // The summary takes the first that applies: stopped waiting, stop requested, nonzero exit,
        // analysis only, then optimization with or without a "No changes made" outcome row. Retrim
        // uses its own wording.
        if (engine is not null)
        {
            lastEngineReport = engine;
            engineRows.Clear();
            foreach (var row in engine.Rows)
                engineRows.Add(row);
            var succeeded = engine.ExitCode == 0;
            var summary = engine.StoppedWaiting
                ? "Report collection stopped; read-only analysis may continue."
                : engine.StopRequested
                    ? "The operation ended after a stop request. Review its report for the outcome."
                    : !succeeded
                        ? "The operation reported an error. Review the report below."
                        : !engine.Optimization
                            ? "Analysis finished."
                            : engine.Rows.Any(row => row.Measurement == "Run outcome" && row.Value == "No changes made")
                                ? "No changes made. File-layout verification is pending."
                                : "Movement pass ended. File-layout verification is pending.";
            if (engine.Operation == "retrim")
            {
                EngineHeading.Text = "SSD optimization";
                summary = engine.StoppedWaiting
                    ? "Could not confirm whether SSD optimization finished. Open Task details."
                    : engine.StopRequested
                        ? "SSD optimization ended after a stop request. It was not confirmed complete."
                        : succeeded
                            ? "SSD optimization completed."
                            : "SSD optimization did not complete successfully. Open Task details.";
            }
            engineRows.Add(new ReportRow("Run", "Selected drive", engine.Drive));
            engineRows.Add(new ReportRow("Run", "Started", engine.StartedAt.ToString("G")));
            engineRows.Add(new ReportRow("Run", "Finished observing", engine.FinishedAt.ToString("G")));
            // The exit code is shown as eight hex digits, so 5 becomes 0x00000005; a null code
            // reads Unavailable.
            engineRows.Add(new ReportRow("Run", "Exit code",
                engine.ExitCode is { } exitCode ? $"0x{exitCode:X8}" : "Unavailable"));
            if (engine.Operation == "retrim")
                engineRows.Add(new ReportRow("Run", "Observed SSD task time (excludes analysis and map refresh)",
                    PerformanceWindow.SsdDuration(engine)));
            if (engine.OutputTruncated)
                engineRows.Add(new ReportRow("Run", "Display limit",
                    "Some earlier output exceeded the display limit and was omitted."));
            EngineState.Text = summary;
            StatusText.Text = summary;
        }
        // During verification, an error that carries no analysis data becomes the verification
        // failure; while the engine runs, it is also added as a row.
        if (reply.Kind is "error" or "cancelled")
        {
            if (verifying && snapshot?.Analysis is null)
                verificationFailure = reply.Message;
            WatchBox.IsChecked = false;
            if (engineActive)
            {
                EngineState.Text = reply.Message;
                engineRows.Add(new ReportRow("Run", reply.Kind, reply.Message));
            }
        }
        if (snapshot is not null)
        {
            MapView.Snapshot = snapshot;
            // The scale uses the largest cell: 25,600 clusters of 4,096 bytes give "up to 100.0
            // MiB per block".
            MapScale.Text = snapshot.Cells.Length == 0
                ? "Every block tells part of the story."
                : $"Overview · up to {(double)snapshot.Cells.Max(cell => cell.Length) * snapshot.BytesPerCluster / 1048576.0:N1} MiB per block";
            MapView.InvalidateVisual();
            EmptyText.Visibility = Visibility.Collapsed;
            UpdateMaintenanceButton(snapshot.Media);
            MediaText.Text = snapshot.MediaEvidence;
            MediaDetailsButton.IsEnabled = snapshot.Media is not null;
            // engine-map snapshots update the map but not the allocation tables.
            if (reply.Kind != "engine-map")
                UpdateAllocationTables(snapshot);
            var analysis = snapshot.Analysis;
            FragmentedButton.IsEnabled = analysis?.FragmentedFiles is not null && !busy;
            var isSsd = snapshot.Media?.Kind == MediaKind.Ssd;
            MapNote.Text = isSsd
                ? "Available space can be used for new files wherever it appears on this map. Technical details includes the full scan measurements."
                : analysis is not null
                    ? "Colors describe sampled stream layouts. Fragmented files lists the measured fragments; it does not infer why they remain."
                    : "Allocation-only map. Analyze drive to identify contiguous and fragmented streams.";
            // The analysis state decides the status: cancelled, still running with live counts, or
            // finished with SSD or HDD wording.
            if (analysis is not null)
                StatusText.Text = analysis.Cancelled
                    ? "Analysis cancelled. Partial results retained. No optimization was performed."
                    : !analysis.Complete
                        ? $"Analyzing · {analysis.Files:N0} files · {analysis.Streams:N0} streams · {analysis.FragmentedStreams:N0} fragmented"
                        : isSsd
                            ? "File scan finished. Choose Show file details to explore. This scan did not optimize your SSD."
                            : "File enumeration finished. Colors describe sampled stream layouts, not file movability.";
            else
                StatusText.Text = isSsd
                    ? "Drive-space map updated. Blue shows used space; the rest is available."
                    : "Read complete. Changed allocations flash yellow for 0.5 seconds, then retain a yellow outline.";
            if (reply.Kind == "engine-map")
            {
                // Free space at the end is compared with the baseline: 262,144 free clusters of
                // 4,096 bytes read 1.00 GiB, and against a baseline of 131,072 clusters the suffix
                // is (+0.500 GiB); no change prints 0.000 without a sign.
                if (snapshot.FreeTailClusters is { } freeTail &&
                    planningBaseline?.FreeTailClusters is { } baselineTail)
                    MapScale.Text +=
                        $" · sampled free space at end: {freeTail * (double)snapshot.BytesPerCluster / BytesPerGiB:N2} GiB" +
                        $" ({(freeTail - baselineTail) * (double)snapshot.BytesPerCluster / BytesPerGiB:+0.000;-0.000;0.000} GiB)";
                StatusText.Text = previousStatus;
                MapNote.Text = "Colors retain analyzed layouts and update from verified moves. Other files retain their last observation; conflicting cells become unknown. Final analysis checks the whole layout.";
            }
            if (verifying)
            {
                // Only a result or cancelled reply becomes the verified snapshot; progress
                // snapshots only update the text.
                if (reply.Kind is "result" or "cancelled")
                    verifiedSnapshot = snapshot;
                StatusText.Text = analysis is { Complete: true }
                    ? "Verification scan finished."
                    : analysis is null
                        ? "Verifying file layouts…"
                        : $"Verifying · {analysis.Streams:N0} streams examined · {analysis.FragmentedStreams:N0} fragmented";
            }
        }
        UpdateSsdResult();
    }

    /// <summary>
    /// Below a width of 1120 the operation buttons move to a second row that spans all columns; the
    /// layout changes only when the compact state flips.
    /// </summary>
    private void DriveControlsSizeChanged(object sender, SizeChangedEventArgs e)
    {
        var compact = e.NewSize.Width < 1120;
        if (OperationButtons is null || OperationStatus is null || compact == compactControls)
            return;
        compactControls = compact;
        Grid.SetRow(OperationButtons, compact ? 1 : 0);
        Grid.SetColumn(OperationButtons, compact ? 0 : 2);
        Grid.SetColumnSpan(OperationButtons, compact ? 3 : 1);
        Grid.SetColumnSpan(OperationStatus, compact ? 2 : 1);
        OperationButtons.Margin = compact ? new Thickness(0, 4, 0, 0) : new Thickness(0);
    }

    /// <summary>
    /// Reapplies enablement for busy or idle. Starting work clears packingAvailable, and the report
    /// column opens only when idle with reportAvailable set. Exit follows maintenanceInProgress,
    /// not busy. The Optimize state set by UpdateMaintenanceButton is masked further while busy.
    /// Pause always ends up disabled, and callers enable it afterwards when allowed.
    /// </summary>
    private void SetBusy(bool value)
    {
        var showReport = !value && reportAvailable;
        ExitButton.IsEnabled = !maintenanceInProgress;
        if (!maintenanceInProgress)
            FinishActivityNotice();
        if (value)
            packingAvailable = false;
        PackingView.Visibility = packingAvailable ? Visibility.Visible : Visibility.Collapsed;
        AllocationHeading.Text = packingAvailable
            ? "Measured packing progress · last move sample"
            : "Allocation details";
        MoveDetail.Clear();
        MoveDetail.Visibility = Visibility.Collapsed;
        UpdateDetailsLayout();
        AllocationTables.Visibility = packingAvailable ? Visibility.Collapsed : Visibility.Visible;
        EnginePanel.Visibility = showReport ? Visibility.Visible : Visibility.Collapsed;
        ReportColumn.Width = showReport ? new GridLength(2, GridUnitType.Star) : new GridLength(0);
        FileButton.IsEnabled = !value;
        AnalyzeButton.IsEnabled = !value;
        PauseButton.IsEnabled = false;
        PauseButton.Content = "Pause";
        UpdateMaintenanceButton(selectedMedia);
        OptimizeButton.IsEnabled &= !value;
        WatchBox.IsEnabled = !value;
        DrivePicker.IsEnabled = !value;
        StopButton.IsEnabled = value;
        StopButton.Content = "Stop";
        StopButton.ToolTip = "Request a stop and wait for the current operation to finish.";
        FragmentedButton.IsEnabled = !value && MapView.Snapshot?.Analysis?.FragmentedFiles is not null;
    }

    /// <summary>
    /// Clears the move views, switches to verifying and runs a read-only "analyze" of the volume;
    /// ShowReply stores the final snapshot and any failure message. VerificationSummary then
    /// compares the baseline with the verified snapshot, and its rows go to the top of the report
    /// list. verifying is cleared in finally, so later replies are not treated as verification.
    /// </summary>
    private async Task VerifyOptimizationAsync(string drive, string volume, MapSnapshot? before)
    {
        optimizationActive = false;
        engineActive = false;
        MoveDetail.Clear();
        MoveDetail.Visibility = Visibility.Collapsed;
        UpdateDetailsLayout();
        AllocationTables.Visibility = packingAvailable ? Visibility.Collapsed : Visibility.Visible;
        verifying = true;
        verifiedSnapshot = null;
        verificationFailure = "";
        selectedFile = "";
        ModeBadge.Text = "VERIFYING";
        PauseButton.IsEnabled = false;
        EngineHeading.Text = "Defragmentation & verification";
        StatusText.Text = "Defragmentation ended. Verifying file layouts…";
        StopButton.IsEnabled = true;
        StopButton.Content = "Stop";
        StopButton.ToolTip = "Stop the read-only verification scan. Optimization has already finished.";
        try
        {
            await connection.ExecuteAsync(new WorkerRequest("analyze", drive, "", "", volume), ShowReply);
        }
        catch (Exception ex)
        {
            verificationFailure = ex.Message;
        }
        finally
        {
            verifying = false;
        }
        if (closed)
            return;
        var result = VerificationSummary.Build(before, verifiedSnapshot, verificationFailure, lastEngineReport);
        // Reversing before inserting at 0 keeps the order: for rows A, B, C, inserting C, then B,
        // then A at 0 leaves A, B, C at the top.
        foreach (var row in Enumerable.Reverse(result.Rows))
            engineRows.Insert(0, row);
        EngineState.Text = result.Message;
        StatusText.Text = result.Message;
    }

    /// <summary>
    /// Opens only once an analysis has produced a fragmented-file list; the flag passed in switches
    /// the window to SSD wording.
    /// </summary>
    private void FragmentedClicked(object sender, RoutedEventArgs e)
    {
        var analysis = MapView.Snapshot?.Analysis;
        try
        {
            if (analysis?.FragmentedFiles is not null)
                new FragmentedFilesWindow(analysis, selectedMedia?.Kind == MediaKind.Ssd) { Owner = this }
                    .ShowDialog();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not display fragmented files: " + ex.Message;
        }
    }

    /// <summary>
    /// Builds the technical detail rows. Allocated is the sum of the cells' allocated clusters, and
    /// GiB equals clusters times bytes per cluster divided by 2^30. Analysis rows are inserted at
    /// positions 0-2, then the SSD rows at 0-2 push them down to 3-5, so on SSDs the SSD rows come
    /// first.
    /// </summary>
    private static List<ReportRow> BuildMapRows(MapSnapshot snapshot)
    {
        var allocated = snapshot.Cells.Sum(cell => cell.Allocated);
        var analysis = snapshot.Analysis;
        var rows = new List<ReportRow>
        {
            new ReportRow("Allocation map", "Drive", snapshot.Drive),
            new ReportRow("Allocation map", "Sample captured", snapshot.CapturedAt.ToString("G")),
            new ReportRow("Allocation map", "Allocated",
                $"{allocated * (double)snapshot.BytesPerCluster / BytesPerGiB:N2} GiB"),
            new ReportRow("Allocation map", "Logical clusters", snapshot.TotalClusters.ToString("N0")),
            new ReportRow("Allocation map", "Bytes per cluster", snapshot.BytesPerCluster.ToString("N0"))
        };
        if (snapshot.File is not null)
        {
            rows.Add(new ReportRow("Selected file", "Path", snapshot.File.Path));
            rows.Add(new ReportRow("Selected file",
                snapshot.Media?.Kind == MediaKind.Ssd ? "Allocation runs (logical)" : "Physical runs",
                snapshot.File.PhysicalRuns.ToString("N0")));
            rows.Add(new ReportRow("Selected file", "Allocated clusters",
                snapshot.File.AllocatedClusters.ToString("N0")));
        }
        if (snapshot.FreeTailClusters is { } freeTail)
            rows.Add(new ReportRow("Allocation map", "Free space at end",
                $"{freeTail * (double)snapshot.BytesPerCluster / BytesPerGiB:N2} GiB"));
        if (analysis is not null)
        {
            rows.Insert(0, new ReportRow("File extent scan", "State",
                analysis.Cancelled ? "Cancelled; partial results" :
                analysis.Complete ? "Finished; coverage may be incomplete" : "Scanning"));
            // The division is guarded: 750 identified of 1,000 allocated clusters gives 75.0%, and
            // with nothing allocated the row shows 0.0%.
            rows.Insert(1, new ReportRow("File extent scan", "Identified allocation",
                $"{(allocated == 0 ? 0 : 100d * analysis.IdentifiedClusters / allocated):N1}% of sampled allocated clusters"));
            rows.Insert(2, new ReportRow("File extent scan", "Streams / fragmented",
                $"{analysis.Streams:N0} / {analysis.FragmentedStreams:N0}"));
            rows.Add(new ReportRow("File extent scan", "Unique files encountered", analysis.Files.ToString("N0")));
            rows.Add(new ReportRow("File extent scan", "Read / enumeration failures", analysis.Failures.ToString("N0")));
            rows.Add(new ReportRow("File extent scan", "Reparse points skipped", analysis.ReparsePoints.ToString("N0")));
            rows.Add(new ReportRow("File extent scan", "Duplicate identities skipped", analysis.DuplicateLinks.ToString("N0")));
            rows.Add(new ReportRow("File extent scan", "Conflicting clusters", analysis.ConflictClusters.ToString("N0")));
            rows.Add(new ReportRow("File extent scan", "Last path", analysis.CurrentPath));
            foreach (var sample in analysis.ErrorSamples)
                rows.Add(new ReportRow("File extent scan", "Failure example", sample));
        }
        if (snapshot.Media?.Kind == MediaKind.Ssd)
        {
            // Free space is total clusters minus allocated, converted to GiB the same way as used
            // space.
            rows.Insert(0, new ReportRow("SSD", "Used / free space",
                $"{allocated * (double)snapshot.BytesPerCluster / BytesPerGiB:N2} GiB / " +
                $"{(snapshot.TotalClusters - allocated) * (double)snapshot.BytesPerCluster / BytesPerGiB:N2} GiB"));
            rows.Insert(1, new ReportRow("SSD", "Maintenance",
                "Optimize SSD (TRIM) reports unused space; it does not move files."));
            rows.Insert(2, new ReportRow("SSD", "Health / speed", "Not measured by this file-layout scan."));
        }
        return rows;
    }

    /// <summary>
    /// During maintenance, closing is cancelled and the keep-open notice is shown instead.
    /// </summary>
    private void WindowClosing(object? sender, CancelEventArgs e)
    {
        if (maintenanceInProgress)
        {
            e.Cancel = true;
            ShowActivityNotice();
        }
    }

    /// <summary>
    /// closed is set first, so async continuations stop touching controls; then the map window,
    /// probe, notice and timers are shut down and the worker connection is disposed.
    /// </summary>
    private void WindowClosed(object? sender, EventArgs e)
    {
        closed = true;
        mapWindow?.Close();
        discoveryCancellation?.Cancel();
        FinishActivityNotice();
        timer.Stop();
        scheduleTimer.Stop();
        connection.Dispose();
    }
}
