/*
 * Adds sideways scrolling to a WPF control once Attach runs. A PreviewMouseWheel handler turns
 * Shift plus the wheel into a horizontal move, and a hook on the window's HwndSource catches the
 * tilt-wheel message while the mouse is over the control. Both paths look up the control's first
 * inner ScrollViewer and move it by the fixed 48-unit step per event, whatever the wheel distance.
 * Detach removes both, and repeated Attach or Detach calls do nothing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace Plant3DDataManager.UI;

/// <summary>
/// Scrolls a control's inner scroll viewer sideways with the tilt wheel (WM_MOUSEHWHEEL) and with
/// Shift + wheel, while attached.
/// </summary>
internal sealed class HorizontalMouseWheelHandler
{
    private const int WM_MOUSEHWHEEL = 0x020E;
    private const double ScrollStep = 48;

    private readonly Control _target;
    private HwndSource? _source;
    private bool _attached;

    public HorizontalMouseWheelHandler(Control target)
    {
        _target = target;
    }

    public void Attach()
    {
        if (_attached)
            return;

        _attached = true;
        _target.PreviewMouseWheel += Target_PreviewMouseWheel;
        // The source is only found if the control is already in a window at this point; without
        // one, only Shift plus the wheel scrolls.
        _source = PresentationSource.FromVisual(_target) as HwndSource;
        _source?.AddHook(WndProc);
    }

    public void Detach()
    {
        if (!_attached)
            return;

        _attached = false;
        _target.PreviewMouseWheel -= Target_PreviewMouseWheel;
        _source?.RemoveHook(WndProc);
        _source = null;
    }

    private void Target_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Shift) == 0)
            return;

        var viewer = FindScrollViewer(_target);
        if (viewer == null)
            return;

        // Wheel up gives a positive Delta and scrolls left; for example, Delta 120 moves the
        // offset from 200 to 152. Marking the event handled stops the normal vertical scroll.
        viewer.ScrollToHorizontalOffset(viewer.HorizontalOffset - Math.Sign(e.Delta) * ScrollStep);
        e.Handled = true;
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Any other message, or a tilt while the mouse is elsewhere in the window, passes through
        // unhandled.
        if (msg != WM_MOUSEHWHEEL || !_target.IsMouseOver)
            return IntPtr.Zero;

        var viewer = FindScrollViewer(_target);
        if (viewer == null)
            return IntPtr.Zero;

        // The high word of wParam is the tilt distance; positive tilts to the right.
        var delta = (short)((wParam.ToInt64() >> 16) & 0xFFFF);
        // The cast to short keeps the sign, so a high word of 0xFF88 reads as -120 and moves the
        // offset 48 to the left.
        viewer.ScrollToHorizontalOffset(viewer.HorizontalOffset + Math.Sign(delta) * ScrollStep);
        handled = true;
        return IntPtr.Zero;
    }

    /// <summary>
    /// Depth-first search that checks each child before that child's descendants; it runs again on
    /// every event, so a template applied after Attach is still found.
    /// </summary>
    private static ScrollViewer? FindScrollViewer(DependencyObject parent)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is ScrollViewer viewer)
                return viewer;
            var nested = FindScrollViewer(child);
            if (nested != null)
                return nested;
        }
        return null;
    }
}
