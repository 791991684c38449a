using System;
using System.Windows;
using System.Windows.Media;

public sealed class CursorHelper
{
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint="GetCursorPos")]
    private static extern bool GetCursorPos(ref CursorHelper.NativePoint point);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint="ScreenToClient")]
    private static extern bool ScreenToClient(IntPtr hWnd, ref CursorHelper.NativePoint point);

    public CursorHelper()
    {
    }

    public static Point GetCursorClientPoint(Visual visual)
    {
        CursorHelper.NativePoint point = new CursorHelper.NativePoint();
        // The return value is ignored, so on failure the point stays at (0, 0).
        CursorHelper.GetCursorPos(ref point);
        // PointFromScreen throws if the visual is not connected to a PresentationSource.
        return visual.PointFromScreen(new Point((double)point.X, (double)point.Y));
    }

    /// <summary>
    /// Field order and int width must match the Win32 POINT layout that GetCursorPos fills.
    /// </summary>
    private struct NativePoint
    {
        public int X;
        public int Y;
    }
}
