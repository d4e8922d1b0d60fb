/*
 * Nested helpers for the main window: a three-way layout choice, an optional accent and muted
 * brush pair, a recent-library row, and a method that paints a layout button as active or
 * inactive.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Win32;
using WorksConverter.App.Services;

namespace WorksConverter.App.Views;

public partial class MainWindow : Window
{
    private enum LayoutKind { Stacked, Columns, Split }

    private struct LayoutButtonBrushes
    {
        public Brush? accent;
        public Brush? muted;
    }

    private sealed class RecentLibraryRow
    {
        public required string DisplayName { get; init; }
        public required string FolderPath { get; init; }
        public required string MetaLine { get; init; }
    }

    private static void ApplyLayoutButtonState(Button button, bool active, ref LayoutButtonBrushes brushes)
    {
        // A null button is skipped and nothing is painted.
        if (button == null)
        {
            return;
        }

        // An active button with no accent brush falls back to SteelBlue, and an inactive one gets
        // a transparent background.
        button.Background = active ? brushes.accent ?? Brushes.SteelBlue : Brushes.Transparent;
        button.Foreground = active ? Brushes.White : brushes.muted;
    }
}
