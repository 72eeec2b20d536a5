/*
 * These tests run sysmon through the Proc helpers. Most calls are one-shot, with a command as the
 * argument and sometimes an environment variable; one test reads the live stream. Each file test
 * builds its own temporary tree and checks the JSON reply against sizes it chose, then deletes the
 * tree. The tests cover dispatch, folder sizes, breakdown, cleaning, the process list, the trash
 * and the live stats.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

public class SysMonTests
{
    static string Write(string dir, string name, int bytes)
    {
        string f = Path.Combine(dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(f));
        // The file holds that many zero bytes, so the sizes checked below are sums of these
        // lengths.
        File.WriteAllBytes(f, new byte[bytes]);
        return f;
    }

    [Fact]
    public void OneShotDispatch()
    {
        Assert.True(Proc.Once("sysmon", "ping").GetProperty("ok").GetBoolean());
        var u = Proc.Once("sysmon", "bogus arg");
        Assert.False(u.GetProperty("ok").GetBoolean());
        Assert.Equal("unknown", u.GetProperty("err").GetString());
        // without a root, breakdown asks for C:\, which this host lacks
        var b = Proc.Once("sysmon", "breakdown");
        Assert.False(b.GetProperty("ok").GetBoolean());
        Assert.False(string.IsNullOrEmpty(b.GetProperty("err").GetString()));
    }

    [Fact]
    public void DirSizeExpandsAndEchoesPaths()
    {
        string d = Proc.TempDir();
        Write(d, "a", 3); Write(d, "x/y/b", 5);
        // Paths are separated by '|'. %HUDTEST% is expected to expand through the variable given,
        // yet come back as written, with 3 + 5 = 8 bytes in 2 files counted through the
        // subfolders; the second path does not exist.
        var items = Proc.Once("sysmon", "dirsize %HUDTEST%|" + d + "/missing", "HUDTEST=" + d).GetProperty("items");
        Assert.Equal(2, items.GetArrayLength());
        Assert.Equal("%HUDTEST%", items[0].GetProperty("path").GetString());
        Assert.True(items[0].GetProperty("exists").GetBoolean());
        Assert.Equal(8, items[0].GetProperty("bytes").GetInt64());
        Assert.Equal(2, items[0].GetProperty("files").GetInt64());
        Assert.False(items[1].GetProperty("exists").GetBoolean());
        Directory.Delete(d, true);
    }

    [Fact]
    public void BreakdownSizesTopFolders()
    {
        string d = Proc.TempDir();
        // loose gives rootFiles 2, a counts 4 + 6 = 10 with its nested b, c counts 1, and only the
        // two top folders are listed.
        Write(d, "loose", 2); Write(d, "a/f", 4); Write(d, "a/b/g", 6); Write(d, "c/h", 1);
        var r = Proc.Once("sysmon", "breakdown " + d);
        Assert.Equal(2, r.GetProperty("rootFiles").GetInt64());
        var items = r.GetProperty("items").EnumerateArray().ToDictionary(i => i.GetProperty("name").GetString(), i => i.GetProperty("bytes").GetInt64());
        Assert.Equal(10, items["a"]);
        Assert.Equal(1, items["c"]);
        Assert.Equal(2, items.Count);
        Directory.Delete(d, true);
    }

    [Fact]
    public void CleanHonoursAgeAndRefusesShortPaths()
    {
        string d = Proc.TempDir();
        string old = Write(d, "old", 7), fresh = Write(d, "sub/deep/new", 3);
        // With age=2 only the three-hour-old file is expected to go, freeing its 7 bytes, while
        // the new one stays.
        File.SetLastWriteTime(old, DateTime.Now.AddHours(-3));
        var r = Proc.Once("sysmon", "clean age=2|" + d);
        Assert.Equal(1, r.GetProperty("deleted").GetInt64());
        Assert.Equal(7, r.GetProperty("freed").GetInt64());
        Assert.True(File.Exists(fresh));
        // without age= every file goes, and the emptied folders with them
        r = Proc.Once("sysmon", "clean " + d);
        // Only the 3-byte new file is left by now, so one deletion is expected.
        Assert.Equal(1, r.GetProperty("deleted").GetInt64());
        Assert.Empty(Directory.GetFileSystemEntries(d));
        // A non-recursive delete succeeds only on an empty folder, which checks the emptying
        // again.
        Directory.Delete(d);

        string shortDir = "/tmp/hc"; // 7 characters
        string kept = Write(shortDir, "f", 1);
        // Cleaning is expected to delete nothing under this short path.
        Assert.Equal(0, Proc.Once("sysmon", "clean " + shortDir).GetProperty("deleted").GetInt64());
        Assert.True(File.Exists(kept));
        Directory.Delete(shortDir, true);
    }

    [Fact]
    public void ProcsListsThisProcess()
    {
        var items = Proc.Once("sysmon", "procs").GetProperty("items").EnumerateArray().ToList();
        // Single also checks that this process appears exactly once.
        var me = items.Single(i => i.GetProperty("pid").GetInt32() == Environment.ProcessId);
        Assert.Equal(Process.GetCurrentProcess().ProcessName, me.GetProperty("name").GetString());
        Assert.True(me.GetProperty("mem").GetInt64() > 0);
        Assert.Equal(JsonValueKind.Number, me.GetProperty("cpu").ValueKind);
    }

    [Fact]
    public void RecycleBinIsTheTrash()
    {
        string d = Proc.TempDir(), xdg = "XDG_DATA_HOME=" + d;
        Write(d, "Trash/files/a", 5); Write(d, "Trash/files/dir/b", 6); Write(d, "Trash/info/a.trashinfo", 1);
        var r = Proc.Once("sysmon", "recycle", xdg);
        // 5 + 6 = 11 bytes from files/; the 1-byte .trashinfo is not counted.
        Assert.Equal(11, r.GetProperty("bytes").GetInt64());
        Assert.Equal(2, r.GetProperty("items").GetInt64());
        Assert.True(Proc.Once("sysmon", "emptyrecycle", xdg).GetProperty("ok").GetBoolean());
        Assert.False(Directory.Exists(Path.Combine(d, "Trash/files/dir")));
        Assert.False(File.Exists(Path.Combine(d, "Trash/info/a.trashinfo")));
        // an empty bin answers E_UNEXPECTED, which counts as done
        Assert.True(Proc.Once("sysmon", "emptyrecycle", xdg).GetProperty("ok").GetBoolean());
        Assert.Equal(0, Proc.Once("sysmon", "recycle", xdg).GetProperty("items").GetInt64());
        Directory.Delete(d, true);
    }

    [Fact]
    public void StreamsLiveStatsAndAnswersCommands()
    {
        // DISPLAY is set empty, and the test then expects fg to be null.
        using (var p = Proc.Start("sysmon", "", "DISPLAY="))
        {
            var live = Proc.Next(p, "live");
            var cpu = live.GetProperty("cpu");
            double usage = cpu.GetProperty("usage").GetDouble();
            Assert.InRange(usage, 0, 100);
            // One entry is expected per logical processor.
            Assert.Equal(Environment.ProcessorCount, cpu.GetProperty("cores").GetArrayLength());
            var ram = live.GetProperty("ram");
            Assert.InRange(ram.GetProperty("avail").GetInt64(), 1, ram.GetProperty("total").GetInt64());
            Assert.True(live.GetProperty("sys").GetProperty("processes").GetInt32() > 1);
            Assert.True(live.GetProperty("sys").GetProperty("threads").GetInt32() > 1);
            Assert.Equal(JsonValueKind.Array, live.GetProperty("net").GetProperty("adapters").ValueKind);
            Assert.InRange(live.GetProperty("disk").GetProperty("active").GetDouble(), 0, 100);
            Assert.Equal(JsonValueKind.Null, live.GetProperty("fg").ValueKind);
            Assert.True(live.GetProperty("uptime").GetInt64() > 0);

            p.StandardInput.WriteLine("a7|ping");
            var reply = Proc.Next(p, "reply");
            Assert.Equal("a7", reply.GetProperty("id").GetString());
            Assert.True(reply.GetProperty("r").GetProperty("ok").GetBoolean());
            // quit is expected to end the process without closing stdin.
            p.StandardInput.WriteLine("quit");
            Proc.Exits(p);
        }
    }
}
