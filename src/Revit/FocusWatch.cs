using System.Runtime.InteropServices;

namespace Arch.Revit;

/// <summary>Tells when the foreground comes back to this process from another program.</summary>
public sealed class FocusWatch
{
    readonly Func<bool> foreground;
    bool away;

    /// <param name="foreground">"A window of this process is in the foreground"; null reads it through Win32.</param>
    public FocusWatch(Func<bool>? foreground)
    {
        this.foreground = foreground ?? OursInFront;
    }

    /// <summary>True once each time the foreground returns from another program; otherwise false, the first call included.</summary>
    public bool Check()
    {
        var front = foreground();
        var back = away && front;
        away = !front;
        return back;
    }

    static bool OursInFront()
    {
        try
        {
            var window = GetForegroundWindow();
            return window != IntPtr.Zero && GetWindowThreadProcessId(window, out var process) != 0 && process == (uint)Environment.ProcessId;
        }
        catch (Exception)
        {
            return false;
        }
    }

    [DllImport("user32.dll")]
    static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
}
