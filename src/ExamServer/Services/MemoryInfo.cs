/*
 * Reads basic hardware facts on Windows. The CPU name and clock speed come from the registry key
 * of the first processor, and total physical memory comes from the kernel32 GlobalMemoryStatusEx
 * call. Each getter throws when its value cannot be read instead of returning a default.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace IXRARIX.ExamServer.Services;

public static class MemoryInfo
{
    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool GlobalMemoryStatusEx([In, Out] MEMORYSTATUSEX lpBuffer);

    /// <summary>
    /// This is declared as a class, so the [In, Out] reference is marshalled and the native writes
    /// are copied back into these fields. Field order and widths must match the native layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    class MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
        public MEMORYSTATUSEX()
        {
            // The native call rejects the buffer unless dwLength holds the structure size, so the
            // constructor sets it before any use.
            dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
        }
    }

    public static string GetCpuNameFromRegistry()
    {
        using (RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
        {
            if (key != null)
            {
                object? value = key.GetValue("ProcessorNameString");
                if (value != null)
                {
                    return value.ToString();
                }
            }
        }
        throw new Exception("Failed to retrieve CPU name from registry.");
    }

    public static uint GetCpuSpeedFromRegistry()
    {
        using (RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
        {
            if (key != null)
            {
                object? value = key.GetValue("~MHz");
                if (value != null)
                {
                    // A registry DWORD arrives boxed as an int, and Convert.ToUInt32 turns it into
                    // the megahertz figure.
                    return Convert.ToUInt32(value);
                }
            }
        }
        throw new Exception("Failed to retrieve CPU speed from registry.");
    }

    public static string? GetCpuName()
    {
        return GetCpuNameFromRegistry();
    }

    public static uint GetCpuSpeed()
    {
        return GetCpuSpeedFromRegistry();
    }

    public static long GetTotalPhysicalMemory()
    {
        MEMORYSTATUSEX memStatus = new MEMORYSTATUSEX();
        if (GlobalMemoryStatusEx(memStatus))
        {
            return (long)memStatus.ullTotalPhys;
        }
        // Because the import sets SetLastError, the parameterless Win32Exception picks up the
        // error code left by the failed call.
        throw new Win32Exception();
    }
}
