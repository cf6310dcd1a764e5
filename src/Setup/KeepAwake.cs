using System.Runtime.InteropServices;

namespace Jalviren.Connector.Setup;

/// <summary>Holding the machine awake while the connector waits for jobs: this asks Windows not to
/// sleep while it is on.</summary>
internal static partial class KeepAwake
{
    private const uint Continuous = 0x80000000;
    private const uint SystemRequired = 0x00000001;
    private static bool _on;

    public static void Set(bool on)
    {
        // Tracks the last request so repeated calls make no extra system call.
        if (on == _on) return;
        _on = on;
        // Continuous alone clears the earlier requirement; the setting belongs to the calling
        // thread.
        SetThreadExecutionState(on ? Continuous | SystemRequired : Continuous);
    }

    [LibraryImport("kernel32.dll")]
    private static partial uint SetThreadExecutionState(uint flags);
}
