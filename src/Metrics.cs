/*
 * Samples system disk free space, memory use and CPU load into three display slots. Index 0 is
 * disk, 1 is memory and 2 is CPU. Update refreshes all three. CPU load needs two Update calls,
 * because it is the change between the current sample and the one kept from the last call.
 * ResetCPU clears that saved sample.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Purgo;

sealed class Metrics
{
    /// <summary>
    /// The field order and types must match the native memory status structure, since it is passed
    /// to the API by reference.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct MemoryStatus
    {
        public uint Length;
        public uint Load;
        public ulong Total;
        public ulong Available;
        public ulong PageTotal;
        public ulong PageAvailable;
        public ulong VirtualTotal;
        public ulong VirtualAvailable;
        public ulong Extended;
    }

    [DllImport("kernel32.dll")]
    static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);

    [DllImport("kernel32.dll")]
    static extern bool GetSystemTimes(out ulong idle, out ulong kernel, out ulong user);

    ulong idleBefore, totalBefore;
    public string[] Values = { "—", "—", "—" };
    public int[] Percent = new int[3];

    public void Update()
    {
        try
        {
            DriveInfo drive = new(Path.GetPathRoot(Environment.SystemDirectory)!);
            Values[0] = Inventory.Bytes(drive.AvailableFreeSpace);
            // This is the percentage of the disk that is free, not used.
            Percent[0] = (int)(100.0 * drive.AvailableFreeSpace / Math.Max(1, drive.TotalSize));
        }
        catch (IOException)
        {
            Values[0] = "—"; Percent[0] = 0;
        }

        // Length must hold the struct size before the call, or the API fails and the memory slot
        // keeps its old value.
        MemoryStatus memory = new() { Length = (uint)Marshal.SizeOf(typeof(MemoryStatus)) };
        if (GlobalMemoryStatusEx(ref memory))
        {
            Values[1] = Inventory.Bytes((long)(memory.Total - memory.Available));
            Percent[1] = (int)memory.Load;
        }

        if (GetSystemTimes(out ulong idle, out ulong kernel, out ulong user))
        {
            // Kernel time includes idle time, so kernel plus user is the total elapsed CPU time.
            ulong total = kernel + user;
            if (totalBefore != 0 && total > totalBefore)
            {
                // If idle grew by 30 while total grew by 100, load is 70%. The first sample only
                // stores a baseline.
                Percent[2] = Math.Max(0, Math.Min(100, (int)Math.Round(100.0 * (1.0 - (double)(idle - idleBefore) / (total - totalBefore)))));
                Values[2] = Percent[2] + "%";
            }
            idleBefore = idle;
            totalBefore = total;
        }
    }

    public void ResetCPU()
    {
        // With totalBefore at zero, the next Update only takes a new baseline, so no stale
        // difference is shown.
        totalBefore = 0;
        Values[2] = "—";
        Percent[2] = 0;
    }
}
