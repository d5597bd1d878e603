/*
 * Saves, installs and inspects scheduled optimization jobs through the Windows Task Scheduler COM
 * service. The unelevated app never writes the schedule itself: SaveAsync and StopAsync start this
 * same executable elevated with a command-line verb, and Install runs on that side. Install checks
 * the payload, copies the application into a hash-named runtime folder, and registers a SYSTEM
 * task plus a per-user viewer task. It writes the settings file between those registrations and
 * undoes the viewer task and the file if a later step throws. ReadTaskStatus and
 * OpenScheduledViewer use the same "\ClassicDefrag" folder and the "{id}-viewer" task naming that
 * Install creates.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text.Json;
using ClassicDefrag.Core;

namespace ClassicDefrag.App;

internal static class ScheduleStore
{
    /// <summary>
    /// SDDL descriptor applied to the task folder and to every task registered in it; the same
    /// string is used each time, so all of them carry one access list.
    /// </summary>
    private const string Security = "D:P(A;;FA;;;SY)(A;;FA;;;BA)(A;;FR;;;BU)";

    internal static string Root
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ClassicDefrag Scheduler");

    internal static string SettingsDirectory => Path.Combine(Root, "Schedules");

    internal static string SettingsPath(string id)
    {
        // Only a 32-digit GUID with no dashes is accepted, so an id cannot add path separators or
        // ".." to the settings path.
        if (!Guid.TryParseExact(id, "N", out _)) throw new InvalidDataException("Invalid schedule identifier.");
        return Path.Combine(SettingsDirectory, id + ".json");
    }

    internal static ScheduleSettings? Read(string id)
    {
        var path = SettingsPath(id);
        // A missing file gives null rather than an error, and a file whose JSON is the literal
        // null also gives null, so callers must treat null as "no schedule".
        var settings = File.Exists(path)
            ? JsonSerializer.Deserialize<ScheduleSettings>(File.ReadAllText(path))
            : null;
        settings?.Validate();
        // A file that parses and validates but was saved under another id is rejected rather than
        // applied to this volume.
        if (settings is not null && settings.Id != id)
            throw new InvalidDataException("The saved schedule does not match this volume.");
        return settings;
    }

    internal static string DescribeTask(string id) => ReadTaskStatus(id).Description;

    internal static ScheduleTaskStatus ReadTaskStatus(string id)
    {
        try
        {
            dynamic service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service")!)!;
            service.Connect();
            var folder = service.GetFolder("\\ClassicDefrag");
            var task = folder.GetTask(id);
            DateTime next = task.NextRunTime;
            // A next-run time in the year 2000 or earlier is reported as null, so a placeholder
            // date is never shown as a real run.
            return new ScheduleTaskStatus(true, (bool)task.Enabled, (int)task.State == 4, next.Year > 2000 ? next : null);
        }
        catch (Exception ex) when (ex.HResult is unchecked((int)0x80070002) or unchecked((int)0x80070003))
        {
            // Only the two caught error codes count as "no task" and give an all-false status; any
            // other COM failure propagates to the caller.
            return new ScheduleTaskStatus(false, false, false, null);
        }
    }

    internal static async Task SaveAsync(ScheduleSettings settings)
    {
        var start = new ProcessStartInfo(Environment.ProcessPath!)
        {
            UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden
        };
        // The SID is taken in this unelevated process, so it names the user who asked for the
        // schedule rather than the account that approves the elevation prompt.
        using var identity = WindowsIdentity.GetCurrent();
        settings = settings with { ViewerSid = identity.User!.Value };
        settings.Validate();
        // Base64 keeps the JSON as one argument with no quoting problems; Install rejects anything
        // longer than 8192 characters.
        var payload = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(settings)));
        start.ArgumentList.Add("--schedule-save");
        start.ArgumentList.Add(payload);
        using var process = Process.Start(start) ?? throw new IOException("Could not open scheduler setup.");
        await process.WaitForExitAsync();
        if (process.ExitCode != 0)
            throw new IOException("Windows could not save the schedule. The setup window explains the error.");
    }

    internal static async Task StopAsync(string id)
    {
        var start = new ProcessStartInfo(Environment.ProcessPath!)
        {
            UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden
        };
        var live = ScheduleLive.Read(id);
        _ = SettingsPath(id);
        // When ScheduleLive reports a fresh, uncompleted run, the request goes straight to that
        // run and no elevated process is started.
        if (live is not null && !live.Completed && live.Fresh)
        {
            await ScheduleLive.SendAsync(live, 3);
            return;
        }
        start.ArgumentList.Add("--schedule-stop");
        start.ArgumentList.Add(id);
        using var process = Process.Start(start) ?? throw new IOException("Could not request a stop.");
        await process.WaitForExitAsync();
        if (process.ExitCode != 0)
            throw new IOException("The stop request could not be saved.");
    }

    internal static void RequireAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        // Accepts either a member of the Administrators role or the SYSTEM account.
        if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator) && !identity.IsSystem)
            throw new UnauthorizedAccessException("Windows administrator approval is required to change a schedule.");
    }

    internal static void Install(string payload)
    {
        string? viewerXml = null;
        RequireAdministrator();
        if (payload.Length > 8192)
            throw new InvalidDataException("Schedule settings are too large.");
        var bytes = Convert.FromBase64String(payload);
        var settings = JsonSerializer.Deserialize<ScheduleSettings>(bytes) ?? throw new InvalidDataException("Missing settings.");
        settings.Validate();
        // Constructing the identifier throws on a malformed SID before anything is written.
        _ = new SecurityIdentifier(settings.ViewerSid);
        var viewerTask = settings.Id + "-viewer";
        // Compares the drive's current volume name with the one saved, so a drive letter now
        // pointing at another volume is refused.
        if (OptimizationPlanner.VolumeName(settings.Drive) != settings.Volume)
            throw new IOException("The selected drive changed. Select it again before saving a schedule.");
        // The media check applies only to enabled schedules, so a disabled schedule can still be
        // saved for any drive.
        if (settings.Enabled && MaintenancePolicy.For(OptimizationPlanner.Prepare(settings.Drive).Media) == MaintenanceKind.Unavailable)
            throw new IOException("This drive does not support scheduled maintenance.");
        MaintenanceLease.EnsureProtectedDirectory(Root);
        MaintenanceLease.EnsureProtectedDirectory(SettingsDirectory);
        var executable = InstallRuntime();
        var settingsPath = SettingsPath(settings.Id);
        // The previous settings text is kept so the catch block can put it back.
        var oldSettings = File.Exists(settingsPath) ? File.ReadAllText(settingsPath) : null;

        dynamic service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service")!)!;
        service.Connect();
        dynamic folder;
        try { folder = service.GetFolder("\\ClassicDefrag"); }
        catch (Exception ex) when (ex.HResult is unchecked((int)0x80070002) or unchecked((int)0x80070003))
        {
            folder = service.GetFolder("\\").CreateFolder("ClassicDefrag", Security);
        }
        folder.SetSecurityDescriptor(Security, 0);
        // The viewer task's existing XML, or null when there is no viewer task; the rollback uses it
        // to choose between deleting and re-registering.
        try { viewerXml = (string)folder.GetTask(viewerTask).Xml; }
        catch (Exception ex) when (ex.HResult is unchecked((int)0x80070002) or unchecked((int)0x80070003)) { }

        // These first registrations come before the try, so if they throw, the settings file has
        // not been touched and nothing is rolled back.
        folder.RegisterTask(viewerTask, settings.ViewerTaskXml(executable), 1, settings.ViewerSid, null, 3, Security);
        folder.RegisterTask(settings.Id, settings.TaskXml(executable), 1, "SYSTEM", null, 5, Security);
        try
        {
            folder.RegisterTask(viewerTask, settings.ViewerTaskXml(executable), 6, settings.ViewerSid, null, 3, Security);
            File.WriteAllText(settingsPath + ".new", JsonSerializer.Serialize(settings));
            // Writing to ".new" and then moving it over the old file means a reader sees either
            // the old settings or the complete new ones.
            File.Move(settingsPath + ".new", settingsPath, true);
            folder.RegisterTask(settings.Id, settings.TaskXml(executable), 6, "SYSTEM", null, 5, Security);
        }
        catch
        {
            try
            {
                // A failure while restoring the viewer task is only traced, so the settings file
                // is still restored and the original exception is rethrown.
                if (viewerXml is null) folder.DeleteTask(viewerTask, 0);
                else folder.RegisterTask(viewerTask, viewerXml, 6, null, null, 3, Security);
            }
            catch (Exception rollback)
            {
                Trace.WriteLine("Viewer registration rollback: " + rollback.Message);
            }
            if (oldSettings is null) File.Delete(settingsPath);
            else File.WriteAllText(settingsPath, oldSettings);
            throw;
        }
    }

    internal static void OpenScheduledViewer(string id)
    {
        try
        {
            // Called only to validate the id; a bad id throws, and the catch below logs it like
            // any other failure.
            _ = SettingsPath(id);
            dynamic service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service")!)!;
            service.Connect();
            var task = service.GetFolder("\\ClassicDefrag").GetTask(id + "-viewer");
            task.Run(null);
        }
        catch (Exception ex) { Trace.WriteLine("Scheduled viewer: " + ex.Message); }
    }

    /// <summary>
    /// The scheduled task runs as SYSTEM. Execute a private,
    /// ACL-protected, hash-verified copy of the application files.
    /// </summary>
    private static string InstallRuntime()
    {
        var source = AppContext.BaseDirectory;
        var runtimeRoot = Path.Combine(Root, "Runtime");
        // Takes .dll, .exe and .json files at the top level or one folder down. They are sorted
        // case-insensitively so the manifest, and the id built from it, comes out the same on
        // every run.
        var files = Directory.GetFiles(source, "*", SearchOption.AllDirectories)
            .Where(path => Path.GetExtension(path) is ".dll" or ".exe" or ".json")
            .Where(path => Path.GetRelativePath(source, path).Split(Path.DirectorySeparatorChar).Length <= 2)
            .OrderBy(path => Path.GetRelativePath(source, path), StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var manifest = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            // Both the file and its containing folder must not be reparse points, so the hashed
            // content cannot come from a redirected location.
            if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0 ||
                (File.GetAttributes(Path.GetDirectoryName(file)!) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("The scheduler cannot be installed from redirected application files.");
            manifest.Add(Path.GetRelativePath(source, file), Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(file))));
        }
        if (!manifest.ContainsKey("ClassicDefrag.exe") || !manifest.ContainsKey("ClassicDefrag.dll"))
            throw new IOException("Run the Windows application to install its scheduler.");
        // The folder id is the SHA-256 of lines such as "a.dll:HASH" joined by newlines, so the
        // same set of files always maps to the same runtime folder and any changed file maps to a
        // new one.
        var id = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(string.Join("\n", manifest.Select(pair => pair.Key + ":" + pair.Value)))));
        MaintenanceLease.EnsureProtectedDirectory(runtimeRoot);
        var destination = Path.Combine(runtimeRoot, id);
        MaintenanceLease.EnsureProtectedDirectory(destination);
        foreach (var file in files)
        {
            var relative = Path.GetRelativePath(source, file);
            var target = Path.Combine(destination, relative);
            MaintenanceLease.EnsureProtectedDirectory(Path.GetDirectoryName(target)!);
            // Files already present are not overwritten, but every target is hashed again, so a
            // reused folder with differing content throws instead of being run.
            if (!File.Exists(target))
                File.Copy(file, target, false);
            if (Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(target))) != manifest[relative])
                throw new IOException("Application files changed while preparing the scheduler. Close the app and try again.");
        }
        return Path.Combine(destination, "ClassicDefrag.exe");
    }
}
