/*
 * Edits one drive's saved maintenance schedule, saves it switched on or off, and shows the saved
 * task, the last recorded result and a way to stop a running task. The constructor fills every
 * combo box and maps the incoming settings onto selected indexes. Only after that does it set
 * ready, so UpdatePreview never reads half-filled boxes. Selection turns the indexes back into a
 * settings copy, which the preview and both save paths use. The saving, choosing and taskRunning
 * flags together decide which controls are enabled, and SetSaving and RefreshSaved recompute that
 * after every change.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace ClassicDefrag.App;

public partial class ScheduleWindow : Window
{
    /// <summary>
    /// Settings passed in; Selection copies them with a with-expression, so fields the form does
    /// not edit, such as Id and Drive, carry over unchanged.
    /// </summary>
    readonly ScheduleSettings initial;
    /// <summary>
    /// False while the constructor sets SelectedIndex values, because each change raises
    /// SelectionChanged before the other boxes hold a selection.
    /// </summary>
    bool ready;
    bool saving;
    /// <summary>
    /// True while the save-as-off choice panel is shown; it keeps the form, the Save button and
    /// Stop disabled.
    /// </summary>
    bool choosing;
    /// <summary>
    /// Last running state read by RefreshSaved; it feeds the Stop button's enabled state.
    /// </summary>
    bool taskRunning;
    /// <summary>
    /// In preview mode no Windows task is read or written, and saving goes through previewSave
    /// instead.
    /// </summary>
    readonly bool preview;
    readonly Func<ScheduleSettings, Task>? previewSave;

    internal ScheduleWindow(ScheduleSettings settings, bool preview = false, Func<ScheduleSettings, Task>? previewSave = null)
    {
        this.preview = preview; this.previewSave = previewSave;
        initial = settings;
        InitializeComponent();
        DriveText.Text = settings.Drive + " · One saved schedule for this drive";
        // The order must match ScheduleFrequency, because the selected index is cast straight to
        // that enum.
        FrequencyBox.ItemsSource = new[] { "Every day", "Every week", "Every month", "Every three months" };
        HourBox.ItemsSource = (from value in Enumerable.Range(1, 12) select value.ToString("00")).ToArray();
        MinuteBox.ItemsSource = (from value in Enumerable.Range(0, 60) select value.ToString("00")).ToArray();
        PeriodBox.ItemsSource = new[] { "AM", "PM" };
        // DayNames starts at Sunday in every culture, matching DayOfWeek numbering, so the index
        // casts directly.
        WeekdayBox.ItemsSource = CultureInfo.CurrentCulture.DateTimeFormat.DayNames;
        // Index 28 is "Last day", which is stored as MonthDay 0.
        MonthDayBox.ItemsSource = Enumerable.Range(1, 28).Select(value => value.ToString()).Append("Last day").ToArray();
        // Builds three groups of four months spaced three apart, starting at month index 0, 1 and
        // 2; in English the first group reads "Jan, Apr, Jul, Oct".
        AnchorBox.ItemsSource = Enumerable.Range(0, 3).Select(start => string.Join(", ", Enumerable.Range(0, 4).Select(index => CultureInfo.CurrentCulture.DateTimeFormat.AbbreviatedMonthNames[start + index * 3]))).ToArray();
        FrequencyBox.SelectedIndex = (int)settings.Frequency;
        // Converts 24-hour Hour to a 12-hour index: Hour 0 gives (0+11)%12 = 11, shown as "12" AM;
        // Hour 13 gives 0, shown as "01" with PeriodBox at PM.
        HourBox.SelectedIndex = (settings.Hour + 11) % 12;
        MinuteBox.SelectedIndex = settings.Minute;
        PeriodBox.SelectedIndex = settings.Hour / 12;
        WeekdayBox.SelectedIndex = (int)settings.Weekday;
        MonthDayBox.SelectedIndex = settings.MonthDay == 0 ? 28 : settings.MonthDay - 1;
        // Any month maps to its group: AnchorMonth 5 gives (5-1)%3 = 1. Saving writes back the
        // group index plus one, so a schedule saved with 5 is saved again as 2.
        AnchorBox.SelectedIndex = (settings.AnchorMonth - 1) % 3;
        EnabledBox.IsChecked = settings.Enabled;
        Closing += PreventCloseWhileSaving;
        ready = true; UpdatePreview(); RefreshSaved();
    }

    internal ScheduleSettings Selection()
    {
        // Reverses the hour mapping: index 11 ("12") gives 0, plus 12 for PM, so 12 PM becomes
        // Hour 12.
        var value = initial with { Frequency = (ScheduleFrequency)FrequencyBox.SelectedIndex, Hour = ((HourBox.SelectedIndex + 1) % 12) + PeriodBox.SelectedIndex * 12, Minute = MinuteBox.SelectedIndex, Weekday = (DayOfWeek)WeekdayBox.SelectedIndex,
            MonthDay = MonthDayBox.SelectedIndex == 28 ? 0 : MonthDayBox.SelectedIndex + 1,
            AnchorMonth = AnchorBox.SelectedIndex + 1,
            Enabled = EnabledBox.IsChecked == true };
        // Validation runs here, so the preview and both save paths only ever receive a validated
        // value.
        value.Validate();
        return value;
    }

    void Changed(object sender, RoutedEventArgs e) => UpdatePreview();
    void SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdatePreview();

    void UpdatePreview()
    {
        if (!ready) return;
        var value = Selection();
        WeekdayLabel.Visibility = WeekdayBox.Visibility = value.Frequency == ScheduleFrequency.Weekly ? Visibility.Visible : Visibility.Collapsed;
        MonthDayLabel.Visibility = MonthDayBox.Visibility = value.Frequency is ScheduleFrequency.Monthly or ScheduleFrequency.Quarterly ? Visibility.Visible : Visibility.Collapsed;
        AnchorLabel.Visibility = AnchorBox.Visibility = value.Frequency == ScheduleFrequency.Quarterly ? Visibility.Visible : Visibility.Collapsed;
        // The next run is computed from the current local time and shown in the full date and time
        // pattern.
        NextText.Text = value.Enabled ? "After saving, next run: " + value.Next(DateTime.Now).ToString("f") + " (local time)" : "OFF — this schedule will not run. Turn on Run automatically to enable it.";
        SaveButton.Content = value.Enabled ? "Save and turn on" : "Save schedule…";
    }

    void RefreshSaved()
    {
        var directory = ScheduleRunner.ReportDirectory(initial.Id);
        var latest = Path.Combine(directory, "latest.json");
        try
        {
            // Preview skips the task query, so status is null and the preview message is shown.
            var status = preview ? null : ScheduleStore.ReadTaskStatus(initial.Id);
            SavedText.Text = status?.Description ?? "Preview only — no Windows task was created.";
            taskRunning = status?.Running == true;
            LatestText.Text = "No scheduled result has been recorded yet.";
            if (!preview && File.Exists(latest))
            {
                // The file must hold Updated and Outcome; a missing field or a malformed or
                // half-written file is reported here and leaves the task status as read above.
                try
                {
                    using var document = JsonDocument.Parse(File.ReadAllText(latest));
                    LatestText.Text = "Last recorded: " + document.RootElement.GetProperty("Updated").GetDateTimeOffset().ToLocalTime().ToString("g") + "\n" + document.RootElement.GetProperty("Outcome").GetString();
                }
                catch (Exception error)
                {
                    LatestText.Text = "Could not read the last recorded result: " + error.Message;
                }
            }
            ReportsButton.IsEnabled = !preview && Directory.Exists(directory);
            // Same rule as in SetSaving, reapplied here because taskRunning may have just changed.
            StopTaskButton.IsEnabled = !saving && !choosing && taskRunning;
            StopTaskButton.ToolTip = taskRunning ? "Stop the task currently running on this drive." : "There is no running scheduled task to stop.";
        }
        catch (Exception error)
        {
            taskRunning = false;
            StopTaskButton.IsEnabled = false;
            SavedText.Text = "Could not read the saved task: " + error.Message;
        }
    }

    async void SaveClicked(object sender, RoutedEventArgs e) => await RequestSaveAsync();

    /// <summary>
    /// A schedule that is on is saved at once; one that is off first asks whether to turn it on or
    /// save it as off.
    /// </summary>
    internal async Task RequestSaveAsync()
    {
        if (saving) return;
        if (EnabledBox.IsChecked == true) await SaveChoiceAsync(true);
        else
        {
            // Calling SetSaving(false) with choosing set disables the form, hides Save and enables
            // the choice buttons.
            choosing = true; StatusText.Text = ""; OffChoice.Visibility = Visibility.Visible; SetSaving(false);
            TurnOnSaveButton.Focus();
        }
    }

    async void TurnOnSaveClicked(object sender, RoutedEventArgs e) => await SaveChoiceAsync(true);
    async void SaveOffClicked(object sender, RoutedEventArgs e) => await SaveChoiceAsync(false);
    void CancelChoiceClicked(object sender, RoutedEventArgs e)
    {
        choosing = false; OffChoice.Visibility = Visibility.Collapsed; StatusText.Text = "Nothing was saved or changed."; SetSaving(false);
    }

    internal async Task SaveChoiceAsync(bool enabled)
    {
        try
        {
            // A preview window with no previewSave callback never saves.
            if (saving || (preview && previewSave == null)) return;
            // Setting the check box makes Selection pick up the chosen state and also refreshes
            // the preview through Changed.
            choosing = false; OffChoice.Visibility = Visibility.Collapsed; EnabledBox.IsChecked = enabled;
            var selected = Selection(); SetSaving(true); StatusText.Text = "Approve the Windows permission prompt if it appears. Saving your schedule…";
            // In preview no task status exists, so SavedText is built from a status carrying the
            // next run time.
            await (preview ? previewSave!(selected) : ScheduleStore.SaveAsync(selected)); RefreshSaved(); StatusText.Text = enabled ? "Saved and ON — automatic maintenance is enabled." : "Saved, but OFF — this schedule will not run. Turn on Run automatically and save to enable it."; if (preview) SavedText.Text = new ScheduleTaskStatus(true, enabled, false, enabled ? selected.Next(DateTime.Now) : null).Description; NextText.Text = enabled ? SavedText.Text : "OFF — this schedule will not run automatically.";
        }
        catch (Win32Exception cancelled) when (cancelled.NativeErrorCode == 1223)
        {
            StatusText.Text = "Windows approval was cancelled. The schedule was not changed.";
        }
        catch (Exception error)
        {
            StatusText.Text = "Could not save: " + error.Message;
        }
        finally
        {
            SetSaving(false);
        }
    }

    async void StopClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            SetSaving(true);
            await ScheduleStore.StopAsync(initial.Id);
            StatusText.Text = "Stop requested. An active task will finish its current move before stopping. Check View reports for the result.";
        }
        catch (Exception error)
        {
            StatusText.Text = "Could not request a stop: " + error.Message;
        }
        finally
        {
            SetSaving(false);
        }
    }

    /// <summary>
    /// Central place that recomputes every button's enabled state from saving, choosing and
    /// taskRunning.
    /// </summary>
    void SetSaving(bool value)
    {
        saving = value;
        ScheduleForm.IsEnabled = SaveButton.IsEnabled = !value && !choosing;
        SaveButton.Visibility = choosing ? Visibility.Collapsed : Visibility.Visible;
        CloseButton.IsEnabled = !value;
        TurnOnSaveButton.IsEnabled = SaveOffButton.IsEnabled = !value;
        StopTaskButton.IsEnabled = !value && !choosing && taskRunning;
    }

    /// <summary>
    /// Blocks closing the window while a save or stop request is in flight.
    /// </summary>
    void PreventCloseWhileSaving(object? sender, CancelEventArgs e) => e.Cancel = saving;

    void ReportsClicked(object sender, RoutedEventArgs e)
    {
        // The shell opens the report folder; RefreshSaved keeps this button disabled when the
        // folder does not exist.
        try { Process.Start(new ProcessStartInfo(ScheduleRunner.ReportDirectory(initial.Id)) { UseShellExecute = true }); }
        catch (Exception error) { StatusText.Text = "Could not open reports: " + error.Message; }
    }

    void CloseClicked(object sender, RoutedEventArgs e) => Close();
}

internal enum ScheduleFrequency { Daily, Weekly, Monthly, Quarterly }
