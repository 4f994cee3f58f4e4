/*
 * Picks the highest numbered subfolder of a versions folder beside the executable, reads that
 * folder's manifest for the program name, and starts that program with the caller's arguments. It
 * returns 0 once the program starts and 1 otherwise. Run drives the flow: FindLatestVersion
 * filters folder names with IsSafeDotted and ranks them with Compare, then ReadEntryApp picks the
 * executable, falling back to its default. Every failure path shows an error box through Fail
 * before returning 1, and Main turns any unexpected exception into the same result.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

internal static class Program
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

    static int Main(string[] args)
    {
        try { return Run(args); }
        catch (Exception e)
        {
            Fail($"BELRILIX Auto không khởi động được ({e.GetType().Name}). Hãy tải lại bản đầy đủ từ launcher-downloads.example/download.");
            return 1;
        }
    }

    internal static int Run(string[] args)
    {
        string versionsDir = Path.Combine(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar), "versions");
        string? latest = FindLatestVersion(versionsDir);
        if (latest == null)
        {
            Fail("Thiếu thư mục versions\\. Hãy tải lại bản đầy đủ từ launcher-downloads.example/download.");
            return 1;
        }

        string dir = Path.Combine(versionsDir, latest);
        string target = Path.Combine(dir, ReadEntryApp(dir, "JalbeVikLauncher.exe"));
        if (!File.Exists(target))
        {
            Fail($"Không thấy {Path.GetFileName(target)} trong versions\\{latest}. Hãy tải lại bản đầy đủ.");
            return 1;
        }

        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = target,
                WorkingDirectory = dir,
                UseShellExecute = false,
            };
            // Each argument is added separately, so the runtime quotes arguments with spaces
            // instead of relying on one joined string.
            foreach (var a in args) psi.ArgumentList.Add(a);
            // The launcher returns as soon as the child starts and never waits for it to exit.
            System.Diagnostics.Process.Start(psi);
            return 0;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException)
        {
            Fail($"Không chạy được {Path.GetFileName(target)} ({e.GetType().Name}). Phần mềm diệt virus có thể đang chặn.");
            return 1;
        }
    }

    internal static string? FindLatestVersion(string versionsDir)
    {
        if (!Directory.Exists(versionsDir)) return null;
        // Names are ordered highest first, and FirstOrDefault yields null when no folder
        // qualifies.
        return Directory.EnumerateDirectories(versionsDir)
            .Select(Path.GetFileName)
            .Where(v => v != null && IsSafeDotted(v))
            .Select(v => v!)
            .OrderByDescending(v => v, Comparer<string>.Create(Compare))
            .FirstOrDefault();
    }

    /// <summary>
    /// Allows 1 to 32 digits and dots with no dot at either end, so "1..2" still passes.
    /// </summary>
    internal static bool IsSafeDotted(string value) =>
        !string.IsNullOrEmpty(value) && value.Length <= 32
        && value[0] != '.' && value[^1] != '.'
        && value.All(c => c is >= '0' and <= '9' or '.');

    internal static int Compare(string a, string b)
    {
        string[] pa = a.Split('.');
        string[] pb = b.Split('.');
        int n = Math.Max(pa.Length, pb.Length);
        for (int i = 0; i < n; i++)
        {
            // Missing or unparsable parts count as 0, so "1.2" equals "1.2.0", and "1.10" ranks
            // above "1.9" because 10 > 9.
            int x = i < pa.Length && int.TryParse(pa[i], out var xa) ? xa : 0;
            int y = i < pb.Length && int.TryParse(pb[i], out var ya) ? ya : 0;
            if (x != y) return x.CompareTo(y);
        }
        return 0;
    }

    internal static string ReadEntryApp(string dir, string macDinh)
    {
        try
        {
            string manifest = Path.Combine(dir, ".manifest.json");
            if (!File.Exists(manifest)) return macDinh;
            // The captured name cannot contain quotes or slashes, so it stays inside dir, and only
            // a name ending in .exe replaces macDinh.
            var match = Regex.Match(File.ReadAllText(manifest), "\"app\"\\s*:\\s*\"([^\"\\\\/]+)\"");
            if (match.Success && match.Groups[1].Value.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                return match.Groups[1].Value;
        }
        catch (IOException) { }
        return macDinh;
    }

    /// <summary>
    /// 0x10 is MB_ICONERROR, and the zero handle means the box has no owner window.
    /// </summary>
    internal static void Fail(string msg) => MessageBoxW(IntPtr.Zero, msg, "BELRILIX Auto", 0x10);
}
