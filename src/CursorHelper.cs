/*
 * Reads the mouse position from Windows in screen pixels and converts it into a point relative to
 * a given WPF visual.
 */
using System;
using System.Windows;
using System.Windows.Media;

public sealed class CursorHelper
{
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint="GetCursorPos")]
    private static extern bool GetCursorPos(ref NativePoint point);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint="ScreenToClient")]
    private static extern bool ScreenToClient(IntPtr hWnd, ref NativePoint point);

    public static Point GetCursorClientPoint(Visual visual)
    {
        NativePoint point = new NativePoint();
        GetCursorPos(ref point);
        // PointFromScreen needs the visual attached to a presentation source, otherwise WPF throws
        // InvalidOperationException.
        return visual.PointFromScreen(new Point(point.X, point.Y));
    }

    /// <summary>
    /// Two sequential 32-bit ints, X then Y, match the Win32 POINT layout that GetCursorPos fills
    /// by reference.
    /// </summary>
    private struct NativePoint
    {
        public int X;
        public int Y;
    }
}
