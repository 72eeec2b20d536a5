/*
 * Launches a built program with redirected input and output and extra environment variables, and
 * reads its output as one JSON document per line. Once reads a single line, then requires exit
 * code 0 within 10 seconds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Xunit;

// Starts sysmon or hwmon from their build output, as the HUD does, and reads their JSON lines.
static class Proc
{
    public static Process Start(string program, string args, params string[] env)
    {
        // this test runs from tests/bin/CONFIG/TFM; each program is in PROGRAM/bin/CONFIG/TFM
        var tfm = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
        // Four parents up from the TFM directory is the repository root, so
        // root/tests/bin/Debug/net8.0 gives root.
        string root = tfm.Parent.Parent.Parent.Parent.FullName;
        var si = new ProcessStartInfo(Path.Combine(root, program, "bin", tfm.Parent.Name, tfm.Name, program), args);
        si.RedirectStandardInput = si.RedirectStandardOutput = true;
        si.UseShellExecute = false;
        // Each entry is split at its first '=', so "A=b=c" sets A to "b=c"; an entry without '='
        // throws.
        foreach (string kv in env) si.Environment[kv.Substring(0, kv.IndexOf('='))] = kv.Substring(kv.IndexOf('=') + 1);
        return Process.Start(si);
    }

    public static JsonElement Line(Process p)
    {
        var t = p.StandardOutput.ReadLineAsync();
        // Fails the test instead of hanging when the program writes nothing.
        Assert.True(t.Wait(15000), "no line from " + p.StartInfo.FileName);
        // A null result means the output stream ended.
        Assert.NotNull(t.Result);
        return JsonDocument.Parse(t.Result).RootElement;
    }

    // the next line of the given type, skipping the stream's others
    public static JsonElement Next(Process p, string type)
    {
        // Gives up after ten lines, so a stream of other types cannot loop forever.
        for (int i = 0; i < 10; i++)
        {
            var j = Line(p);
            if (j.GetProperty("type").GetString() == type) return j;
        }
        throw new Exception("no " + type + " line");
    }

    public static void Exits(Process p)
    {
        Assert.True(p.WaitForExit(10000), p.StartInfo.FileName + " did not exit");
        Assert.Equal(0, p.ExitCode);
    }

    public static JsonElement Once(string program, string args, params string[] env)
    {
        using (var p = Start(program, args, env))
        {
            var j = Line(p);
            Exits(p);
            return j;
        }
    }

    public static string TempDir()
    {
        string d = Path.Combine(Path.GetTempPath(), "hudtest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }
}
