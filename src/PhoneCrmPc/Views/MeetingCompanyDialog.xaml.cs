using System.Windows;
using System.Windows.Input;
using Wpf.Ui.Controls;

namespace PhoneCrmPc.Views;

/// <summary>
/// Small, modal FluentWindow prompting for the company name for a meeting title.
/// Pre-filled with the suggestion passed by the caller.
/// </summary>
public partial class MeetingCompanyDialog : FluentWindow
{
    /// <summary>Entered company name, trimmed.</summary>
    public string CompanyName => CompanyBox.Text.Trim();

    /// <summary>Creates the dialog with <paramref name="prefill"/> as the initial text.</summary>
    public MeetingCompanyDialog(string prefill)
    {
        InitializeComponent();
        CompanyBox.Text = prefill;
        // Runs after load so focus takes effect; the caret at the end lets typing extend the
        // prefill instead of replacing it.
        Loaded += (_, _) => { CompanyBox.Focus(); CompanyBox.CaretIndex = CompanyBox.Text.Length; };
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        // Routed through OnSave so Enter gets the same empty-name check as the Save button.
        if (e.Key == Key.Enter) OnSave(sender, new RoutedEventArgs());
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        // An empty name keeps the dialog open.
        if (string.IsNullOrWhiteSpace(CompanyBox.Text)) { CompanyBox.Focus(); return; }
        // Setting DialogResult closes a window opened with ShowDialog.
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
