using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using PhoneCrmPc.Core.Data;
using PhoneCrmPc.Localization;
using PhoneCrmPc.ViewModels;

namespace PhoneCrmPc.Views;

/// <summary>The cockpit (Carnet -> Tableau de bord) with its four doors.</summary>
public partial class DashboardPage : Page
{
    public DashboardPage()
    {
        InitializeComponent();
        DataContext = new CockpitViewModel(SyncCoordinator.Instance.Repository);
        // Loading starts once the page is in view; Detach on Unloaded lets the view model drop
        // whatever it attached to while shown.
        Loaded += async (_, _) => await Vm.LoadVeilleAsync();
        Unloaded += (_, _) => Vm.Detach();
    }

    CockpitViewModel Vm => (CockpitViewModel)DataContext;

    // Door 1: doubtful suggestions -> Revue
    void OnDoorSuggestions(object sender, RoutedEventArgs e)
        => (System.Windows.Application.Current?.MainWindow as MainWindow)?.ShowReview();

    // Door 2: incomplete profiles -> Carnet
    void OnDoorIncomplete(object sender, RoutedEventArgs e)
        => (System.Windows.Application.Current?.MainWindow as MainWindow)?.ShowData();

    // Door 3: candidate duplicate pairs (same logic as the Carnet button) -> merge dialog
    void OnDoorDuplicates(object sender, RoutedEventArgs e)
    {
        var repo = SyncCoordinator.Instance.Repository;
        // The repository may not exist yet, so every door that needs it quietly does nothing.
        if (repo is null) return;
        var dlg = new DuplicatesWindow(repo) { Owner = Window.GetWindow(this) };
        dlg.ShowDialog();
        // A reload happens only when a merge happened, since otherwise the counts are unchanged.
        if (dlg.ViewModel.MergedAny) Vm.Reload();
    }

    // Door 4: news items -> Veille
    void OnDoorVeille(object sender, RoutedEventArgs e)
        => (System.Windows.Application.Current?.MainWindow as MainWindow)?.ShowVeille();

    // Run button -> routes through Review
    void OnBatch(object sender, RoutedEventArgs e) => RunBatch();

    // Left dock: click a resume row -> open THAT contact on Carnet (its side panel)
    void OnResumeClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not ResumeRowVm r) return;
        // The target contact is handed over through NavRequest before navigating, so the Carnet
        // page can pick it up when it opens.
        NavRequest.ContactId = r.Id;
        (System.Windows.Application.Current?.MainWindow as MainWindow)?.ShowContacts();
    }

    // Left dock: "See all" -> the full Veille
    void OnSeeAllNews(object sender, RoutedEventArgs e)
        => (System.Windows.Application.Current?.MainWindow as MainWindow)?.ShowVeille();

    // Left dock: the sparkle opens the item source
    void OnOpenNews(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not CockpitNewsVm vm) return;
        if (string.IsNullOrWhiteSpace(vm.Item.Url)) return;
        // Shell execute hands the link to the system's default handler; a failure to launch is
        // ignored.
        try { Process.Start(new ProcessStartInfo(vm.Item.Url) { UseShellExecute = true }); }
        catch { }
    }

    // Left dock: click a company/person -> add a dated veille note on THEIR contact card
    void OnAddNews(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not CockpitNewsVm vm) return;
        var repo = SyncCoordinator.Instance.Repository;
        if (repo is null) return;
        var note = VeilleAttach.BuildNote(vm.Item.Title, vm.Item.Source, vm.Item.Date, vm.Item.Url);
        var result = VeilleAttach.AddToContacts(repo, vm.Item.Entity, vm.Item.EntityKind, note,
            Window.GetWindow(this));
        // A null or empty result leaves the previous status text in place.
        if (!string.IsNullOrEmpty(result)) Vm.NewsStatus = result;
    }

    // Takes the cockpit's batch targets, refuses without a configured server, starts the
    // enrichment runner in the background and brings Review into view.
    void RunBatch()
    {
        var repo = SyncCoordinator.Instance.Repository;
        if (repo is null) return;

        var batch = Vm.BatchTargets();
        if (batch.Count == 0) return;

        var s = Core.SettingsService.Load();
        // Both the server address and the secret are required; without either, the user is warned
        // and nothing runs.
        if (string.IsNullOrWhiteSpace(s.ServerUrl) || string.IsNullOrWhiteSpace(s.SyncSecret))
        {
            MessageBox.Show(Loc.Instance.T("pcCockpitNeedsServer"), Loc.Instance.T("pcCockpitBatchTitle"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Not awaited: the run continues in the background while Review is brought forward.
        EnrichmentRunner.RunAsync(batch, repo, s.ServerUrl, s.SyncSecret);
        (System.Windows.Application.Current?.MainWindow as MainWindow)?.ShowReview();
    }
}
