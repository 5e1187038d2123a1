using System.Runtime.InteropServices;
using Avalonia.Media.Imaging;

namespace Tanuki.Platform;

/// <summary>
/// Sets a window's title-bar and taskbar icons on Windows as native HICONs made from PNG bytes
/// (WM_SETICON small and big). Destroy is a no-op for a zero handle and on other systems.
/// </summary>
public static class WindowsIcon
{
    private const uint WmSetIcon = 0x0080;
    private const int SmCxIcon = 11, SmCxSmIcon = 49;

    public static (nint Small, nint Big) Apply(nint hwnd, string path)
    {
        // Decoded first: the native call takes PNG data only, and the picker offers other formats.
        using var bitmap = new Bitmap(path);
        return Apply(hwnd, bitmap);
    }

    public static (nint Small, nint Big) Apply(nint hwnd, Bitmap bitmap)
    {
        using var png = new MemoryStream();
        bitmap.Save(png);
        return Apply(hwnd, png.ToArray());
    }

    private static (nint, nint) Apply(nint hwnd, byte[] png)
    {
        int small = GetSystemMetrics(SmCxSmIcon), big = GetSystemMetrics(SmCxIcon);
        var hSmall = CreateIconFromResourceEx(png, (uint)png.Length, true, 0x00030000, small, small, 0);
        var hBig = CreateIconFromResourceEx(png, (uint)png.Length, true, 0x00030000, big, big, 0);
        if (hSmall == 0 || hBig == 0)
        {
            Destroy(hSmall);
            Destroy(hBig);
            throw new InvalidOperationException("The icon image could not be read.");
        }
        SendMessage(hwnd, WmSetIcon, 0, hSmall);
        SendMessage(hwnd, WmSetIcon, 1, hBig);
        return (hSmall, hBig);
    }

    public static void Destroy(nint handle)
    {
        if (handle != 0 && OperatingSystem.IsWindows()) DestroyIcon(handle);
    }

    [DllImport("user32.dll")]
    private static extern nint CreateIconFromResourceEx(byte[] bits, uint size, bool icon, uint version, int cx, int cy, uint flags);

    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint hwnd, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint handle);
}
