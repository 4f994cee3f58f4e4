namespace JalbeVik.Core.Release;

/// <summary>
/// So sánh phiên bản theo từng thành phần số.
///
/// - Thành phần thiếu coi là 0, nên <c>"2.8"</c> và <c>"2.8.0"</c> bằng nhau.
/// - Chuỗi được trim trước khi tách.
/// - Thành phần không đọc được hoặc âm coi là 0; chuỗi rỗng coi là <c>0</c>.
/// </summary>
public static class ClientVersion
{
    /// <returns>&lt;0 nếu a &lt; b, 0 nếu bằng, &gt;0 nếu a &gt; b</returns>
    public static int Compare(string a, string b)
    {
        int[] va = Parse(a);
        int[] vb = Parse(b);
        int n = Math.Max(va.Length, vb.Length);
        for (int i = 0; i < n; i++)
        {
            int x = i < va.Length ? va[i] : 0;
            int y = i < vb.Length ? vb[i] : 0;
            if (x != y) return x < y ? -1 : 1;
        }
        return 0;
    }

    public static bool IsLower(string a, string b) => Compare(a, b) < 0;
    public static bool IsSameOrLower(string a, string b) => Compare(a, b) <= 0;

    private static int[] Parse(string v)
    {
        if (string.IsNullOrWhiteSpace(v)) return [0];

        string[] parts = v.Trim().Split('.');
        var result = new int[parts.Length];
        for (int i = 0; i < parts.Length; i++)
        {
            result[i] = int.TryParse(parts[i], out int n) && n >= 0 ? n : 0;
        }
        return result;
    }
}
