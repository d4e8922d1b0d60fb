/*
 * Handles several main-window UI events. Metadata-only mode greys out the format options, forces
 * metadata extraction on and relabels the Convert button. Ctrl-based keyboard shortcuts are routed
 * to the existing click handlers. The language button opens its context menu, which marks the
 * saved UI language when shown and stores the chosen language code before restarting.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using PmdConverter.Preview;
using Microsoft.Win32;
using PmdConverter.Purchasing;
using WorksConverter.App.Services;
using WorksConverter.App.ViewModels;

namespace WorksConverter.App.Views;

public partial class MainWindow : Window
{
    private void MetadataOnly_Changed(object sender, RoutedEventArgs e)
    {
        // The handler can run before the named controls are assigned, so it exits early when
        // FormatPanel is still null.
        if (FormatPanel == null)
        {
            return;
        }

        var metadataOnly = MetadataOnlyCheckBox.IsChecked == true;

        // Disable/enable the entire checkbox-group column.
        FormatPanel.IsEnabled = !metadataOnly;
        FormatPanel.Opacity = metadataOnly ? 0.4 : 1.0;

        PreserveMetadataCheckBox.IsEnabled = !metadataOnly;

        // Metadata-only mode requires the Extract Metadata checkbox to be auto-checked.
        if (metadataOnly)
        {
            // The box is ticked before it is disabled, so it stays on while locked. Leaving the
            // mode re-enables it but leaves it ticked.
            ExtractMetadataCheckBox.IsChecked = true;
        }

        ExtractMetadataCheckBox.IsEnabled = !metadataOnly;

        // Relabel the Convert button to reflect the mode.
        if (ConvertButton != null)
            ConvertButton.Content = metadataOnly ? Localization.Strings.Main_ExtractMetadataButton : Localization.Strings.Main_ConvertAll;
    }

    private void OpenWatchFolder_Click(object sender, RoutedEventArgs e)
    {
        var window = new WatchFolderWindow();
        window.Owner = this;
        window.Show();
    }

    private void Logo_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        new EasterEggWindow(0) { Owner = this }.ShowDialog();
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        var shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);

        // Ctrl+Shift+F is tested before the Ctrl-only switch, so it opens the file browser rather
        // than falling through.
        if (e.Key == Key.F && ctrl && shift)
        {
            BrowseFile_Click(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }

        // Without Ctrl, Handled stays false and the key reaches the focused control as usual.
        if (!ctrl) return;

        switch (e.Key)
        {
            case Key.O:
                BrowseSource_Click(this, new RoutedEventArgs());
                e.Handled = true;
                break;
            case Key.Enter:
                // Ctrl+Enter is marked handled even when the Convert button is disabled, so the
                // Enter key is consumed either way.
                if (ConvertButton.IsEnabled) Convert_Click(this, new RoutedEventArgs());
                e.Handled = true;
                break;
            case Key.H:
                OpenHistory_Click(this, new RoutedEventArgs());
                e.Handled = true;
                break;
            case Key.T:
                ToggleTheme_Click(this, new RoutedEventArgs());
                e.Handled = true;
                break;
            case Key.A:
                // The handler expects mouse arguments, so a left-button event with timestamp 0 is
                // built for the shortcut.
                SelectAllFormats_Click(this, new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left));
                e.Handled = true;
                break;
        }
    }

    private void LanguageButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.ContextMenu == null) return;
        var menu = btn.ContextMenu;
        menu.PlacementTarget = btn;
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        menu.HorizontalOffset = 0;
        menu.VerticalOffset = 4;
        // Opening is queued on the dispatcher, so it runs after this click handler returns rather
        // than inside it.
        Dispatcher.BeginInvoke(new Action(() => menu.IsOpen = true));
    }

    private void LanguageMenu_Opened(object sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu menu) return;
        Localization.UiLanguage.ApplyLanguageMenu(menu, Properties.Settings.Default.UiLanguage);
    }

    private void Language_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem mi) return;
        // A missing or non-string Tag yields an empty code, which is still passed on to be stored.
        var code = mi.Tag as string ?? "";
        Localization.UiLanguage.PersistAndRestart(code, this);
    }
}
