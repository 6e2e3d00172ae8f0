using System.Windows;
using PhoneCrmPc.Core.Data;
using PhoneCrmPc.ViewModels;
using Wpf.Ui.Controls;

namespace PhoneCrmPc.Views;

/// <summary>Runs the enrichment of the chosen contacts as soon as it opens; closing stops it.</summary>
public partial class BatchEnrichmentWindow : FluentWindow
{
    public BatchEnrichmentViewModel ViewModel { get; }

    public BatchEnrichmentWindow(Repository repo, List<BatchContact> batch, string serverUrl, string secret)
    {
        InitializeComponent();
        ViewModel = new BatchEnrichmentViewModel(repo, batch, serverUrl, secret);
        DataContext = ViewModel;
        Loaded += async (_, _) => await ViewModel.RunAsync();
        // Closing cancels the request under way and starts no other.
        Closing += (_, _) => ViewModel.Cancel();
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
