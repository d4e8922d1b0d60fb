using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace WorksConverter.App.Localization;

/// <summary>The language menu: the saved code becomes the UI culture at the next start (see App).</summary>
public static class UiLanguage
{
    /// <summary>Ticks the menu item whose Tag is the current code; no saved code means English.</summary>
    public static void ApplyLanguageMenu(ContextMenu menu, string? code)
    {
        var current = string.IsNullOrWhiteSpace(code) ? "en" : code;
        foreach (var item in menu.Items.OfType<MenuItem>())
            item.IsChecked = string.Equals(item.Tag as string, current, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Saves the code and restarts the program so it starts in that language.</summary>
    public static void PersistAndRestart(string code, Window window)
    {
        if (string.Equals(code, Settings.Default.UiLanguage, StringComparison.OrdinalIgnoreCase))
            return;
        Settings.Default.UiLanguage = code;
        Settings.Default.Save();
        try
        {
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false });
        }
        catch (Exception)
        {
            // Could not relaunch: the language applies at the next start instead.
            return;
        }
        window.Close();
        Application.Current.Shutdown();
    }
}
