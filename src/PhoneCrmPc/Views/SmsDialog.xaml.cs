using System.Windows;
using Wpf.Ui.Controls;

namespace PhoneCrmPc.Views;

/// <summary>Small modal prompt for the text of an SMS the phone will send.</summary>
public partial class SmsDialog : FluentWindow
{
    /// <summary>Entered text, trimmed.</summary>
    public string Body => BodyBox.Text.Trim();

    public SmsDialog(string number)
    {
        InitializeComponent();
        ToText.Text = number;
        Loaded += (_, _) => BodyBox.Focus();
    }

    private void OnSend(object sender, RoutedEventArgs e)
    {
        // An empty text keeps the dialog open.
        if (string.IsNullOrWhiteSpace(BodyBox.Text)) { BodyBox.Focus(); return; }
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
