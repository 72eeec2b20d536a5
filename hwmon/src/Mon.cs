/*
 * Opens all hardware, then either answers the command given in the arguments and returns, or runs
 * two loops: a background thread reads "id|cmd" lines from stdin and handles each on a pool task,
 * while the main thread writes a snapshot each second. Fan commands change a control through Hw
 * and update the recorded manual values in State while holding a named mutex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LibreHardwareMonitor.Hardware;

// The HUD's instance: one JSON line a second with every sensor and fan, and commands on stdin as
// "id|cmd [arg]" (or once from the arguments), the same protocol as sysmon.
static class Mon
{
    static readonly object OutLock = new object();
    static void Emit(string s)
    {
        // Replies come from pool tasks while snapshots come from the main thread, so the lock
        // keeps each JSON line whole, and the flush lets the reader see it at once.
        lock (OutLock) { Console.Out.WriteLine(s); Console.Out.Flush(); }
    }

    public static void Run(string[] args)
    {
        Hw.Open(true);
        // The arguments are joined, so "fan 1 20" passed as three arguments is one command, and
        // the bare result is written without the reply wrapper.
        if (args.Length > 0) { Emit(Handle(string.Join(" ", args))); return; }

        new Thread(delegate()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0) continue;
                if (line == "quit") { Environment.Exit(0); }
                string rid = null;
                int bar = line.IndexOf('|');
                // "a7|ping" gives id "a7" and command "ping"; a line with no bar, or one starting
                // with it, is taken whole as the command and is answered with a null id.
                if (bar > 0) { rid = line.Substring(0, bar); line = line.Substring(bar + 1); }
                // line is declared outside the loop and reassigned on each pass, so the task
                // captures these copies instead.
                string cmd = line, idCopy = rid;
                // Each command runs on its own task, so a fan command waiting on the mutex does
                // not stop stdin from being read; replies may arrive out of order and are matched
                // by id.
                Task.Factory.StartNew(delegate()
                {
                    Emit("{\"type\":\"reply\",\"id\":" + Esc(idCopy) + ",\"r\":" + Handle(cmd) + "}");
                });
            }
            // Stdin closing ends the whole process, snapshot loop included.
            Environment.Exit(0);
        }) { IsBackground = true }.Start();

        while (true)
        {
            try { Emit(Live()); }
            catch (Exception e) { Emit("{\"type\":\"error\",\"err\":" + Esc(e.Message) + "}"); }
            Thread.Sleep(1000);
        }
    }

    static string Live()
    {
        var hw = new List<string>();
        foreach (IHardware h in Hw.PC.Hardware.SelectMany(h => new[] { h }.Concat(h.SubHardware)))
        {
            h.Update();
            hw.Add("{\"name\":" + Esc(h.Name) + ",\"type\":" + Esc(h.HardwareType.ToString()) + ",\"sensors\":["
                + string.Join(",", h.Sensors.Select(s => "{\"name\":" + Esc(s.Name) + ",\"type\":" + Esc(s.SensorType.ToString()) + ",\"value\":" + N(s.Value) + "}")) + "]}");
        }
        // A fan's index is its place in Hw.Fans, the same N that "fan N" takes.
        var fans = Hw.Fans.Select((s, i) => "{\"index\":" + i + ",\"name\":" + Esc(s.Name) + ",\"mode\":" + Esc(s.Control.ControlMode.ToString()) + ",\"value\":" + N(s.Value) + "}");
        return "{\"type\":\"hw\",\"hw\":[" + string.Join(",", hw) + "],\"fans\":[" + string.Join(",", fans) + "]}";
    }

    static string Handle(string line)
    {
        try
        {
            string[] p = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (p[0])
            {
                case "ping": return "{\"ok\":true}";
                case "fan": return Fan(p);
                default: return "{\"ok\":false,\"err\":\"unknown\"}";
            }
        }
        catch (Exception e) { return "{\"ok\":false,\"err\":" + Esc(e.Message) + "}"; }
    }

    // "fan N P" sets fan N to P % and records it; "fan N bios" hands it back. Both hold the mutex
    // that Guard takes, so the two never write the fans or the list at once.
    static string Fan(string[] p)
    {
        // With fewer than three words, p[1] or p[2] throws, and Handle turns that into an error
        // reply.
        int n = int.Parse(p[1], HwMon.IC);
        if (n < 0 || n >= Hw.Fans.Count) throw new ArgumentException("no fan " + n);
        bool bios = p[2] == "bios";
        int v = bios ? 0 : int.Parse(p[2], HwMon.IC);
        var m = new Mutex(false, "Global\\CentrePC_HwMon_Fans");
        // An abandoned mutex is still acquired by this thread, so its exception is ignored.
        try { m.WaitOne(20000); } catch (AbandonedMutexException) { }
        try
        {
            var d = State.Load();
            bool ok = true;
            if (bios)
            {
                float? now = Hw.Fans[n].Value;
                // The value forced before handing back is the recorded percent, or else the
                // current reading rounded: 40 recorded gives 40, and nothing recorded with 49.6
                // read gives 50.
                if (!d.TryGetValue(n, out v)) v = (int)Math.Round(now ?? 0);
                ok = Hw.ForceBios(n, v);
                d.Remove(n);
            }
            else
            {
                // If the control rejects the value, it throws before d changes, so nothing is
                // saved.
                Hw.Fans[n].Control.SetSoftware(v);
                d[n] = v;
            }
            State.Save(d);
            return "{\"ok\":" + (ok ? "true" : "false") + "}";
        }
        finally { try { m.ReleaseMutex(); } catch { } m.Dispose(); }
    }

    static string N(float? v)
    {
        // Null and NaN become JSON null; otherwise the value is kept to two decimals, so 45.678 is
        // written as 45.68.
        return v == null || float.IsNaN(v.Value) ? "null" : Math.Round(v.Value, 2).ToString(HwMon.IC);
    }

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
}
