/*
 * Models one drive's maintenance schedule. Validate guards every entry point. Next scans forward
 * day by day for the first matching date and time. TaskXml turns the same settings into a Task
 * Scheduler calendar trigger, using Next for its start boundary. ViewerTaskXml builds a per-user
 * logon and unlock task that opens the progress view. ScheduleTaskStatus turns a registered task's
 * state into a display line.
 */
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace ClassicDefrag.App;

/// <summary>
/// MonthDay 0 stands for the last day of the month. AnchorMonth fixes which months a quarterly
/// schedule uses, and ViewerSid is only needed by ViewerTaskXml.
/// </summary>
internal sealed record ScheduleSettings(
    string Drive, string Volume, ScheduleFrequency Frequency, int Hour,
    int Minute, DayOfWeek Weekday, int MonthDay, int AnchorMonth, bool Enabled,
    string ViewerSid = "") {
    /// <summary>
    /// Takes the 36 characters after the 11-character \\?\Volume{ prefix and re-emits the GUID as
    /// 32 hex digits without hyphens, giving a compact key for task arguments. It throws if Volume
    /// is not in the shape Validate checks.
    /// </summary>
    internal string Id => Guid.Parse(Volume.Substring(11, 36)).ToString("N");
    /// <summary>
    /// Weekly on Sunday at 02:00, enabled, with MonthDay 1 and the current month as anchor, so a
    /// later switch to monthly or quarterly already has valid values.
    /// </summary>
    internal static ScheduleSettings CreateDefault(string drive, string volume) =>
        new(drive, volume, ScheduleFrequency.Weekly, 02, 00,
            DayOfWeek.Sunday, 1, DateTime.Now.Month, true);

    internal void Validate() {
        // A volume path is 11 prefix characters, a 36-character GUID and the 2-character }\
        // suffix, which makes 49. Days are capped at 28 so every month contains the chosen day.
        if (Drive.Length != 3 || Drive[0] is < 'A' or > 'Z' || Drive[1..] != @":\" ||
            Volume.Length != 49 || !Volume.StartsWith(@"\\?\Volume{", StringComparison.Ordinal) ||
            !Volume.EndsWith(@"}\", StringComparison.Ordinal) ||
            !Guid.TryParseExact(Volume[11..47], "D", out _) ||
            !Enum.IsDefined(Frequency) || !Enum.IsDefined(Weekday) ||
            Hour is < 0 or > 23 || Minute is < 0 or > 59 ||
            MonthDay is < 0 or > 28 || AnchorMonth is < 1 or > 12) {
            Reject("Choose a valid drive, frequency, day, and time. Monthly dates are 1–28 or Last day.");
        }
    }

    /// <summary>
    /// Returns the first scheduled moment strictly after now within 370 days, or DateTime.MinValue
    /// if none matches.
    /// </summary>
    internal DateTime Next(DateTime now) {
        var start = now.Date; var next = DateTime.MinValue;
        Validate();
        // 370 days covers every monthly or quarterly pattern, including one whose next match is
        // almost a year away. The loop stops as soon as next is set.
        for (int offset = 0; offset < 370 && next == DateTime.MinValue; offset++) {
            var date = start.AddDays(offset).AddHours(Hour).AddMinutes(Minute);
            bool month = Frequency == ScheduleFrequency.Monthly || Frequency == ScheduleFrequency.Quarterly;
            var scheduled = (Frequency == ScheduleFrequency.Daily ||
                (Frequency == ScheduleFrequency.Weekly && date.DayOfWeek == Weekday) ||
                (month && date.Day == (MonthDay == 0 ? DateTime.DaysInMonth(date.Year, date.Month) : MonthDay) &&
                 (Frequency == ScheduleFrequency.Monthly || ((date.Month - AnchorMonth + 12) % 3 == 0))));
            // Strictly later. If today's slot has already passed, or is exactly now, a weekly
            // Sunday 02:00 checked on Wednesday at 10:00 lands on the coming Sunday.
            if (scheduled && date > now) next = date;
        }
        return next;
    }

    internal string ViewerTaskXml(string executable) {
        var task = (XNamespace)"http://schemas.microsoft.com/windows/2004/02/mit/task";
        // Turns ViewerSid into a SecurityIdentifier so the code can test whether it names a user
        // account.
        var owner = new System.Security.Principal.SecurityIdentifier(ViewerSid);
        Validate();
        if (!owner.IsAccountSid() || !Path.IsPathFullyQualified(executable))
            Reject("The schedule viewer requires a Windows user account and installed application path.");
        // The task runs in the user's own interactive session with least privilege, at logon and
        // on unlock, and starts a parallel copy each time.
        return new XElement(task + "Task",
            new XAttribute("version", "1.4"),
            new XElement(task + "RegistrationInfo", new XElement(task + "Description",
                "Shows ClassicDefrag scheduled progress in your desktop. Does not start maintenance.")),
            new XElement(task + "Triggers",
                new XElement(task + "LogonTrigger", new XElement(task + "Enabled", true), new XElement(task + "UserId", ViewerSid)),
                new XElement(task + "SessionStateChangeTrigger", new XElement(task + "Enabled", true),
                    new XElement(task + "StateChange", "SessionUnlock"), new XElement(task + "UserId", ViewerSid))),
            new XElement(task + "Principals", new XElement(task + "Principal", new XAttribute("id", "Viewer"),
                new XElement(task + "UserId", ViewerSid), new XElement(task + "LogonType", "InteractiveToken"),
                new XElement(task + "RunLevel", "LeastPrivilege"))),
            new XElement(task + "Settings", new XElement(task + "MultipleInstancesPolicy", "Parallel"),
                new XElement(task + "DisallowStartIfOnBatteries", false), new XElement(task + "StopIfGoingOnBatteries", false),
                new XElement(task + "AllowHardTerminate", false), new XElement(task + "Enabled", true),
                new XElement(task + "WakeToRun", false), new XElement(task + "ExecutionTimeLimit", "PT0S")),
            new XElement(task + "Actions", new XAttribute("Context", "Viewer"), new XElement(task + "Exec",
                new XElement(task + "Command", executable), new XElement(task + "Arguments", "--scheduled-view " + Id),
                new XElement(task + "WorkingDirectory", Path.GetDirectoryName(executable)!)))).ToString();
    }

    internal string TaskXml(string executable) {
        var task = (XNamespace)"http://schemas.microsoft.com/windows/2004/02/mit/task";
        XElement trigger;
        // English month names are the element names the task schema expects, indexed from month 1
        // to 12.
        string[] months = "January February March April May June July August September October November December".Split(' ');
        Validate();
        if (!Path.IsPathFullyQualified(executable)) Reject("The scheduler requires an installed application path.");
        if (Frequency == ScheduleFrequency.Daily) {
            trigger = new XElement(task + "ScheduleByDay", new XElement(task + "DaysInterval", 1));
        } else if (Frequency == ScheduleFrequency.Weekly) {
            trigger = new XElement(task + "ScheduleByWeek", new XElement(task + "WeeksInterval", 1),
                new XElement(task + "DaysOfWeek", new XElement(task + Weekday.ToString())));
        } else {
            var selectedMonths = new XElement(task + "Months");
            for (int month = 1; month <= 12; month++)
                if (Frequency == ScheduleFrequency.Monthly || ((month - AnchorMonth + 12) % 3 == 0))
                    selectedMonths.Add(new XElement(task + months[month - 1]));
            trigger = new XElement(task + "ScheduleByMonth", new XElement(task + "DaysOfMonth",
                    new XElement(task + "Day", MonthDay == 0 ? "Last" : MonthDay.ToString(CultureInfo.InvariantCulture))),
                selectedMonths);
        }
        return new XElement(task + "Task", new XAttribute("version", "1.4"),
            new XElement(task + "RegistrationInfo", new XElement(task + "Description",
                "ClassicDefrag scheduled drive maintenance. Configured from the app.")),
            new XElement(task + "Triggers", new XElement(task + "CalendarTrigger",
                new XElement(task + "StartBoundary", Next(DateTime.Now).ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture)),
                new XElement(task + "Enabled", true), trigger)),
            new XElement(task + "Principals", new XElement(task + "Principal", new XAttribute("id", "Maintenance"),
                new XElement(task + "UserId", "S-1-5-18"), new XElement(task + "RunLevel", "HighestAvailable"))),
            new XElement(task + "Settings", new XElement(task + "MultipleInstancesPolicy", "IgnoreNew"),
                new XElement(task + "DisallowStartIfOnBatteries", true), new XElement(task + "StopIfGoingOnBatteries", false),
                new XElement(task + "AllowHardTerminate", false), new XElement(task + "StartWhenAvailable", true),
                new XElement(task + "Enabled", Enabled), new XElement(task + "WakeToRun", false),
                new XElement(task + "ExecutionTimeLimit", "PT0S")),
            new XElement(task + "Actions", new XAttribute("Context", "Maintenance"), new XElement(task + "Exec",
                new XElement(task + "Command", executable),
                new XElement(task + "Arguments", "--scheduled " + Id),
                new XElement(task + "WorkingDirectory", Path.GetDirectoryName(executable)!)))).ToString();
    }
    /// <summary>
    /// Turns every validation failure into an InvalidDataException that carries a message for the
    /// user.
    /// </summary>
    static void Reject(string text) => throw new InvalidDataException(text);
}

internal sealed record ScheduleTaskStatus(bool Exists, bool Enabled, bool Running, DateTime? NextRun) {
    /// <summary>
    /// Gives "No schedule saved yet." when no task exists; otherwise an ON or OFF sentence, with
    /// the next run in long date and short time of the current culture. A note is appended while a
    /// run is active.
    /// </summary>
    internal string Description => !Exists ? "No schedule saved yet." :
        (Enabled ? "ON — automatic maintenance is enabled. Next run: " +
            (NextRun?.ToString("f") ?? "Windows is calculating the time") : "OFF — this schedule will not run automatically.") +
        (Running ? " A task is currently running." : "");
}
