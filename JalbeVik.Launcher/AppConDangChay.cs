/*
 * The started process of each product, so that a second click brings it to the front instead of
 * starting it again.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace JalbeVik.Launcher;

public sealed class AppConDangChay
{
    private readonly ConcurrentDictionary<string, Process> _theoSanPham = new();

    /// <summary>Tiến trình của sản phẩm khi nó chưa thoát; null nếu không có.</summary>
    public Process? DangChay(string productId)
    {
        if (!_theoSanPham.TryGetValue(productId, out var p)) return null;
        if (!p.HasExited) return p;
        Bo(productId);
        return null;
    }

    public void Ghi(string productId, Process process) => _theoSanPham[productId] = process;

    public void Bo(string productId) => _theoSanPham.TryRemove(productId, out _);
}
