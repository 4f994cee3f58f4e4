/*
 * Reads three hardware identifiers through WMI: the board UUID, the serial of the physical disk
 * that holds the system drive, and the processor ID. Read combines them with a DiskSerialSource
 * that records whether the disk serial was found. Every lookup ends in QueryFirst or a local
 * catch, so any failure comes back as an empty string instead of an exception. The disk lookup has
 * two steps: the SystemDrive letter is mapped to a disk index in the Storage namespace, then that
 * index is used to query Win32_DiskDrive.
 */
using System.Management;
using System.Runtime.Versioning;

namespace JalbeVik.Core.Machine;

[SupportedOSPlatform("windows")]
public static class HardwareIdReader
{
    public static HardwareIds Read()
    {
        var (disk, source) = ReadDiskSerial();
        // Arguments are positional: the board UUID, the disk serial, the CPU ID, then the disk
        // source.
        return new HardwareIds(ReadMotherboardUuid(), disk, ReadCpuId(), source);
    }

    private static string ReadMotherboardUuid()
    {
        var uuid = QueryFirst("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID");
        if (uuid.Length == 0) return "";
        // An all-zero or all-F UUID means "not set" and is treated as missing.
        var stripped = uuid.Replace("-", "").Replace("0", "").Replace("F", "").Replace("f", "");
        return stripped.Length == 0 ? "" : uuid;
    }

    private static string ReadCpuId() =>
        QueryFirst("SELECT ProcessorId FROM Win32_Processor", "ProcessorId");

    private static (string Serial, DiskSerialSource Source) ReadDiskSerial()
    {
        // The boot drive is found through SystemDrive, then mapped to its physical disk index.
        var systemDrive = GetSystemDriveLetter();
        // Each failed step returns ("", None), so callers never see a serial without a SystemDisk
        // source.
        if (systemDrive is null) return ("", DiskSerialSource.None);

        var diskNumber = FindSystemDiskNumber(systemDrive);
        if (diskNumber is null) return ("", DiskSerialSource.None);

        // diskNumber is a uint, so the WHERE clause only ever holds digits.
        var wql = $"SELECT SerialNumber FROM Win32_DiskDrive WHERE Index = {diskNumber.Value}";
        var serial = QueryFirst(wql, "SerialNumber");
        return serial.Length > 0 ? (serial, DiskSerialSource.SystemDisk) : ("", DiskSerialSource.None);
    }

    private static string? GetSystemDriveLetter()
    {
        var v = Environment.GetEnvironmentVariable("SystemDrive");
        return string.IsNullOrWhiteSpace(v) ? null : v.Trim();
    }

    private static uint? FindSystemDiskNumber(string systemDriveLetter)
    {
        // For example, "C:" becomes "C", which matches the DriveLetter form used in
        // MSFT_Partition.
        var driveLetter = systemDriveLetter.TrimEnd(':');
        if (driveLetter.Length == 0) return null;
        // Backslashes and single quotes are escaped so the letter cannot end the quoted WQL string
        // literal.
        var escapedLetter = driveLetter.Replace("\\", "\\\\").Replace("'", "\\'");

        try
        {
            var scope = new ManagementScope(@"\\.\root\Microsoft\Windows\Storage");
            scope.Connect();
            using var q = new ManagementObjectSearcher(scope,
                new ObjectQuery($"SELECT DiskNumber FROM MSFT_Partition WHERE DriveLetter = '{escapedLetter}'"));
            // The first partition that has a DiskNumber decides the result; later rows are not
            // read.
            foreach (var o in q.Get().Cast<ManagementBaseObject>())
            {
                using (o)
                {
                    if (o["DiskNumber"] is { } n) return Convert.ToUInt32(n);
                }
            }
        }
        catch
        {
            // MSFT_Partition needs the Storage WMI namespace; when the query fails the disk is treated as unknown.
        }

        return null;
    }

    private static string QueryFirst(string wql, string property)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(wql);
            // Returns the first instance with a non-empty value, so on a machine with several
            // processors only the first one that reports an ID is used.
            foreach (var obj in searcher.Get().Cast<ManagementBaseObject>())
            {
                using (obj)
                {
                    var v = Normalize(obj[property]);
                    if (v.Length > 0) return v;
                }
            }
        }
        catch
        {
            // WMI unavailable, property not implemented or access denied: all treated as an empty value.
        }
        return "";
    }

    /// <summary>
    /// A null property or a value made only of whitespace both become "".
    /// </summary>
    private static string Normalize(object? value) => value?.ToString()?.Trim() ?? "";
}
