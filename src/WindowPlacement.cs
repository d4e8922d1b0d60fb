using System.Windows;

namespace WorksConverter.App;

/// <summary>Restores a window's saved position and size, and hands them back when it closes.</summary>
public static class WindowPlacement
{
    public sealed record Placement(double Left, double Top, double Width, double Height, bool Maximized);

    /// <summary>Applies load()'s placement (if any) now, before the window shows; calls save when it closes.</summary>
    public static void Attach(Window window, Func<Placement?> load, Action<Placement> save)
    {
        if (load() is { } saved)
        {
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = saved.Left;
            window.Top = saved.Top;
            window.Width = saved.Width;
            window.Height = saved.Height;
            if (saved.Maximized)
                window.WindowState = WindowState.Maximized;
        }

        window.Closing += (_, e) =>
        {
            if (e.Cancel)
                return;
            // A maximized or minimized window keeps its normal bounds in RestoreBounds.
            var bounds = window.WindowState == WindowState.Normal
                ? new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight)
                : window.RestoreBounds;
            if (!bounds.IsEmpty)
                save(new Placement(bounds.Left, bounds.Top, bounds.Width, bounds.Height, window.WindowState == WindowState.Maximized));
        };
    }

    /// <summary>The saved placement, or null when nothing valid was saved or its title bar would be off every screen.</summary>
    public static Placement? TryLoad(double left, double top, double width, double height, string? state)
    {
        if (!double.IsFinite(left) || !double.IsFinite(top) || !double.IsFinite(width) || !double.IsFinite(height)
            || width < 100 || height < 100)
            return null;

        var screen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        var titleBar = Rect.Intersect(screen, new Rect(left, top, width, 30));
        if (titleBar.IsEmpty || titleBar.Width < 100 || titleBar.Height < 30)
            return null;

        return new Placement(left, top, width, height, state == nameof(WindowState.Maximized));
    }
}
