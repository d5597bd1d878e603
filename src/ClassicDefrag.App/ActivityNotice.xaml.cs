/*
 * Keeps the notice open against user attempts to close it until Complete sets the flag and closes
 * it.
 */
using System.ComponentModel;
using System.Windows;

namespace ClassicDefrag.App;

public partial class ActivityNotice : Window
{
    private bool finished;
    public ActivityNotice() => InitializeComponent();
    internal void Complete() { finished = true; Close(); }
    private void NoticeClosing(object sender, CancelEventArgs e) => e.Cancel = !finished;
}
