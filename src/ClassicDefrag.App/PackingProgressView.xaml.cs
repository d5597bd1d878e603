/*
 * Fills a comparison grid, a headline and a status line from one packing-progress sample.
 */
using System.Windows.Controls;
using Core = ClassicDefrag.Core;

namespace ClassicDefrag.App;

/// <summary>Two-scene developer presentation; no retained scans are required.</summary>
public partial class PackingProgressView : UserControl
{
    public PackingProgressView()
    {
        InitializeComponent();
    }

    public void Update(Core.PackingProgress sample)
    {
        // The grid auto-generates its columns from whatever row type the comparison returns.
        ComparisonGrid.ItemsSource = Core.PackingComparison.Rows(sample);
        Headline.Text = Core.PackingComparison.Headline(sample);
        // The transferred size counts every move, so clusters moved more than once add to it
        // again.
        SampleState.Text = $"{sample.Phase} · sample {sample.CapturedAt:HH:mm:ss} · {Core.PackingComparison.Size(sample.MovedClusters * (double)sample.ClusterBytes)} transferred (includes repeated moves)";
    }
}
