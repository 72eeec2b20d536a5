/*
 * Starts either the main monitor or, when called as "--guard <pid>", a watchdog that waits for
 * that process to exit. The watchdog takes a global mutex and loads the fan overrides that State
 * keeps in a shared data folder. It passes each override to Hw.ForceBios and saves back only the
 * entries for which that call returned false. Missing library assemblies are loaded from the "lhm"
 * folder next to the executable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using LibreHardwareMonitor.Hardware;

static class HwMon
{
    internal static readonly CultureInfo IC = CultureInfo.InvariantCulture;
    static readonly string LibDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lhm");

    static void Main(string[] args)
    {
        Console.OutputEncoding = new UTF8Encoding(false); // UTF-8 ohne BOM nach stdout
        // The thread culture is set to invariant so that numbers are parsed and formatted the same
        // way on every system locale.
        Thread.CurrentThread.CurrentCulture = IC;
        AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
        {
            // A failed assembly load is retried from LibDir by simple name. Returning null lets
            // the load fail as it normally would.
            string p = Path.Combine(LibDir, new AssemblyName(e.Name).Name + ".dll");
            return File.Exists(p) ? Assembly.LoadFrom(p) : null;
        };
        // Guard-Werk: stellt hinterlegte Lüfter-Overrides nach dem Beenden der Oberflächen-Instanz
        // wieder auf BIOS-Steuerung zurück. Ein Mutex serialisiert den Zugriff auf die Lüfter.
        if (args.Length >= 2 && args[0] == "--guard") { Guard.Run(int.Parse(args[1], IC)); return; }
        Mon.Run(args);
    }
}

static class State
{
    static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Centre PC");
    static readonly string FansManualFile = Path.Combine(Dir, "fans-manual.txt");
    /// <summary>
    /// Each line is split on single spaces, and its first two fields must be integers. For example,
    /// "3 40" sets d[3]=40. Lines that don't parse are skipped, and a later duplicate index
    /// overwrites an earlier one. A read error returns whatever was collected up to that point.
    /// </summary>
    public static Dictionary<int, int> Load()
    {
        var d = new Dictionary<int, int>();
        try
        {
            if (!File.Exists(FansManualFile)) return d;
            foreach (var ln in File.ReadAllLines(FansManualFile))
            {
                var p = ln.Trim().Split(' ');
                int i, v;
                if (p.Length >= 2 && int.TryParse(p[0], out i) && int.TryParse(p[1], out v)) d[i] = v;
            }
        }
        catch { }
        return d;
    }
    public static void Save(Dictionary<int, int> d)
    {
        try
        {
            // An empty set deletes the file, so a missing file means that no overrides are
            // pending.
            if (d.Count == 0) { if (File.Exists(FansManualFile)) File.Delete(FansManualFile); return; }
            Directory.CreateDirectory(Dir);
            // The list is written completely to a .tmp file first and only then moved over the
            // target.
            var t = FansManualFile + ".tmp";
            File.WriteAllLines(t, d.Select(kv => kv.Key.ToString(HwMon.IC) + " " + kv.Value.ToString(HwMon.IC)).ToArray());
            if (File.Exists(FansManualFile)) File.Delete(FansManualFile);
            File.Move(t, FansManualFile);
        }
        catch { }
    }
}

// Wächter: wartet auf das Ende des angegebenen Prozesses und stellt dann hinterlegte Overrides auf BIOS zurück.
static class Guard
{
    public static void Run(int pid)
    {
        // If the process is already gone, the exception is swallowed and restoring starts
        // immediately.
        try { using (var p = Process.GetProcessById(pid)) p.WaitForExit(); } catch { }
        var m = new Mutex(false, "Global\\CentrePC_HwMon_Fans");
        // The wait for the mutex lasts at most 20 seconds, and restoring proceeds even on timeout.
        // An abandoned mutex counts as acquired.
        try { m.WaitOne(20000); } catch (AbandonedMutexException) { }
        try
        {
            var d = State.Load();
            if (d.Count == 0) return;
            Hw.Open(false);
            var keep = new Dictionary<int, int>();
            // Entries for which ForceBios returns false are saved back, so they stay pending.
            foreach (var kv in d) { if (!Hw.ForceBios(kv.Key, kv.Value)) keep[kv.Key] = kv.Value; }
            State.Save(keep);
            // An example log line is "guard restored 1,2 FAILED 2".
            try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "centre-pc-hwmon-guard.log"), DateTime.Now.ToString("s") + " guard restored " + string.Join(",", d.Keys) + (keep.Count > 0 ? " FAILED " + string.Join(",", keep.Keys) : "") + "\r\n"); } catch { }
            Hw.PC.Close();
        }
        catch { }
        finally { try { m.ReleaseMutex(); } catch { } }
    }
}
