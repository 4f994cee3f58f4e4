/*
 * Turns the operating system's last boot time into a stable lowercase SHA-256 hex string, which
 * changes only when the machine reboots. Compute reads LastBootUpTime from WMI, converts it with
 * Doi, cuts it to whole seconds with Canonical and hashes it under the "belrilix-boot" prefix. A failed
 * read gives an empty string and leaves its reason in the static LyDoHongCuoi.
 */
using System.Globalization;
using System.Management;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace JalbeVik.Core.Machine;

[SupportedOSPlatform("windows")]
public static class HostBootId
{
    /// <summary>
    /// Makes this hash differ from a machine-id hash of the same text, because MachineIdCalculator
    /// uses the "belrilix" prefix.
    /// </summary>
    private const string Prefix = "belrilix-boot";

    // Reason the last boot time read failed; null after a successful read.
    public static string? LyDoHongCuoi { get; private set; }

    // Empty when the boot time cannot be read.
    public static string Compute()
    {
        var t = ReadLastBootUtc();
        // Callers must treat "" as "no boot id" because a real hash is never empty.
        return t is { } v ? ComputeFrom(v) : "";
    }

    /// <summary>
    /// SHA-256 gives 32 bytes, which is 64 hex characters; ToHexString writes them in uppercase, so
    /// they are lowered here.
    /// </summary>
    public static string ComputeFrom(DateTime bootUtc) =>
        Convert.ToHexString(
                SHA256.HashData(
                    Encoding.UTF8.GetBytes($"{Prefix}|{Canonical(bootUtc)}")))
            .ToLowerInvariant();

    // UTC with seconds precision and a literal 'Z' suffix, e.g. "20260714T014203Z".
    public static string Canonical(DateTime bootUtc) =>
        bootUtc.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);

    // WMI returns LastBootUpTime as a DMTF string ("20260714014203.123456+480").
    // On failure the reason is stored in LyDoHongCuoi and null is returned.
    private static DateTime? ReadLastBootUtc()
    {
        object? raw = null;
        try
        {
            using var q = new ManagementObjectSearcher(
                "SELECT LastBootUpTime FROM Win32_OperatingSystem");
            // Only the first row is looked at; every path inside the loop returns.
            foreach (var obj in q.Get().Cast<ManagementBaseObject>())
            {
                using (obj)
                {
                    raw = obj["LastBootUpTime"];
                    if (Doi(raw) is { } c)
                    {
                        LyDoHongCuoi = null;
                        return c;
                    }
                    LyDoHongCuoi = raw is null
                        ? "WMI tra LastBootUpTime rong"
                        : $"LastBootUpTime kieu {raw.GetType().Name} khong doc duoc: {raw}";
                    return null;
                }
            }

            // Reached only when the query returns no rows at all.
            LyDoHongCuoi = "WMI khong tra ve dong Win32_OperatingSystem nao";
        }
        catch (Exception ex)
        {
            LyDoHongCuoi = $"{ex.GetType().Name}: {ex.Message}";
        }

        return null;
    }

    // Accepts a DMTF string, a DateTime or a DateTimeOffset and returns it in UTC.
    internal static DateTime? Doi(object? gt) => gt switch
    {
        string s when s.Length >= 14 => System.Management.ManagementDateTimeConverter.ToDateTime(s).ToUniversalTime(),
        DateTime dt => dt.ToUniversalTime(),
        DateTimeOffset dto => dto.UtcDateTime,
        _ => null,
    };
}
