/*
 * Reads a graphics adapter's temperature through the Windows kernel display interface. It lists
 * display device interfaces, keeps the single path whose physical id matches the requested device,
 * and opens that adapter. It then confirms the adapter has exactly one physical adapter and
 * queries a performance block whose temperature field it returns. Each step writes its status into
 * the caller's diagnostic dictionary, so a null result shows where the attempt stopped.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Rendaren.SensorHelper
{
  internal interface IAmdTemperatureReader
  {
    string Source { get; }
    double? Read(string device, Dictionary<string, object> diagnostic);
  }

  internal sealed class WddmTemperatureReader : IAmdTemperatureReader
  {
    [StructLayout(LayoutKind.Sequential)]
    private struct Luid
    {
      public uint Low;
      public int High;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OpenAdapter
    {
      [MarshalAs(UnmanagedType.LPWStr)]
      public string Name;
      public uint Handle;
      public Luid Luid;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct CloseAdapter
    {
      public uint Handle;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct QueryAdapter
    {
      public uint Handle;
      public int Type;
      public IntPtr Data;
      public uint Size;
    }

    /// <summary>
    /// The field order and types must match the native block, because the buffer is sized with
    /// Marshal.SizeOf and read back with PtrToStructure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PerfData
    {
      public uint PhysicalIndex;
      public ulong MemoryFrequency, MaxMemoryFrequency, MaxMemoryFrequencyOC, MemoryBandwidth, PcieBandwidth;
      public uint FanRpm, Power, Temperature;
      public byte PowerState;
    }

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Device_Interface_List_SizeW", CharSet = CharSet.Unicode), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint InterfaceSize(out uint size, ref Guid guid, string device, uint flags);
    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Device_Interface_ListW", CharSet = CharSet.Unicode), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint Interfaces(ref Guid guid, string device, [Out] char[] buffer, uint size, uint flags);
    [DllImport("gdi32.dll"), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int D3DKMTOpenAdapterFromDeviceName(ref OpenAdapter adapter);
    [DllImport("gdi32.dll"), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int D3DKMTQueryAdapterInfo(ref QueryAdapter query);
    [DllImport("gdi32.dll"), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int D3DKMTCloseAdapter(ref CloseAdapter adapter);

    public string Source { get { return "amd_wddm"; } }

    public double? Read(string device, Dictionary<string, object> diagnostic)
    {
      var display = new Guid("1ca05180-a699-450a-9a0c-de4fbe3ddd89");
      uint size;
      uint status = InterfaceSize(out size, ref display, null, 0);
      diagnostic["enumerate_status"] = status;
      // The size counts characters of a null-separated list. Under 2 leaves room for no path, and
      // the 65536 cap bounds the allocation.
      if (status != 0 || size < 2 || size > 65536) return null;
      var buffer = new char[size]; status = Interfaces(ref display, null, buffer, size, 0);
      diagnostic["interfaces_status"] = status;
      if (status != 0) return null;
      string matched = null; int matches = 0;
      // Every split entry, including empty ones, is compared by physical id against the requested
      // device.
      foreach (var path in new string(buffer).Split(new[] { '\0' }))
        if (AmdTemperatureWorker.PhysicalId(path) == AmdTemperatureWorker.PhysicalId(device)) { matched = path; matches++; }
      diagnostic["adapter_matches"] = matches;
      // Zero matches or several matches both give up, so the temperature is never read from an
      // ambiguous adapter.
      if (matches != 1) return null;
        // Status codes are cast to uint, so negative native codes are recorded as large unsigned
        // values. Zero means success.
        var open = new OpenAdapter { Name = matched }; status = (uint)D3DKMTOpenAdapterFromDeviceName(ref open);
        diagnostic["open_status"] = status; if (status != 0) return null;
        try
        {
          IntPtr data = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(PerfData))); try
          {
            // Zeroing first means a query that fills nothing reads back as zero adapters and is
            // rejected.
            Marshal.WriteInt32(data, 0);
            // Reuses the buffer sized for the performance block, but declares only 4 bytes for
            // this count query.
            var count = new QueryAdapter { Handle = open.Handle, Type = 30, Data = data, Size = 4 };
            status = (uint)D3DKMTQueryAdapterInfo(ref count);
            diagnostic["physical_count_status"] = status;
            int physical = Marshal.ReadInt32(data);
            diagnostic["physical_adapter_count"] = physical;
            if (status != 0 || physical != 1) return null;
            // Clears the buffer before the second query so no leftover bytes from the count query
            // appear in the result.
            Marshal.StructureToPtr(new PerfData(), data, false);
            var query = new QueryAdapter { Handle = open.Handle, Type = 62, Data = data, Size = (uint)Marshal.SizeOf(typeof(PerfData)) };
            status = (uint)D3DKMTQueryAdapterInfo(ref query);
            diagnostic["query_status"] = status; if (status != 0) return null;
            var value = (PerfData)Marshal.PtrToStructure(data, typeof(PerfData));
            diagnostic["raw_temperature_decic"] = value.Temperature;
            // Zero means no reading. Otherwise the raw value is divided by ten; for example, 455
            // gives 45.5.
            return value.Temperature == 0 ? (double?)null : value.Temperature / 10.0;
          }
          finally { Marshal.FreeHGlobal(data); }
        }
        finally { var close = new CloseAdapter { Handle = open.Handle }; D3DKMTCloseAdapter(ref close); }
    }
  }
}
