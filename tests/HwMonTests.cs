/*
 * Each test builds a made-up sysfs tree in the constructor and points hwmon at it through
 * HWMON_ROOT. The tree has an nct6775 chip with a temperature, a fan input and two pwm controls, a
 * coretemp chip and an amdgpu chip with one pwm. The tests run hwmon through the Proc helpers as a
 * stream, as one-shot commands and in --guard mode. They check the JSON it writes, the pwm files
 * it changes and the state file. xUnit makes a new instance for each test, so every test starts
 * from the same tree and with no state file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

// Runs hwmon over a made-up hwmon sysfs tree; fans-manual.txt is put back as it was found.
public class HwMonTests : IDisposable
{
    static readonly string StateFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Centre PC", "fans-manual.txt");
    readonly string saved, root = Proc.TempDir(), env;

    public HwMonTests()
    {
        // Any existing record is kept aside and removed, so a test sees only the fans it sets;
        // Dispose writes it back.
        saved = File.Exists(StateFile) ? File.ReadAllText(StateFile) : null;
        if (saved != null) File.Delete(StateFile);
        env = "HWMON_ROOT=" + root;
        // nct6775 is not a CPU, GPU or storage name, so it lands under the motherboard, and its
        // pwm1 and pwm2 become fans 0 and 1. Both start with enable 2, which is automatic mode.
        Chip("hwmon0", "nct6775", "temp1_input=41000", "temp1_label=SYSTIN", "fan1_input=950",
            "pwm1=128", "pwm1_enable=2", "pwm2=255", "pwm2_enable=2");
        Chip("hwmon1", "coretemp", "temp1_input=55000");
        Chip("hwmon2", "amdgpu", "pwm1=100", "pwm1_enable=2");
    }

    public void Dispose()
    {
        if (saved != null) File.WriteAllText(StateFile, saved);
        else if (File.Exists(StateFile)) File.Delete(StateFile);
        Directory.Delete(root, true);
    }

    void Chip(string dir, string name, params string[] files)
    {
        Directory.CreateDirectory(Path.Combine(root, dir));
        foreach (string f in new[] { "name=" + name }.Concat(files))
            File.WriteAllText(Path.Combine(root, dir, f.Split('=')[0]), f.Split('=')[1] + "\n");
    }

    string Sys(string file) { return File.ReadAllText(Path.Combine(root, "hwmon0", file)).Trim(); }
    string State() { return File.Exists(StateFile) ? File.ReadAllText(StateFile).Trim() : ""; }

    static double? Sensor(JsonElement hw, string chip, string sensor)
    {
        var s = hw.GetProperty("hw").EnumerateArray().Single(h => h.GetProperty("name").GetString() == chip)
            .GetProperty("sensors").EnumerateArray().Single(x => x.GetProperty("name").GetString() == sensor);
        // A sensor whose file could not be parsed is written as null, which maps to a null here.
        return s.GetProperty("value").ValueKind == JsonValueKind.Null ? (double?)null : s.GetProperty("value").GetDouble();
    }

    // whether one of the next few lines of the stream shows it; a line may have been made just before
    static bool Soon(Process p, Func<JsonElement, bool> shows)
    {
        // A snapshot may have been written before the file changed, so up to three lines are read.
        for (int i = 0; i < 3; i++) if (shows(Proc.Next(p, "hw"))) return true;
        return false;
    }

    [Fact]
    public void StreamsSensorsAndSetsFans()
    {
        using (var p = Proc.Start("hwmon", "", env))
        {
            var hw = Proc.Next(p, "hw");
            // 41000 millidegrees divided by 1000 gives 41, and the fan has no label file, so it is
            // named "Fan #1".
            Assert.Equal(41, Sensor(hw, "nct6775", "SYSTIN"));
            Assert.Equal(950, Sensor(hw, "nct6775", "Fan #1"));
            Assert.Equal(55, Sensor(hw, "coretemp", "Temperature #1"));
            Assert.Equal("Cpu", hw.GetProperty("hw").EnumerateArray().Single(h => h.GetProperty("name").GetString() == "coretemp").GetProperty("type").GetString());
            // the fans are the motherboard's controls only, not the GPU's
            var fans = hw.GetProperty("fans");
            // Only nct6775's two pwm controls count; amdgpu's pwm1 sits under the GPU.
            Assert.Equal(2, fans.GetArrayLength());
            Assert.Equal("Default", fans[0].GetProperty("mode").GetString());

            File.WriteAllText(Path.Combine(root, "hwmon0", "temp1_input"), "45000\n");
            Assert.True(Soon(p, h => Sensor(h, "nct6775", "SYSTIN") == 45));

            p.StandardInput.WriteLine("1|fan 0 40");
            Assert.True(Proc.Next(p, "reply").GetProperty("r").GetProperty("ok").GetBoolean());
            // 40 % times 2.55 is 102, and enable 1 marks software control.
            Assert.Equal("102", Sys("pwm1"));
            Assert.Equal("1", Sys("pwm1_enable"));
            Assert.Equal("0 40", State());
            Assert.True(Soon(p, h => h.GetProperty("fans")[0].GetProperty("mode").GetString() == "Software"));

            p.StandardInput.WriteLine("2|fan 0 bios");
            Assert.True(Proc.Next(p, "reply").GetProperty("r").GetProperty("ok").GetBoolean());
            // The recorded 40 is forced first, then control is handed back with enable 2, and the
            // record is dropped.
            Assert.Equal("2", Sys("pwm1_enable"));
            Assert.Equal("", State());

            // Only fans 0 and 1 exist, so this fails, and the id still comes back as the string
            // "3".
            p.StandardInput.WriteLine("3|fan 2 50");
            var r = Proc.Next(p, "reply");
            Assert.Equal("3", r.GetProperty("id").GetString());
            Assert.False(r.GetProperty("r").GetProperty("ok").GetBoolean());
            // the HUD going away closes stdin, and hwmon ends with it
            p.StandardInput.Close();
            Proc.Exits(p);
        }
    }

    [Fact]
    public void OneShotCommands()
    {
        Assert.True(Proc.Once("hwmon", "ping", env).GetProperty("ok").GetBoolean());
        Assert.Equal("unknown", Proc.Once("hwmon", "bogus", env).GetProperty("err").GetString());
        Assert.True(Proc.Once("hwmon", "fan 1 20", env).GetProperty("ok").GetBoolean());
        // 20 × 2.55 = 51.
        Assert.Equal("51", Sys("pwm2"));
        Assert.Equal("1 20", State());
        // 120 is out of range, so the pwm and the record stay as they were.
        var bad = Proc.Once("hwmon", "fan 1 120", env);
        Assert.False(bad.GetProperty("ok").GetBoolean());
        Assert.False(string.IsNullOrEmpty(bad.GetProperty("err").GetString()));
        Assert.Equal("51", Sys("pwm2"));
        Assert.Equal("1 20", State());
    }

    [Fact]
    public void GuardHandsFansBackAfterTheHudEnds()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StateFile));
        // Fan 1 is recorded and left in software mode, beside a fan 7 that does not exist.
        File.WriteAllText(StateFile, "1 20\n7 50\n");
        File.WriteAllText(Path.Combine(root, "hwmon0", "pwm2_enable"), "1\n");
        // The short sleep process gives guard a pid that ends within a second.
        using (var hud = Process.Start("sleep", "1"))
        using (var g = Proc.Start("hwmon", "--guard " + hud.Id, env))
        {
            Proc.Exits(g);
            Assert.True(hud.HasExited);
        }
        Assert.Equal("2", Sys("pwm2_enable"));
        // fan 7 does not exist, so only it stays for a later guard
        Assert.Equal("7 50", State());
        string log = File.ReadAllLines(Path.Combine(Path.GetTempPath(), "centre-pc-hwmon-guard.log")).Last();
        Assert.EndsWith("guard restored 1,7 FAILED 7", log);
    }
}
