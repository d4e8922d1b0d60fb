using System.Windows;

namespace WorksConverter.App.Views;

/// <summary>Version and credits; can ask the main window to run the intro tour again.</summary>
public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        App.HookTitleBarTheme(this);
        VersionText.Text = "Version " + (typeof(AboutWindow).Assembly.GetName().Version?.ToString(3) ?? "1.0.0");
    }

    public bool RestartOnboardingRequested { get; private set; }

    private void RestartTour_Click(object sender, RoutedEventArgs e)
    {
        RestartOnboardingRequested = true;
        Close();
    }
}
