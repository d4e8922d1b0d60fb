using System.Windows;

namespace WorksConverter.App.Views;

/// <summary>Asks for one line of text.</summary>
public partial class InputDialog : Window
{
    public InputDialog(string title, string prompt, string text)
    {
        InitializeComponent();
        App.HookTitleBarTheme(this);
        Title = title;
        PromptText.Text = prompt;
        InputBox.Text = text;
        Loaded += (_, _) =>
        {
            InputBox.Focus();
            InputBox.SelectAll();
        };
    }

    public string InputText => InputBox.Text;

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
