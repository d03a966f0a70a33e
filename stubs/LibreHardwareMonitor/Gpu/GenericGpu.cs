// Stand-in for the LibreHardwareMonitor library: a GPU found as a /sys/class/hwmon chip (amdgpu,
// radeon, nouveau, i915, xe), whose DeviceId is its PCI identity in Windows' device-instance form.
using System;
using System.IO;

namespace LibreHardwareMonitor.Hardware.Gpu
{
    public class GenericGpu : IHardware
    {
        private readonly HwmonChip _chip;
        private readonly string _uevent;

        internal GenericGpu(HwmonChip chip)
        {
            _chip = chip;
            // The device's PCI identity does not change while it is open, so its uevent is read once.
            _uevent = ReadDevice("uevent") ?? "";
            HardwareType = chip.Name == "nouveau" ? HardwareType.GpuNvidia : chip.Name == "amdgpu" || chip.Name == "radeon" ? HardwareType.GpuAmd : HardwareType.GpuIntel;
            Name = chip.Name + " " + (Uevent("PCI_SLOT_NAME") ?? chip.Folder);
        }

        public HardwareType HardwareType { get; private set; }
        public string Name { get; private set; }
        public Identifier Identifier { get { return _chip.Owner; } }
        public ISensor[] Sensors { get { return _chip.Sensors.ToArray(); } }
        public IHardware[] SubHardware { get { return new IHardware[0]; } }

        /// <summary>
        /// Such as PCI\VEN_1002&amp;DEV_73BF&amp;SUBSYS_0E3A1002&amp;REV_C1\0000&amp;03&amp;00&amp;0, from the
        /// device's uevent and revision files; throws when the chip has no PCI device.
        /// </summary>
        public string DeviceId
        {
            get
            {
                string id = Uevent("PCI_ID");
                string subsystem = Uevent("PCI_SUBSYS_ID");
                string slot = Uevent("PCI_SLOT_NAME");
                if (id == null || slot == null)
                {
                    throw new InvalidOperationException("The GPU has no PCI identity.");
                }
                string[] device = id.Split(':');
                string text = @"PCI\VEN_" + device[0] + "&DEV_" + device[1];
                if (subsystem != null)
                {
                    string[] sub = subsystem.Split(':');
                    text += "&SUBSYS_" + sub[1] + sub[0];
                }
                string revision = ReadDevice("revision");
                if (revision != null && revision.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                {
                    text += "&REV_" + revision.Substring(2);
                }
                return (text + @"\" + slot.Replace(':', '&').Replace('.', '&')).ToUpperInvariant();
            }
        }

        public void Update()
        {
            foreach (FileSensor sensor in _chip.Sensors)
            {
                sensor.Update();
            }
        }

        private string Uevent(string key)
        {
            foreach (string line in _uevent.Split('\n'))
            {
                if (line.StartsWith(key + "=", StringComparison.Ordinal))
                {
                    return line.Substring(key.Length + 1).Trim();
                }
            }
            return null;
        }

        private string ReadDevice(string file)
        {
            return SystemFiles.ReadText(Path.Combine(_chip.Directory, "device", file));
        }
    }
}
