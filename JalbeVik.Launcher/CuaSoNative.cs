/*
 * Brings a window to the front through user32: restored first when it is minimised.
 */
using System;
using System.Runtime.InteropServices;

namespace JalbeVik.Launcher;

internal static class CuaSoNative
{
    private const int SW_RESTORE = 9;

    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>true khi đã đưa được cửa sổ lên trước.</summary>
    public static bool DuaLenTruoc(IntPtr hwnd)
    {
        if (IsIconic(hwnd)) ShowWindow(hwnd, SW_RESTORE);
        return SetForegroundWindow(hwnd);
    }
}
