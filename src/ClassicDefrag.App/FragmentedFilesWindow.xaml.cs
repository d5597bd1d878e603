/*
 * Lists an analysis's fragmented streams with their size, fragment count, smallest and largest
 * fragment and the reason a stream is excluded from defragmentation. On an SSD the same list is
 * worded as files stored in pieces.
 */
using System.Windows;
using ClassicDefrag.Core;

namespace ClassicDefrag.App;

public partial class FragmentedFilesWindow : Window
{
    public FragmentedFilesWindow(AnalysisSummary analysis, bool ssd)
    {
        InitializeComponent();
        var files = analysis.FragmentedFiles ?? [];
        Heading.Text = ssd ? "Files stored in pieces" : "Fragmented files";
        Title = "ClassicDefrag — " + Heading.Text;
        FilesGrid.Columns[2].Header = ssd ? "Pieces" : "Fragments";
        FilesGrid.ItemsSource = files.Select(file => new
        {
            file.Path,
            file.Fragments,
            Size = PackingComparison.Size(file.AllocatedBytes),
            Smallest = PackingComparison.Size(file.SmallestBytes),
            Largest = PackingComparison.Size(file.LargestBytes),
            Reason = file.ExclusionReason.Length > 0 ? file.ExclusionReason : "—",
        }).ToArray();
        Note.Text = $"{files.Length:N0} listed of {analysis.FragmentedStreams:N0} " + (ssd
            ? "files stored in pieces. On an SSD this is not a health or speed measure, and SSD optimization does not rearrange files."
            : "fragmented streams. Select rows and press Ctrl+C to copy.");
    }

    private void CloseClicked(object sender, RoutedEventArgs e) => Close();
}
