using System.Collections.Generic;
using System.Linq;
using LibreHardwareMonitor.Hardware;

// The opened hardware and its fans. A fan's index is its place among the motherboard's controls,
// the same whether the other hardware is opened or not, so the HUD, fans-manual.txt and Guard
// mean the same fan by it.
static class Hw
{
    public static Computer PC;
    public static List<ISensor> Fans = new List<ISensor>();

    public static void Open(bool all)
    {
        PC = new Computer { IsMotherboardEnabled = true, IsCpuEnabled = all, IsGpuEnabled = all, IsMemoryEnabled = all, IsStorageEnabled = all };
        PC.Open();
        Fans = PC.Hardware.Where(h => h.HardwareType == HardwareType.Motherboard).SelectMany(h => h.SubHardware)
            .SelectMany(s => { s.Update(); return s.Sensors; })
            .Where(s => s.SensorType == SensorType.Control && s.Control != null).ToList();
    }

    // The fan is set to the value first, so the library takes it as its own, then handed back.
    public static bool ForceBios(int index, int value)
    {
        if (index < 0 || index >= Fans.Count) return false;
        IControl c = Fans[index].Control;
        c.SetSoftware(value);
        c.SetDefault();
        return c.ControlMode == ControlMode.Default;
    }
}
