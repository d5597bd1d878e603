/*
 * Stops the retrim's defrag.exe as Ctrl+C would. This windowed process has no console, so the tool,
 * started with a hidden window rather than none, runs in a console of its own (in a process that
 * has a console, the tool shares it). RequestStop attaches to that console, generates Ctrl+C for
 * it and detaches; this process ignores Ctrl+C from then until Dispose, after the tool has ended,
 * because the event reaches every process attached to the console.
 */
using System.Runtime.InteropServices;
using ClassicDefrag.Core.Native.Api;

namespace ClassicDefrag.Core;

internal sealed unsafe class EngineConsole : IDisposable
{
    private bool ignoring;

    /// <summary>Sends Ctrl+C to each defrag.exe this process started; true when it reached one.</summary>
    internal bool RequestStop()
    {
        var delivered = false;
        foreach (var tool in Tools())
        {
            var attached = NativeMethods.AttachConsole(tool);
            if (!attached && Marshal.GetLastWin32Error() != NativeMethods.ERROR_ACCESS_DENIED) continue;
            ignoring |= NativeMethods.SetConsoleCtrlHandler(0, true);
            delivered |= ignoring && NativeMethods.GenerateConsoleCtrlEvent(NativeMethods.CTRL_C_EVENT, 0);
            if (attached) NativeMethods.FreeConsole();
        }
        return delivered;
    }

    public void Dispose()
    {
        if (ignoring) NativeMethods.SetConsoleCtrlHandler(0, false);
        ignoring = false;
    }

    private static List<uint> Tools()
    {
        var tools = new List<uint>();
        using var snapshot = NativeMethods.CreateToolhelp32Snapshot(NativeMethods.TH32CS_SNAPPROCESS, 0);
        if (snapshot.IsInvalid) return tools;
        var entry = new ProcessEntry { Size = (uint)sizeof(ProcessEntry) };
        for (var more = NativeMethods.Process32First(snapshot, ref entry); more; more = NativeMethods.Process32Next(snapshot, ref entry))
            if (entry.ParentProcessId == (uint)Environment.ProcessId && new string(entry.ExeFile).Equals("defrag.exe", StringComparison.OrdinalIgnoreCase))
                tools.Add(entry.ProcessId);
        return tools;
    }
}
