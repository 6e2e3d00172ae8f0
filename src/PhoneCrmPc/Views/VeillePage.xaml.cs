using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using PhoneCrmPc.ViewModels;

namespace PhoneCrmPc.Views;

/// <summary>La Veille : le fil d'actus regroupé par personne ou société.</summary>
public partial class VeillePage : Page
{
    public VeillePage()
    {
        InitializeComponent();
        DataContext = new VeilleViewModel(SyncCoordinator.Instance.Repository);
    }

    // The title opens the article in the default browser; a failure to launch is ignored.
    void OnOpenItem(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkContentElement)?.DataContext is not VeilleItemVm item) return;
        if (string.IsNullOrWhiteSpace(item.Url)) return;
        try { Process.Start(new ProcessStartInfo(item.Url) { UseShellExecute = true }); }
        catch { }
    }
}
