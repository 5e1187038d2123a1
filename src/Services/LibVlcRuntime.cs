using System.Runtime.InteropServices;
using System.Text;
using LibVLCSharp.Shared;

namespace Tanuki.Services;

// Points VLC at its plugin directory before the first LibVLC is created.
//
// The plugin directory is resolved from the native libvlc image that was
// loaded (GetModuleFileName) and is set only when VLC_PLUGIN_PATH has not
// already been chosen.
internal static class LibVlcRuntime
{
    private static bool _configured;

    public static void Configure()
    {
        // The flag is set before the attempt, so a failed attempt is never retried.
        if (_configured) return;
        _configured = true;

        try
        {
            // Probes with LibVLCSharp's assembly search paths. If libvlc can't be loaded, nothing
            // is changed.
            if (!NativeLibrary.TryLoad(
                    "libvlc",
                    typeof(LibVLC).Assembly,
                    null,
                    out var handle))
                return;

            var buffer = new StringBuilder(4096);
            // A return of 0 means the call failed.
            if (GetModuleFileName(handle, buffer, buffer.Capacity) == 0)
                return;

            // Plugins are expected in the directory holding the loaded libvlc image.
            var directory = Path.GetDirectoryName(buffer.ToString());
            if (string.IsNullOrEmpty(directory)) return;

            // An explicit setting always wins; the variable is never overwritten.
            if (string.IsNullOrEmpty(
                    Environment.GetEnvironmentVariable("VLC_PLUGIN_PATH")))
            {
                Environment.SetEnvironmentVariable("VLC_PLUGIN_PATH", directory);
            }
        }
        catch
        {
            // Best effort: libvlc falls back to its own search paths.
        }
    }

    /// <summary>
    /// Windows-only import from kernel32.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int GetModuleFileName(
        nint hModule,
        StringBuilder lpFilename,
        int nSize);
}
