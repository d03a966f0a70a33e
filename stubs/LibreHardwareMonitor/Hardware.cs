// Stand-in for the LibreHardwareMonitor library: the hardware and sensor types that the sensor
// helper uses, filled from Linux's /proc and /sys/class/hwmon.
using System;
using System.Collections.Generic;

namespace LibreHardwareMonitor.Hardware
{
    /// <summary>
    /// This stub has only these eight sensor types, while LibreHardwareMonitor defines more, such
    /// as Current and Frequency.
    /// </summary>
    public enum SensorType
    {
        Voltage,
        Clock,
        Temperature,
        Load,
        Fan,
        Power,
        Data,
        SmallData
    }

    /// <summary>
    /// LibreHardwareMonitor also has hardware types this stub lacks, such as Memory and Storage.
    /// </summary>
    public enum HardwareType
    {
        Motherboard,
        SuperIO,
        Cpu,
        GpuNvidia,
        GpuAmd,
        GpuIntel
    }

    /// <summary>
    /// A slash-separated path that names a hardware node or sensor, such as "/cpu/0/load/0".
    /// </summary>
    public sealed class Identifier
    {
        private readonly string _path;

        public Identifier(params string[] parts)
        {
            _path = "/" + string.Join("/", parts);
        }

        public override string ToString()
        {
            return _path;
        }
    }

    public interface ISensor
    {
        string Name { get; }
        SensorType SensorType { get; }
        float? Value { get; }
        Identifier Identifier { get; }
    }

    public interface IHardware
    {
        HardwareType HardwareType { get; }
        string Name { get; }
        Identifier Identifier { get; }
        void Update();
        ISensor[] Sensors { get; }
        IHardware[] SubHardware { get; }
    }

    /// <summary>
    /// The machine's CPU, GPU and motherboard nodes, found when Open is called.
    /// </summary>
    public class Computer
    {
        private readonly List<IHardware> _hardware = new List<IHardware>();

        /// <summary>
        /// These flags are read only by Open in this stub, and IsControllerEnabled is never read.
        /// In LibreHardwareMonitor, changing a flag while the computer is open adds or removes that
        /// hardware at once.
        /// </summary>
        public bool IsCpuEnabled { get; set; }
        public bool IsGpuEnabled { get; set; }
        public bool IsMotherboardEnabled { get; set; }
        public bool IsControllerEnabled { get; set; }

        public IList<IHardware> Hardware
        {
            get { return _hardware.AsReadOnly(); }
        }

        public void Open()
        {
            _hardware.Clear();
            var cpuChips = new List<HwmonChip>();
            var superIo = new List<IHardware>();
            foreach (HwmonChip chip in HwmonChip.FindAll())
            {
                if (chip.Kind == HwmonChip.ChipKind.Cpu)
                {
                    cpuChips.Add(chip);
                }
                else if (chip.Kind == HwmonChip.ChipKind.Gpu)
                {
                    if (IsGpuEnabled)
                    {
                        _hardware.Add(new Gpu.GenericGpu(chip));
                    }
                }
                else
                {
                    superIo.Add(new SensorNode(HardwareType.SuperIO, chip.Name, chip.Owner, chip.Sensors, null, null));
                }
            }
            if (IsCpuEnabled)
            {
                _hardware.Insert(0, CpuNode.Create(cpuChips));
            }
            if (IsMotherboardEnabled)
            {
                string board = SystemFiles.ReadText("sys/class/dmi/id/board_name");
                _hardware.Add(new SensorNode(HardwareType.Motherboard, string.IsNullOrEmpty(board) ? "Motherboard" : board, new Identifier("motherboard"), new List<FileSensor>(), superIo, null));
            }
        }

        /// <summary>
        /// This stub only empties the list. In LibreHardwareMonitor, Close also closes each
        /// hardware item and releases the drivers it loaded.
        /// </summary>
        public void Close()
        {
            _hardware.Clear();
        }
    }

    /// <summary>
    /// One hardware node whose sensors read their files again on each Update.
    /// </summary>
    internal sealed class SensorNode : IHardware
    {
        private readonly List<FileSensor> _sensors;
        private readonly IHardware[] _subHardware;
        private readonly Action _beforeUpdate;

        internal SensorNode(HardwareType type, string name, Identifier identifier, List<FileSensor> sensors, List<IHardware> subHardware, Action beforeUpdate)
        {
            HardwareType = type;
            Name = name;
            Identifier = identifier;
            _sensors = sensors;
            _subHardware = subHardware == null ? new IHardware[0] : subHardware.ToArray();
            _beforeUpdate = beforeUpdate;
        }

        public HardwareType HardwareType { get; private set; }
        public string Name { get; private set; }
        public Identifier Identifier { get; private set; }
        public ISensor[] Sensors { get { return _sensors.ToArray(); } }
        public IHardware[] SubHardware { get { return _subHardware; } }

        public void Update()
        {
            if (_beforeUpdate != null)
            {
                _beforeUpdate();
            }
            foreach (FileSensor sensor in _sensors)
            {
                sensor.Update();
            }
        }
    }

    /// <summary>
    /// A sensor whose value comes from a reader function; a reader that fails leaves no value.
    /// </summary>
    internal sealed class FileSensor : ISensor
    {
        private readonly Func<float?> _read;

        internal FileSensor(string name, SensorType type, Identifier identifier, Func<float?> read)
        {
            Name = name;
            SensorType = type;
            Identifier = identifier;
            _read = read;
        }

        public string Name { get; private set; }
        public SensorType SensorType { get; private set; }
        public float? Value { get; private set; }
        public Identifier Identifier { get; private set; }

        internal void Update()
        {
            try
            {
                Value = _read();
            }
            catch (Exception exception) when (exception is System.IO.IOException || exception is FormatException || exception is UnauthorizedAccessException)
            {
                Value = null;
            }
        }
    }
}
