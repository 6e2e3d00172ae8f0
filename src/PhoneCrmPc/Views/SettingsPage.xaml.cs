using System.Windows.Controls;
using PhoneCrmPc.ViewModels;

namespace PhoneCrmPc.Views;

/// <summary>The settings the program reads; saving applies them at once.</summary>
public partial class SettingsPage : Page
{
    public SettingsPage()
    {
        InitializeComponent();
        DataContext = new SettingsViewModel();
    }
}
