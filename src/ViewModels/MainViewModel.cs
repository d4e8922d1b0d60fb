/*
 * Supplies the main window's colour palette to data binding. MainViewModel holds the active
 * WorksTheme and raises PropertyChanged on each assignment, so bindings through WorksTheme.*
 * re-read every brush. WorksTheme has two fixed instances, Light and Dark. Each builds its frozen
 * SolidColorBrush objects from hex strings once, when the type initialises.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace WorksConverter.App.ViewModels;

/// <summary>The main window's DataContext: the theme its XAML binds as WorksTheme.*.</summary>
public sealed class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Light until a caller assigns another palette.
    /// </summary>
    private WorksTheme _worksTheme = WorksTheme.Light;

    public event PropertyChangedEventHandler? PropertyChanged;

    public WorksTheme WorksTheme
    {
        get => _worksTheme;
        set
        {
            // The event is raised even when the same palette is assigned again, so every
            // assignment refreshes the bindings.
            _worksTheme = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(WorksTheme)));
        }
    }
}

/// <summary>One palette: every brush MainWindow.xaml binds through WorksTheme, and the App resource brushes.</summary>
public sealed class WorksTheme
{
    public static readonly WorksTheme Light = new(
        window: "#F3F4F6", text: "#1F2937", secondary: "#4B5563", muted: "#6B7280", control: "#FFFFFF", border: "#D1D5DB",
        card: "#FFFFFF", groupBox: "#F9FAFB", header: "#9CA3AF", accent: "#2563EB", accentSoft: "#DBEAFE");

    public static readonly WorksTheme Dark = new(
        window: "#1E1F22", text: "#E5E7EB", secondary: "#D1D5DB", muted: "#9CA3AF", control: "#2B2D31", border: "#3F4147",
        card: "#26282C", groupBox: "#2B2D31", header: "#6B7280", accent: "#3B82F6", accentSoft: "#1E3A5F");

    /// <summary>
    /// Private, so Light and Dark are the only palettes. The text colour feeds both AppForeground
    /// and ControlForeground, so they share one brush object.
    /// </summary>
    private WorksTheme(string window, string text, string secondary, string muted, string control, string border,
                       string card, string groupBox, string header, string accent, string accentSoft)
    {
        WindowBackground = Solid(window);
        AppForeground = ControlForeground = Solid(text);
        SecondaryTextForeground = Solid(secondary);
        MutedTextForeground = Solid(muted);
        ControlBackground = Solid(control);
        ControlBorderBrush = Solid(border);
        SecondaryCardBackground = Solid(card);
        GroupBoxBackground = Solid(groupBox);
        GroupBoxHeaderForeground = Solid(header);
        AccentSolidBackground = Solid(accent);
        AccentSoftBackground = Solid(accentSoft);
    }

    public Brush WindowBackground { get; }
    public Brush AppForeground { get; }
    public Brush ControlForeground { get; }
    public Brush MutedTextForeground { get; }
    /// <summary>Not bound by the XAML; the TextSecondaryBrush resource.</summary>
    public Brush SecondaryTextForeground { get; }
    public Brush ControlBackground { get; }
    public Brush ControlBorderBrush { get; }
    public Brush SecondaryCardBackground { get; }
    public Brush GroupBoxBackground { get; }
    public Brush GroupBoxHeaderForeground { get; }
    public Brush AccentSolidBackground { get; }
    public Brush AccentSoftBackground { get; }

    /// <summary>
    /// ColorConverter parses the #RRGGBB strings above; a malformed one would throw during type
    /// initialisation. Freeze makes each brush read-only, which lets the shared static palettes be
    /// used from any thread without change tracking.
    /// </summary>
    private static Brush Solid(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }
}
