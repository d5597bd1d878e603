/*
 * Picks a startup mode from the command line: a reader host, saving or stopping a schedule,
 * running a scheduled pass without a window, or opening the single main window, optionally
 * attached to a live scheduled pass. One-shot modes shut down as soon as their work ends, and a
 * second window launch is handed to the first through DesktopInstance.
 */
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using ClassicDefrag.Core;

namespace ClassicDefrag.App;

public partial class App : Application
{
    private DesktopInstance? desktop;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        try
        {
            // The reader and scheduled-view ids must be 32 hex digits with no dashes (Guid format
            // N), while the other modes pass their argument through unchecked.
            if (e.Args.Length == 2 && e.Args[0] == "--reader" && Guid.TryParseExact(e.Args[1], "N", out _))
            {
                await ReaderHost.RunAsync(e.Args[1]);
                Shutdown();
                return;
            }
            if (e.Args.Length == 2 && e.Args[0] == "--schedule-save")
            {
                await Task.Run(() => ScheduleStore.Install(e.Args[1]));
                Shutdown();
                return;
            }
            if (e.Args.Length == 2 && e.Args[0] == "--schedule-stop")
            {
                ScheduleStore.RequireAdministrator();
                // Stopping only writes a marker file next to the schedule's settings, stamped with
                // a round-trip timestamp, and only after the administrator check passes.
                File.WriteAllText(ScheduleStore.SettingsPath(e.Args[1]) + ".stop", DateTimeOffset.Now.ToString("O"));
                Shutdown();
                return;
            }
            if (e.Args.Length == 2 && e.Args[0] == "--scheduled")
            {
                var code = await ScheduleRunner.RunAsync(e.Args[1]);
                Shutdown(code);
                return;
            }
            if (e.Args.Length == 0 || e.Args.Length == 2 && e.Args[0] == "--scheduled-view" && Guid.TryParseExact(e.Args[1], "N", out _))
            {
                var scheduleId = e.Args.Length == 0 ? "" : e.Args[1];
                ScheduleLiveState? live = null;
                // Reads up to 10 times and waits 300 ms after each stale read, so a pass that
                // never reports fresh state costs about 3 seconds before the viewer gives up.
                if (scheduleId.Length > 0)
                    for (var attempt = 0; attempt < 10 && live?.Fresh != true; attempt++)
                    {
                        live = await Task.Run(() => ScheduleLive.Read(scheduleId));
                        if (live?.Fresh != true) await Task.Delay(300);
                    }
                // A live secondary viewer must never restart or complete the user's pass.
                if (scheduleId.Length > 0 && live?.Fresh != true) { Shutdown(); return; }
                desktop = new DesktopInstance();
                // A later launch sends its schedule id to the running instance and exits instead
                // of opening a second window.
                if (!desktop.IsPrimary)
                {
                    await desktop.ActivateAsync(scheduleId);
                    Shutdown();
                    return;
                }
                var window = new MainWindow();
                MainWindow = window;
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                window.Show();
                window.RequestScheduledView(scheduleId);
                // Forwarded ids are marshalled through the Dispatcher so the window is only
                // touched on its UI thread.
                desktop.Listen(id => Dispatcher.InvokeAsync(() => window.RequestScheduledView(id)).Task);
                if (live != null) window.ApplyScheduledState(live); else await window.IdentifyDrivesAsync();
                window.StartScheduleMonitor();
                return;
            }
            // Any other argument shape exits with code 2.
            Shutdown(2);
        }
        catch (Exception ex)
        {
            // Background modes exit with code 1 without a dialog, and only user-facing launches
            // show the error text.
            if (e.Args.Length == 0 || e.Args[0] is "--schedule-save" or "--schedule-stop")
                MessageBox.Show(ex.Message, "ClassicDefrag", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        desktop?.Dispose();
        base.OnExit(e);
    }
}
