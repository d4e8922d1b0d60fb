using System.Windows;
using System.Windows.Controls;

namespace WorksConverter.App;

/// <summary>The set-up the windows built in code share.</summary>
internal static class DialogSetup
{
    /// <summary>
    /// A small dialog: its title, its width (NaN: the width follows the content too) with the height
    /// following the content, fixed size, no taskbar button, centred on its owner, in the theme.
    /// </summary>
    public static void Apply(Window window, string title, double width)
    {
        window.Title = title;
        window.Width = width;
        window.SizeToContent = double.IsNaN(width) ? SizeToContent.WidthAndHeight : SizeToContent.Height;
        window.ResizeMode = ResizeMode.NoResize;
        window.ShowInTaskbar = false;
        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Theme(window);
    }

    /// <summary>The theme's window background and text brushes (following theme switches) and title bar.</summary>
    public static void Theme(Window window)
    {
        window.SetResourceReference(Control.BackgroundProperty, "WindowBackgroundBrush");
        window.SetResourceReference(Control.ForegroundProperty, "TextPrimaryBrush");
        App.HookTitleBarTheme(window);
    }

    /// <summary>An input box or list in the theme: surface background, text and border brushes.</summary>
    public static void Field(Control control)
    {
        control.SetResourceReference(Control.BackgroundProperty, "SurfaceBrush");
        control.SetResourceReference(Control.ForegroundProperty, "TextPrimaryBrush");
        control.SetResourceReference(Control.BorderBrushProperty, "BorderBrush");
    }
}
