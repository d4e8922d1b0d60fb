using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using WorksConverter.App;

namespace PmdConverter.Preview.Views;

/// <summary>Builds the library windows' parts in code, with the app's theme brushes.</summary>
internal static class LibraryUi
{
    public static Window NewWindow(Window? owner, string title, double width) => SetUp(new Window(), owner, title, width);

    /// <summary>The app's dialog set-up, owned by owner (centred on the screen when there is none).</summary>
    public static Window SetUp(Window window, Window? owner, string title, double width)
    {
        window.Owner = owner;
        DialogSetup.Apply(window, title, width);
        if (owner == null)
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        return window;
    }

    /// <summary>Opens a file, folder or address with the shell; says so in a message when it cannot.</summary>
    public static void OpenWithShell(Window owner, string title, string target)
    {
        try
        {
            Process.Start(new ProcessStartInfo { FileName = target, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            LibraryMessageDialog.ShowInfo(owner, title, "Could not open " + target + "\n\n" + ex.Message);
        }
    }

    public static TextBlock Text(string text, string brushKey = "TextPrimaryBrush", double size = 13, bool bold = false)
    {
        var block = new TextBlock
        {
            Text = text,
            FontSize = size,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 6)
        };
        block.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        return block;
    }

    public static Button Button(string text, Action onClick, bool accent = false)
    {
        var button = new Button { Content = text, Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 0, 8, 8), MinWidth = 80 };
        if (accent)
        {
            button.SetResourceReference(Control.BackgroundProperty, "AccentBrush");
            button.Foreground = System.Windows.Media.Brushes.White;
        }
        button.Click += (_, _) => onClick();
        return button;
    }

    public static WrapPanel Buttons(params UIElement[] buttons)
    {
        var panel = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, -8, 0) };
        foreach (var button in buttons)
            panel.Children.Add(button);
        return panel;
    }
}

/// <summary>A small modeless window with a busy bar; its token is cancelled by Cancel or by closing it.</summary>
public sealed class LibraryProgressDialog : Window
{
    private readonly CancellationTokenSource _cancellation = new();

    private LibraryProgressDialog(Window? owner, string title, string message)
    {
        LibraryUi.SetUp(this, owner, title, 380);
        var bar = new ProgressBar { IsIndeterminate = true, Height = 6, Margin = new Thickness(0, 4, 0, 8) };
        bar.SetResourceReference(StyleProperty, "ModernProgressBar");
        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(LibraryUi.Text(message));
        panel.Children.Add(bar);
        panel.Children.Add(LibraryUi.Buttons(LibraryUi.Button("Cancel", Close)));
        Content = panel;
        Closing += (_, _) => _cancellation.Cancel();
    }

    public CancellationToken CancellationToken => _cancellation.Token;

    public static LibraryProgressDialog Show(Window? owner, string title, string message)
    {
        var dialog = new LibraryProgressDialog(owner, title, message);
        dialog.Show();
        return dialog;
    }
}

public static class LibraryMessageDialog
{
    public static void ShowInfo(Window? owner, string title, string message) => Run(owner, title, message, "OK", null);

    /// <summary>True when the user chose the ok button.</summary>
    public static bool Confirm(Window? owner, string title, string message, string ok, string cancel) =>
        Run(owner, title, message, ok, cancel);

    private static bool Run(Window? owner, string title, string message, string ok, string? cancel)
    {
        var window = LibraryUi.NewWindow(owner, title, 420);
        var confirmed = false;
        var okButton = LibraryUi.Button(ok, () => { confirmed = true; window.Close(); }, accent: true);
        okButton.IsDefault = true;
        okButton.IsCancel = cancel == null;
        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(LibraryUi.Text(message));
        if (cancel == null)
        {
            panel.Children.Add(LibraryUi.Buttons(okButton));
        }
        else
        {
            var cancelButton = LibraryUi.Button(cancel, window.Close);
            cancelButton.IsCancel = true;
            panel.Children.Add(LibraryUi.Buttons(okButton, cancelButton));
        }
        window.Content = panel;
        window.ShowDialog();
        return confirmed;
    }
}
