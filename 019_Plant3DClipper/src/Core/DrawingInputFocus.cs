using System;
using System.Runtime.InteropServices;

namespace Plant3DClipper.Core;

/// <summary>Whether the keyboard focus is in a drawing window (the window itself or one of its children).</summary>
internal static class DrawingInputFocus
{
    [DllImport("user32.dll")]
    private static extern IntPtr GetFocus();

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsChild(IntPtr parent, IntPtr window);

    /// <summary>False when the focus cannot be read.</summary>
    public static bool HasFocus(IntPtr drawingWindow)
    {
        if (drawingWindow == IntPtr.Zero)
            return false;
        try
        {
            IntPtr focus = GetFocus();
            return focus != IntPtr.Zero && (focus == drawingWindow || IsChild(drawingWindow, focus));
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }
}
