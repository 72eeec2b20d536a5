/*
 * Collects CPU, memory, process, network, disk and foreground-window figures and writes each
 * sample as one JSON line to standard output, about once a second, while a background thread reads
 * commands from standard input. Main opens one shared PDH query through Ctr and primes it, then
 * loops: PdhCollectQueryData refreshes every counter before Val and Arr read them, and network
 * rates come from byte totals kept in a dictionary between samples. Each command is parsed by
 * Handle on a thread-pool task, and its result is wrapped with the request id; Emit's lock keeps
 * replies and live lines from interleaving. Given command-line arguments, Main instead runs one
 * command and exits. All JSON is assembled by hand through Esc and N.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

// Live system monitor backend. One long-running process; it streams one JSON
// line per second to the HUD, which sends commands back over stdin. Heavy stuff
// (folder sizing, recycle bin, junk cleanup) is command-driven so it never
// slows the 1 Hz stats.
internal static class SysMon
{
    /// <summary>
    /// Used for every double-to-text conversion so decimals always use '.', whatever the user's
    /// locale; Main also sets the thread culture to it.
    /// </summary>
    static readonly System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;

    // ---------- native ----------

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    class MEMORYSTATUSEX
    {
        /// <summary>
        /// GlobalMemoryStatusEx requires dwLength to hold the struct size, so the initializer sets
        /// it at construction and any new instance can be passed straight in; being a class, it is
        /// marshalled by reference with [In, Out].
        /// </summary>
        public uint dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    static extern bool GlobalMemoryStatusEx([In, Out] MEMORYSTATUSEX m);

    /// <summary>
    /// Milliseconds since boot; the live loop divides by 1000 to report uptime in whole seconds.
    /// </summary>
    [DllImport("kernel32.dll")] static extern ulong GetTickCount64();

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHQueryRecycleBin(string pszRootPath, ref SHQUERYRBINFO pSHQueryRBInfo);
    /// <summary>
    /// Recycle sets cbSize to the marshalled size of this struct before the query.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct SHQUERYRBINFO { public int cbSize; public long i64Size; public long i64NumItems; }
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHEmptyRecycleBin(IntPtr hwnd, string pszRootPath, uint dwFlags);

    /// <summary>
    /// The size-typed fields are IntPtr so they take pointer width in both 32-bit and 64-bit
    /// processes, which keeps the offsets of the three trailing counts correct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct PERFINFO
    {
        public int cb;
        public IntPtr CommitTotal, CommitLimit, CommitPeak;
        public IntPtr PhysicalTotal, PhysicalAvailable, SystemCache;
        public IntPtr KernelTotal, KernelPaged, KernelNonpaged;
        public IntPtr PageSize;
        public int HandleCount, ProcessCount, ThreadCount;
    }
    [DllImport("psapi.dll")] static extern bool GetPerformanceInfo(out PERFINFO p, int size);

    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
    [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr h, out RECT r);
    [DllImport("user32.dll")] static extern IntPtr MonitorFromWindow(IntPtr h, uint flags);
    [DllImport("user32.dll")] static extern bool GetMonitorInfo(IntPtr m, ref MONITORINFO mi);
    [StructLayout(LayoutKind.Sequential)] struct RECT { public int L, T, R, B; }
    [StructLayout(LayoutKind.Sequential)]
    struct MONITORINFO { public int cbSize; public RECT rcMonitor, rcWork; public uint dwFlags; }

    // PDH
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    static extern int PdhOpenQuery(string src, IntPtr user, out IntPtr q);
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    static extern int PdhAddEnglishCounter(IntPtr q, string path, IntPtr user, out IntPtr c);
    [DllImport("pdh.dll")] static extern int PdhCollectQueryData(IntPtr q);

    const uint FMT = 0x0200 | 0x8000; // DOUBLE | NOSCALE
    [DllImport("pdh.dll")]
    static extern int PdhGetFormattedCounterValue(IntPtr c, uint fmt, out uint type, out PDH_VAL v);
    /// <summary>
    /// CStatus sits at offset 0 and the double at 8 because the value union is 8-byte aligned after
    /// the 4-byte status; only the double member is ever read.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    struct PDH_VAL { [FieldOffset(0)] public uint CStatus; [FieldOffset(8)] public double d; }

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    static extern int PdhGetFormattedCounterArray(IntPtr c, uint fmt, ref uint size, out uint count, IntPtr buf);

    // ---------- process + window bounds ----------

    static uint fgPid;
    /// <summary>
    /// fgPid and fgName cache the last foreground process, so GetProcessById runs only when the pid
    /// changes; if that lookup throws, the name stays null until a different pid appears.
    /// </summary>
    static string fgName;
    /// <summary>
    /// The single PDH query handle, opened by the first Ctr call; every counter joins it, so one
    /// PdhCollectQueryData refreshes them all.
    /// </summary>
    static IntPtr PdhQ;

    /// <summary>
    /// Returns a JSON object for the foreground window, or the literal null when there is none.
    /// "full" is true only when the window rectangle covers the whole monitor rectangle rather than
    /// just the work area; for example, a window at 0,0–1920,1080 on a 1920x1080 monitor reads as
    /// full.
    /// </summary>
    static string Fg()
    {
        IntPtr h = GetForegroundWindow();
        if (h == IntPtr.Zero) return "null";
        uint pid;
        GetWindowThreadProcessId(h, out pid);
        if (pid != fgPid)
        {
            fgPid = pid;
            try { fgName = Process.GetProcessById((int)pid).ProcessName; }
            catch { fgName = null; }
        }
        bool full = false;
        RECT r;
        if (GetWindowRect(h, out r))
        {
            MONITORINFO mi = new MONITORINFO();
            mi.cbSize = Marshal.SizeOf(typeof(MONITORINFO));
            if (GetMonitorInfo(MonitorFromWindow(h, 2 /*NEAREST*/), ref mi))
                full = r.L <= mi.rcMonitor.L && r.T <= mi.rcMonitor.T
                    && r.R >= mi.rcMonitor.R && r.B >= mi.rcMonitor.B;
        }
        return "{\"pid\":" + pid + ",\"name\":" + (fgName == null ? "null" : Esc(fgName))
            + ",\"full\":" + (full ? "true" : "false") + "}";
    }

    /// <summary>
    /// Adds a counter by its English path, opening the shared query first if needed. A failed add
    /// returns a zero handle, which Val turns into NaN and Arr into an empty list, so a missing
    /// counter only blanks its own field.
    /// </summary>
    static IntPtr Ctr(string path)
    {
        if (PdhQ == IntPtr.Zero) PdhOpenQuery(null, IntPtr.Zero, out PdhQ);
        IntPtr c;
        return PdhAddEnglishCounter(PdhQ, path, IntPtr.Zero, out c) == 0 ? c : IntPtr.Zero;
    }

    /// <summary>
    /// Yields NaN for a zero handle, a failed call, or any counter status other than 0 or 1, so
    /// callers test for NaN instead of checking status codes.
    /// </summary>
    static double Val(IntPtr c)
    {
        if (c == IntPtr.Zero) return double.NaN;
        uint t; PDH_VAL v;
        int s = PdhGetFormattedCounterValue(c, FMT, out t, out v);
        if (s != 0 || (v.CStatus != 0 && v.CStatus != 1)) return double.NaN;
        return v.d;
    }

    // names + values of a wildcard counter set
    static List<KeyValuePair<string, double>> Arr(IntPtr c)
    {
        List<KeyValuePair<string, double>> outv = new List<KeyValuePair<string, double>>();
        if (c == IntPtr.Zero) return outv;
        uint size = 0, count;
        // First call, with a null buffer and size 0, only asks PDH for the byte size it needs; the
        // second call below fills the allocated buffer.
        PdhGetFormattedCounterArray(c, FMT, ref size, out count, IntPtr.Zero);
        // Size stays 0 when the sizing call fails or has nothing to return, giving an empty list.
        if (size == 0) return outv;
        IntPtr buf = Marshal.AllocHGlobal((int)size);
        try
        {
            if (PdhGetFormattedCounterArray(c, FMT, ref size, out count, buf) == 0)
            {
                // Each PDH_FMT_COUNTERVALUE_ITEM_W entry is a name pointer followed by a 16-byte
                // value struct (CStatus, padding, double) that is 8-byte aligned, so the stride is
                // 24 bytes on both 32-bit and 64-bit, and the double sits 16 bytes into each entry.
                int stride = 24;
                for (int i = 0; i < (int)count; i++)
                {
                    // Address of entry i, e.g. entry 2 starts at buf + 48.
                    IntPtr it = new IntPtr(buf.ToInt64() + i * stride);
                    string nm = Marshal.PtrToStringUni(Marshal.ReadIntPtr(it));
                    // Reinterprets the 8 raw bytes at offset 16 as a double; the per-item status
                    // is not consulted.
                    double val = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(it, 16));
                    outv.Add(new KeyValuePair<string, double>(nm, val));
                }
            }
        }
        finally { Marshal.FreeHGlobal(buf); }
        return outv;
    }

    // ---------- json ----------

    static string Esc(string s)
    {
        if (s == null) return "null";
        StringBuilder b = new StringBuilder("\"");
        foreach (char c in s)
        {
            if (c == '"' || c == '\\') b.Append('\\').Append(c);
            else if (c < 32) b.Append("\\u").Append(((int)c).ToString("x4"));
            else b.Append(c);
        }
        return b.Append('"').ToString();
    }

    /// <summary>
    /// JSON has no NaN or Infinity, so both become null; other values are rounded to two decimals
    /// with invariant formatting, e.g. 12.3456 becomes 12.35.
    /// </summary>
    static string N(double d)
    {
        if (double.IsNaN(d) || double.IsInfinity(d)) return "null";
        return Math.Round(d, 2).ToString(IC);
    }

    // single source for stdout + the lock that serializes it, so concurrent
    // writers never interleave the newline-delimited protocol.
    static readonly object OutLock = new object();
    /// <summary>
    /// Flushing after every line lets the reader receive each message at once instead of when the
    /// buffer fills.
    /// </summary>
    static void Emit(string s)
    {
        lock (OutLock)
        {
            Console.Out.WriteLine(s);
            Console.Out.Flush();
        }
    }

    // ---------- main ----------

    static PerformanceCounter Pc(string cat, string ctr, string inst)
    {
        // The first NextValue is taken at construction because rate counters return a meaningful
        // figure only from the second sample onward; any failure yields null, which V turns into
        // NaN.
        try
        {
            PerformanceCounter p = new PerformanceCounter(cat, ctr, inst, true);
            p.NextValue();
            return p;
        }
        catch { return null; }
    }
    static float V(PerformanceCounter p)
    {
        try { return p == null ? float.NaN : p.NextValue(); } catch { return float.NaN; }
    }

    static void Main(string[] args)
    {
        // UTF-8 without a byte-order mark, so the first line the reader gets begins with '{' and
        // parses as JSON.
        Console.OutputEncoding = new UTF8Encoding(false);
        Thread.CurrentThread.CurrentCulture = IC;

        // one-shot mode: `sysmon <command> [arg]` runs without starting the
        // stats loop.
        if (args.Length > 0)
        {
            // Arguments are joined with spaces and parsed like a stdin command, e.g. `sysmon
            // dirsize %TEMP%|C:\x` becomes Handle("dirsize %TEMP%|C:\x"); the bare result is
            // printed with no reply wrapper or id.
            Emit(Handle(string.Join(" ", args)));
            return;
        }

        double baseMhz = 0;
        // Base clock of CPU 0 from the registry; if it is absent or unreadable it stays 0 and
        // "mhz" is reported as null.
        try { baseMhz = Convert.ToDouble(Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "~MHz", 0)); }
        catch { }

        // % Processor Utility is preferred; % Processor Time on the next line serves as the
        // fallback when Utility gives no reading.
        IntPtr ctrU  = Ctr(@"\Processor Information(_Total)\% Processor Utility");
        IntPtr ctrT  = Ctr(@"\Processor Information(_Total)\% Processor Time");
        IntPtr ctrPf = Ctr(@"\Processor Information(_Total)\% Processor Performance");
        // Wildcard instance so Arr can return one value per logical processor, plus total
        // instances that the loop filters out.
        IntPtr ctrC  = Ctr(@"\Processor Information(*)\% Processor Utility");
        IntPtr ctrDr = Ctr(@"\PhysicalDisk(_Total)\Disk Read Bytes/sec");
        IntPtr ctrDw = Ctr(@"\PhysicalDisk(_Total)\Disk Write Bytes/sec");
        // Idle percentage; the loop turns it into an active percentage as 100 minus idle.
        IntPtr ctrDa = Ctr(@"\PhysicalDisk(_Total)\% Idle Time");
        // First collection sets the baseline; rate counters need two collections, which is why
        // Main sleeps before the first sample.
        PdhCollectQueryData(PdhQ);

        // network byte deltas per adapter
        Dictionary<string, long[]> lastNet = new Dictionary<string, long[]>();
        // Measures the real interval between samples, so network rates stay right when an
        // iteration takes longer than planned.
        Stopwatch sw = Stopwatch.StartNew();
        // Zero marks "no sample yet"; the first pass then assumes a one-second interval.
        double lastT = 0;

        // Background reader thread: when ReadLine returns null because stdin closed, the whole
        // process exits after the loop.
        new Thread(delegate()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0) continue;
                // Exits at once, even while earlier commands are still running.
                if (line == "quit") { Environment.Exit(0); }
                // commands run off-thread so a slow one (recycle query, clean)
                // never stalls the 1 Hz stats. Requests carry "id|cmd [arg]";
                // the id rides back on the reply.
                string rid = null;
                int bar = line.IndexOf('|');
                // The id is split off only when '|' is past position 0, e.g. "7|dirsize C:\a"
                // gives id "7" and command "dirsize C:\a"; with no id the reply carries "id":null.
                if (bar > 0) { rid = line.Substring(0, bar); line = line.Substring(bar + 1); }
                // Each task captures its own copies of the command and id, so later lines cannot
                // change what an earlier task runs or replies to.
                string cmd = line, idCopy = rid;
                Task.Factory.StartNew(delegate()
                {
                    string json;
                    // A throwing command becomes an ok:false reply, so the reader always gets an
                    // answer for every id it sent.
                    try { json = Handle(cmd); }
                    catch (Exception e) { json = "{\"ok\":false,\"err\":" + Esc(e.Message) + "}"; }
                    Emit("{\"type\":\"reply\",\"id\":" + Esc(idCopy) + ",\"r\":" + json + "}");
                });
            }
            Environment.Exit(0);
        }) { IsBackground = true }.Start();

        Thread.Sleep(500); // let PDH counters prime

        while (true)
        {
            // Any exception discards the partly built line and emits a single type:error line
            // instead; the loop then carries on.
            try
            {
                double now = sw.Elapsed.TotalSeconds;
                // Real elapsed time, e.g. 1.4 when the previous iteration ran long, so byte deltas
                // are divided by the true interval.
                double dt = lastT == 0 ? 1.0 : (now - lastT);
                lastT = now;
                StringBuilder sb = new StringBuilder("{\"type\":\"live\"");

                // --- CPU
                PdhCollectQueryData(PdhQ);
                double usage = Val(ctrU); if (double.IsNaN(usage)) usage = Val(ctrT);
                // Clamped to 0–100, e.g. a reading of 112.4 is sent as 100; NaN passes through Min
                // and Max and is emitted as null.
                sb.Append(",\"cpu\":{\"usage\":").Append(N(Math.Min(100, Math.Max(0, usage))));
                double perf = Val(ctrPf);
                // Current clock is the base clock scaled by performance percent, e.g. 3000 MHz at
                // 115% gives 3450.
                double mhz = (baseMhz > 0 && !double.IsNaN(perf)) ? baseMhz * perf / 100.0 : double.NaN;
                sb.Append(",\"mhz\":").Append(N(mhz));
                sb.Append(",\"baseMhz\":").Append(N(baseMhz));
                // Instance names are "group,core", e.g. "0,10"; sorting by group*1000+core puts
                // "0,10" after "0,9" rather than in string order, and any name containing _Total
                // is dropped. A part that fails to parse counts as 0.
                var cores = Arr(ctrC).Where(kv => !kv.Key.Contains("_Total"))
                    .OrderBy(kv => { string[] p = kv.Key.Split(','); int a, b; int.TryParse(p[0], out a); int.TryParse(p.Length > 1 ? p[1] : "0", out b); return a * 1000 + b; });
                sb.Append(",\"cores\":[").Append(string.Join(",", cores.Select(kv => N(Math.Min(100, Math.Max(0, kv.Value)))))).Append("]}");

                // --- RAM
                MEMORYSTATUSEX ms = new MEMORYSTATUSEX(); GlobalMemoryStatusEx(ms);
                // Used is total minus available, and commitTotal is the page-file total minus its
                // available part, e.g. a 32 GB limit with 20 GB available gives 12 GB committed.
                sb.Append(",\"ram\":{\"total\":").Append(ms.ullTotalPhys)
                  .Append(",\"avail\":").Append(ms.ullAvailPhys)
                  .Append(",\"used\":").Append(ms.ullTotalPhys - ms.ullAvailPhys)
                  .Append(",\"load\":").Append(ms.dwMemoryLoad)
                  .Append(",\"commitTotal\":").Append(ms.ullTotalPageFile - ms.ullAvailPageFile)
                  .Append(",\"commitLimit\":").Append(ms.ullTotalPageFile).Append("}");

                PERFINFO pi;
                // When the call fails, the "sys" object is left out of the line entirely.
                if (GetPerformanceInfo(out pi, Marshal.SizeOf(typeof(PERFINFO))))
                    sb.Append(",\"sys\":{\"processes\":").Append(pi.ProcessCount)
                      .Append(",\"threads\":").Append(pi.ThreadCount)
                      .Append(",\"handles\":").Append(pi.HandleCount).Append("}");

                // --- network
                long rx = 0, tx = 0;
                List<string> adapters = new List<string>();
                foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Only adapters that are up and are neither loopback nor tunnel contribute to
                    // the totals or the list.
                    if (n.OperationalStatus != OperationalStatus.Up) continue;
                    if (n.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    if (n.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                    IPInterfaceStatistics st;
                    try { st = n.GetIPStatistics(); } catch { continue; }
                    long recv = st.BytesReceived, sent = st.BytesSent;
                    double dr = 0, dtx = 0;
                    long[] prev;
                    // An adapter seen for the first time reports a rate of 0; this pass only
                    // records its baseline.
                    if (lastNet.TryGetValue(n.Id, out prev))
                    {
                        // Rate is the byte delta over the interval, e.g. 5,000,000 to 6,500,000
                        // over 1.5 s gives 1,000,000 B/s; Max(0) turns a negative delta, as after
                        // a counter reset, into 0.
                        dr = Math.Max(0, (recv - prev[0]) / dt);
                        dtx = Math.Max(0, (sent - prev[1]) / dt);
                    }
                    // Baselines are keyed by adapter Id and kept across iterations, including for
                    // adapters that later disappear.
                    lastNet[n.Id] = new long[] { recv, sent };
                    // Totals are truncated to whole bytes per second.
                    rx += (long)dr; tx += (long)dtx;
                    string ip = null;
                    try
                    {
                        // Takes the first IPv4 address only; ip stays null when there is none or
                        // the lookup throws.
                        foreach (UnicastIPAddressInformation a in n.GetIPProperties().UnicastAddresses)
                            if (a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            { ip = a.Address.ToString(); break; }
                    }
                    catch { }
                    adapters.Add("{\"name\":" + Esc(n.Name) + ",\"desc\":" + Esc(n.Description) + ",\"type\":" + Esc(n.NetworkInterfaceType.ToString()) + ",\"speed\":" + n.Speed + ",\"ip\":" + (ip == null ? "null" : Esc(ip)) + ",\"rx\":" + N(dr) + ",\"tx\":" + N(dtx) + "}");
                }
                sb.Append(",\"net\":{\"rx\":").Append(rx).Append(",\"tx\":").Append(tx).Append(",\"adapters\":[")
                  .Append(string.Join(",", adapters)).Append("]}");

                // --- disk (physical, same counters as Task Manager)
                double act = Val(ctrDa);
                // Active is 100 minus idle after capping idle at 100, e.g. idle 87.5 gives 12.5;
                // an unavailable counter gives null.
                sb.Append(",\"disk\":{\"read\":").Append(N(Val(ctrDr))).Append(",\"write\":").Append(N(Val(ctrDw)))
                  .Append(",\"active\":").Append(N(double.IsNaN(act) ? double.NaN : Math.Max(0, 100 - Math.Min(100, act)))).Append("}");

                // --- foreground window (fullscreen detection for silent mode)
                try { sb.Append(",\"fg\":").Append(Fg()); } catch { }

                sb.Append(",\"uptime\":").Append(GetTickCount64() / 1000).Append("}");
                Emit(sb.ToString());
            }
            catch (Exception e) { Emit("{\"type\":\"error\",\"err\":" + Esc(e.Message) + "}"); }
            // The sleep follows the work, so the period is one second plus collection time, which
            // is why dt is measured.
            Thread.Sleep(1000);
        }
    }

    // ---------- commands ----------

    static string Handle(string line)
    {
        // Splits at the first space only, e.g. "clean age=24|%TEMP%" gives cmd "clean" and arg
        // "age=24|%TEMP%"; without a space the whole line is the command and arg is empty.
        string cmd = line, arg = "";
        int sp = line.IndexOf(' ');
        if (sp > 0) { cmd = line.Substring(0, sp); arg = line.Substring(sp + 1).Trim(); }

        switch (cmd)
        {
            case "ping": return "{\"ok\":true}";
            // Paths are separated by '|', and empty pieces are dropped.
            case "dirsize": return DirSizes(arg.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries));
            case "breakdown": return Breakdown(arg);
            case "recycle": return Recycle();
            case "emptyrecycle":
            {
                // Empties the bin of every drive, with these flags combined; besides 0, one
                // further result code is also reported as ok, and the raw code is returned either
                // way.
                int hr = SHEmptyRecycleBin(IntPtr.Zero, null, 0x0001 | 0x0002 | 0x0004);
                return "{\"ok\":" + (hr == 0 || hr == unchecked((int)0x8000FFFF) ? "true" : "false") + ",\"hr\":" + hr + "}";
            }
            case "clean": return Clean(arg.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries));
            case "procs": return Procs();
            default: return "{\"ok\":false,\"err\":\"unknown\"}";
        }
    }

    struct SizeRes { public long Bytes; public long Files; }
    /// <summary>
    /// Iterative walk with an explicit stack, so deep trees cannot overflow the call stack. Reparse
    /// points are skipped, so junctions and links are neither followed nor counted twice.
    /// Unreadable folders and entries are skipped silently, so totals cover only what could be
    /// read, and an invalid path gives zeros.
    /// </summary>
    static SizeRes Size(string path)
    {
        SizeRes r = new SizeRes();
        Stack<DirectoryInfo> stack = new Stack<DirectoryInfo>();
        try { stack.Push(new DirectoryInfo(path)); } catch { return r; }
        while (stack.Count > 0)
        {
            DirectoryInfo d = stack.Pop();
            IEnumerable<FileSystemInfo> ents;
            try { ents = d.EnumerateFileSystemInfos(); } catch { continue; }
            try
            {
                foreach (FileSystemInfo fs in ents)
                    try
                    {
                        if ((fs.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                        if ((fs.Attributes & FileAttributes.Directory) != 0) stack.Push((DirectoryInfo)fs);
                        else { r.Bytes += ((FileInfo)fs).Length; r.Files++; }
                    }
                    catch { }
            }
            catch { }
        }
        return r;
    }

    static string DirSizes(string[] paths)
    {
        string[] res = new string[paths.Length];
        // Each iteration writes only slot i, so results keep the input order without locking; the
        // reported path is the unexpanded input text.
        Parallel.For(0, paths.Length, delegate(int i)
        {
            string p = Environment.ExpandEnvironmentVariables(paths[i]);
            bool ex = Directory.Exists(p);
            SizeRes r = ex ? Size(p) : new SizeRes();
            res[i] = "{\"path\":" + Esc(paths[i]) + ",\"exists\":" + (ex ? "true" : "false") + ",\"bytes\":" + r.Bytes + ",\"files\":" + r.Files + "}";
        });
        return "{\"ok\":true,\"items\":[" + string.Join(",", res) + "]}";
    }

    /// <summary>
    /// Defaults to C:\ when no root is given. Loose files directly under the root are summed into
    /// rootFiles as a byte total, not a count; each top-level folder is then sized separately, and
    /// a failure listing the root returns ok:false.
    /// </summary>
    static string Breakdown(string root)
    {
        if (string.IsNullOrEmpty(root)) root = @"C:\";
        DirectoryInfo di = new DirectoryInfo(root);
        List<DirectoryInfo> dirs = new List<DirectoryInfo>();
        long loose = 0;
        try
        {
            foreach (FileSystemInfo fs in di.EnumerateFileSystemInfos())
            {
                if ((fs.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                if ((fs.Attributes & FileAttributes.Directory) != 0) dirs.Add((DirectoryInfo)fs);
                else { try { loose += ((FileInfo)fs).Length; } catch { } }
            }
        }
        catch (Exception e) { return "{\"ok\":false,\"err\":" + Esc(e.Message) + "}"; }
        string[] res = new string[dirs.Count];
        // At most six folders are sized at once.
        Parallel.For(0, dirs.Count, new ParallelOptions { MaxDegreeOfParallelism = 6 }, delegate(int i)
        {
            SizeRes r = Size(dirs[i].FullName);
            res[i] = "{\"name\":" + Esc(dirs[i].Name) + ",\"path\":" + Esc(dirs[i].FullName) + ",\"bytes\":" + r.Bytes + ",\"files\":" + r.Files + "}";
        });
        return "{\"ok\":true,\"root\":" + Esc(root) + ",\"rootFiles\":" + loose + ",\"items\":[" + string.Join(",", res) + "]}";
    }

    /// <summary>
    /// A null root path queries the bins of all drives; when the call fails, ok is false and bytes
    /// and items stay 0.
    /// </summary>
    static string Recycle()
    {
        SHQUERYRBINFO info = new SHQUERYRBINFO();
        info.cbSize = Marshal.SizeOf(typeof(SHQUERYRBINFO));
        int hr = SHQueryRecycleBin(null, ref info);
        return "{\"ok\":" + (hr == 0 ? "true" : "false") + ",\"bytes\":" + info.i64Size + ",\"items\":" + info.i64NumItems + "}";
    }

    /// <summary>
    /// Tokens are handled in order: "age=H" sets the cutoff for the folders that follow it, so
    /// "age=48|%TEMP%" deletes only files last written more than 48 hours ago, while a folder
    /// listed before any age token loses every file. A MaxValue cutoff means no age filter; an
    /// unparsable age leaves the cutoff unchanged.
    /// </summary>
    static string Clean(string[] paths)
    {
        long freed = 0; long del = 0, fail = 0; DateTime cutoff = DateTime.MaxValue;
        foreach (string raw in paths)
        {
            if (raw.StartsWith("age="))
            {
                double hours;
                if (double.TryParse(raw.Substring(4), System.Globalization.NumberStyles.Float, IC, out hours))
                    cutoff = DateTime.Now.AddHours(-hours);
                continue;
            }
            string p = Environment.ExpandEnvironmentVariables(raw);
            // Skips folders that do not exist and any expanded path shorter than 8 characters.
            if (!Directory.Exists(p) || p.Length < 8) continue;
            // Catches roots written with or without a trailing slash, e.g. "D:\" and "D:" both
            // equal their root "D:".
            if (Path.GetPathRoot(p).TrimEnd('\\') == p.TrimEnd('\\')) continue; // never a whole root
            DirectoryInfo di = new DirectoryInfo(p);
            foreach (FileInfo f in SafeFiles(di))
            {
                try
                {
                    if (cutoff != DateTime.MaxValue && f.LastWriteTime > cutoff) continue;
                    long len = f.Length;
                    // Clearing read-only first lets Delete succeed on such files.
                    if ((f.Attributes & FileAttributes.ReadOnly) != 0) f.Attributes = FileAttributes.Normal;
                    f.Delete();
                    // freed uses the length read before deletion; a file that throws at any step
                    // counts as failed instead.
                    freed += len; del++;
                }
                catch { fail++; }
            }
            // best-effort: delete emptied subdirs
            foreach (DirectoryInfo d in SafeDirs(di).OrderByDescending(x => x.FullName.Length))
                try { d.Delete(false); } catch { }
        }
        return "{\"ok\":true,\"freed\":" + freed + ",\"deleted\":" + del + ",\"failed\":" + fail + "}";
    }

    /// <summary>
    /// Lazy iterator; each folder's entries are read into an array before any are yielded, so Clean
    /// can delete them during the loop. Reparse points are skipped, so deletion never follows a
    /// junction out of the target tree.
    /// </summary>
    static IEnumerable<FileInfo> SafeFiles(DirectoryInfo root)
    {
        Stack<DirectoryInfo> st = new Stack<DirectoryInfo>(); st.Push(root);
        while (st.Count > 0)
        {
            DirectoryInfo d = st.Pop();
            FileSystemInfo[] ents;
            try { ents = d.GetFileSystemInfos(); } catch { continue; }
            foreach (FileSystemInfo fs in ents)
            {
                if ((fs.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                if ((fs.Attributes & FileAttributes.Directory) != 0) { st.Push((DirectoryInfo)fs); continue; }
                yield return (FileInfo)fs;
            }
        }
    }
    /// <summary>
    /// Collects every non-reparse subfolder below root (not root itself) before returning. Clean
    /// deletes them longest path first so children go before parents, and non-recursive Delete
    /// throws on any folder still holding files, leaving those folders in place.
    /// </summary>
    static IEnumerable<DirectoryInfo> SafeDirs(DirectoryInfo root)
    {
        Stack<DirectoryInfo> st = new Stack<DirectoryInfo>(); st.Push(root);
        List<DirectoryInfo> all = new List<DirectoryInfo>();
        while (st.Count > 0)
        {
            DirectoryInfo d = st.Pop();
            DirectoryInfo[] subs;
            try { subs = d.GetDirectories(); } catch { continue; }
            foreach (DirectoryInfo s in subs)
            {
                if ((s.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                all.Add(s); st.Push(s);
            }
        }
        return all;
    }

    /// <summary>
    /// Samples each process's CPU time twice, 700 ms apart. CPU percent is the delta divided by
    /// elapsed milliseconds and by core count, e.g. 350 ms over 700 ms on 4 cores gives 12.5;
    /// processes absent from the first pass, or whose time cannot be read, report -1.
    /// </summary>
    static string Procs()
    {
        Dictionary<int, TimeSpan> before = new Dictionary<int, TimeSpan>();
        Process[] ps = Process.GetProcesses();
        // First-pass Process objects are disposed as soon as their CPU time is read; only the
        // id-to-time map is kept.
        foreach (Process p in ps) try { before[p.Id] = p.TotalProcessorTime; } catch { } finally { p.Dispose(); }
        Stopwatch sw = Stopwatch.StartNew(); Thread.Sleep(700);
        double ms = sw.Elapsed.TotalMilliseconds, cores = Environment.ProcessorCount;
        List<string> outp = new List<string>();
        foreach (Process p in Process.GetProcesses())
        {
            try
            {
                double cpu = -1; TimeSpan b;
                try { if (before.TryGetValue(p.Id, out b)) cpu = (p.TotalProcessorTime - b).TotalMilliseconds / ms / cores * 100.0; } catch { }
                string path = null, desc = null;
                // When MainModule throws, path and desc stay null and the process is still listed.
                try { path = p.MainModule.FileName; desc = p.MainModule.FileVersionInfo.FileDescription; } catch { }
                // A failure reading any other property drops that process from the list.
                outp.Add("{\"pid\":" + p.Id + ",\"name\":" + Esc(p.ProcessName) + ",\"mem\":" + p.WorkingSet64 + ",\"priv\":" + p.PrivateMemorySize64 + ",\"cpu\":" + N(cpu) + ",\"session\":" + p.SessionId + ",\"title\":" + Esc(p.MainWindowTitle) + ",\"path\":" + Esc(path) + ",\"desc\":" + Esc(desc) + "}");
            }
            catch { }
            finally { p.Dispose(); }
        }
        return "{\"ok\":true,\"items\":[" + string.Join(",", outp) + "]}";
    }
}
