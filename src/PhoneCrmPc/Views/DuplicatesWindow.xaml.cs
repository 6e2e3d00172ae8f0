using System.Windows;
using PhoneCrmPc.Core.Data;
using PhoneCrmPc.ViewModels;
using Wpf.Ui.Controls;

namespace PhoneCrmPc.Views;

/// <summary>Fusion des doublons : un bloc par groupe, fiche retenue, valeurs retenues, fusion.</summary>
public partial class DuplicatesWindow : FluentWindow
{
    public DuplicatesViewModel ViewModel { get; }

    public DuplicatesWindow(Repository repo)
    {
        InitializeComponent();
        ViewModel = new DuplicatesViewModel(repo);
        DataContext = ViewModel;
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
