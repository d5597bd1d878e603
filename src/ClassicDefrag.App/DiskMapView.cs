/*
 * Draws a map snapshot's cells as rows of small squares. Each square fills from the bottom in
 * proportion to its clusters: the selected file, fragmented, contiguous and unidentified data (an
 * SSD's plain view shows used space only), with free space left in the background colour. While
 * the map is on screen, a cell flashes for half a second when it is marked changed, when its
 * allocation differs from the previous map of the same drive, or when a reported move touches it,
 * and keeps an outline until another drive's map is shown; a cell marked changed is outlined.
 * Colours come from the theme when one is loaded and fall back to fixed ones, so a scheduled run
 * can render the map with no window.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using ClassicDefrag.Core;

namespace ClassicDefrag.App;

public sealed class DiskMapView : FrameworkElement
{
    private const double Cell = 10, Pitch = 12;
    public static readonly Brush SsdUsed = Frozen("#4C9BF0"), SsdMultiple = Frozen("#A87BEF");
    private static readonly Brush Contiguous = Frozen("#3DD6BC"), Fragmented = Frozen("#FF7F8D"), Free = Frozen("#182A3C"),
        Unknown = Frozen("#425A73"), Selected = Frozen("#52D9C1"), Changed = Frozen("#FFCF68");
    /// <summary>
    /// Cell index and the time its flash ends; every listed cell keeps an outline afterwards.
    /// </summary>
    private readonly Dictionary<int, DateTime> changes = [];
    private readonly DispatcherTimer flashTimer = new() { Interval = TimeSpan.FromSeconds(0.5) };
    private MapSnapshot? snapshot;
    private bool ssdLayout;
    private double viewport = double.NaN;

    public DiskMapView() => flashTimer.Tick += (_, _) => { flashTimer.Stop(); InvalidateVisual(); };

    /// <summary>Whether a snapshot's Changed cells flash and keep an outline.</summary>
    public bool FlashAllocationChanges { get; set; } = true;

    public bool ShowSsdFileLayout { get => ssdLayout; set { ssdLayout = value; InvalidateVisual(); } }

    public MapSnapshot? Snapshot
    {
        get => snapshot;
        set
        {
            var previous = snapshot;
            snapshot = value;
            // A map of the same drive and layout is compared with the one it replaces, so a read
            // shows what changed since the last one; another drive or layout starts afresh.
            var same = previous is not null && value is not null && previous.Drive == value.Drive &&
                previous.Cells.Length == value.Cells.Length;
            if (!same) changes.Clear();
            bool Differs(int index) => same && previous!.Cells[index].Allocated != value!.Cells[index].Allocated;
            int[] changed = value is null || !FlashAllocationChanges ? [] :
                [.. Enumerable.Range(0, value.Cells.Length).Where(index => value.Cells[index].Changed || Differs(index))];
            Flash(changed.Where(index => !changes.ContainsKey(index) || Differs(index)).ToArray());
            Relayout();
            InvalidateVisual();
        }
    }

    /// <summary>Sets Width, and a Height that holds every cell at that width.</summary>
    public void SetViewportWidth(double width)
    {
        viewport = width;
        Relayout();
    }

    public void FlashMove(MoveUpdate move)
    {
        var cells = snapshot?.Cells ?? [];
        Flash(Enumerable.Range(0, cells.Length).Where(index => Overlaps(cells[index], move.Source, move.Clusters) ||
            Overlaps(cells[index], move.Destination, move.Clusters)));
    }

    private static bool Overlaps(MapCell cell, long start, long length) => cell.Start < start + length && start < cell.Start + cell.Length;

    /// <summary>Only a map on screen flashes, so an off-screen capture shows plain cells.</summary>
    private void Flash(IEnumerable<int> cells)
    {
        if (!IsLoaded) return;
        var until = DateTime.UtcNow.AddSeconds(0.5);
        foreach (var cell in cells) changes[cell] = until;
        flashTimer.Stop();
        flashTimer.Start();
        InvalidateVisual();
    }

    private int Columns => Math.Max(1, (int)((viewport - Cell) / Pitch) + 1);

    private void Relayout()
    {
        if (double.IsNaN(viewport)) return;
        var rows = ((snapshot?.Cells.Length ?? 0) + Columns - 1) / Columns;
        Width = viewport;
        Height = rows == 0 ? 0 : (rows - 1) * Pitch + Cell;
    }

    protected override void OnRender(DrawingContext context)
    {
        if (snapshot is null || double.IsNaN(viewport)) return;
        var ssd = snapshot.Media?.Kind == MediaKind.Ssd;
        Brush free = Theme("ControlBackgroundBrush", Free), unknown = Theme("MapUnknownBrush", Unknown),
            selected = Theme("AccentBrush", Selected), flash = Theme("MapChangedFillBrush", Changed);
        var outline = new Pen(Theme("MapChangedBorderBrush", Changed), 1.5);
        outline.Freeze();
        var now = DateTime.UtcNow;
        var columns = Columns;
        for (var index = 0; index < snapshot.Cells.Length; index++)
        {
            var cell = snapshot.Cells[index];
            var box = new Rect(index % columns * Pitch, index / columns * Pitch, Cell, Cell);
            var changed = changes.TryGetValue(index, out var until);
            context.DrawRectangle(changed && until > now ? flash : free, null, box);
            if (changed && until > now) continue;
            (Brush, long)[] parts = ssd && !ssdLayout ? [(selected, cell.Selected), (SsdUsed, cell.Allocated - cell.Selected)] :
                [(selected, cell.Selected), (ssd ? SsdMultiple : Fragmented, cell.Fragmented), (ssd ? SsdUsed : Contiguous, cell.Contiguous),
                 (unknown, cell.Allocated - cell.Selected - cell.Fragmented - cell.Contiguous)];
            var top = box.Bottom;
            foreach (var (brush, clusters) in parts)
            {
                var height = cell.Length <= 0 ? 0 : Math.Min(top - box.Top, Cell * Math.Max(0, clusters) / cell.Length);
                context.DrawRectangle(brush, null, new Rect(box.X, top - height, Cell, height));
                top -= height;
            }
            if (changed || cell.Changed) context.DrawRectangle(null, outline, box);
        }
    }

    private Brush Theme(string key, Brush fallback) => TryFindResource(key) as Brush ?? fallback;

    private static Brush Frozen(string color)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        brush.Freeze();
        return brush;
    }
}
