using System.Diagnostics;

namespace Tanuki.Services.Extensions;

/// <summary>Diagnostic log of the sources. It never throws, since callers write from catch blocks.</summary>
public static class ExtLog
{
    public static void Write(string message)
    {
        try { Debug.WriteLine("[ext] " + message); } catch { }
    }
}
