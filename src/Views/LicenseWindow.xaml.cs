using System.Windows;
using WpdConverter.Core.Licensing;

namespace WorksConverter.App.Views;

/// <summary>Shows the licence status and activates a key through the licence server.</summary>
public partial class LicenseWindow : Window
{
    public LicenseWindow()
    {
        InitializeComponent();
        App.HookTitleBarTheme(this);
        var status = App.LicenseManager.GetStatus();
        StatusText.Text = status.State switch
        {
            LicenseState.Valid => "This copy is activated. Thank you!",
            LicenseState.Expired => "Your trial has ended. Enter a license key to keep converting.",
            _ => $"Trial: {status.TrialFilesRemaining} of {App.LicenseManager.TrialFileLimit} files remaining.",
        };
        Loaded += (_, _) => KeyBox.Focus();
    }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        var key = KeyBox.Text.Trim();
        if (key.Length == 0)
        {
            MessageText.Text = "Please enter your license key.";
            return;
        }

        ActivateButton.IsEnabled = false;
        MessageText.Text = "Activating\u2026";
        try
        {
            var result = await App.LicenseManager.ActivateAsync(key);
            if (result.Success)
            {
                DialogResult = true;
                return;
            }
            MessageText.Text = string.IsNullOrWhiteSpace(result.Message) ? "The license key was not accepted." : result.Message;
        }
        catch (Exception ex)
        {
            MessageText.Text = "Activation failed: " + ex.Message;
        }
        ActivateButton.IsEnabled = true;
    }
}
