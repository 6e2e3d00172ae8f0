/*
 * Code-behind for the contact grid page, whose view model is built on the shared repository.
 * Toolbar handlers either toggle a popup or open a modal dialog (import, LinkedIn CSV, duplicates,
 * batch enrichment). After a dialog closes, the grid reloads only when the dialog reports a
 * change; the generic import always reloads. Grid edit events flag the view model as editing
 * between begin and end, and on commit map the bound column to a field key and save the trimmed
 * text.
 */
using System.Windows;
using System.Windows.Controls;
using PhoneCrmPc.Core.Data;
using PhoneCrmPc.ViewModels;

namespace PhoneCrmPc.Views;

public partial class DataPage : Page
{
    public DataPage()
    {
        InitializeComponent();
        DataContext = new DataViewModel(SyncCoordinator.Instance.Repository);
    }

    void OnColumnsClick(object sender, RoutedEventArgs e)
        => ColumnsPopup.IsOpen = !ColumnsPopup.IsOpen;

    void OnFiltersClick(object sender, RoutedEventArgs e)
        => FiltersPopup.IsOpen = !FiltersPopup.IsOpen;

    void OnImportClick(object sender, RoutedEventArgs e)
    {
        (Window.GetWindow(this) as MainWindow)?.OpenImportDialog();
        // No result is read back from the import dialog, so the grid reloads after every import
        // attempt.
        if (DataContext is DataViewModel vm) vm.Reload();
    }

    // LinkedIn's exported Connections.csv, beside the generic import.
    void OnLinkedInCsvClick(object sender, RoutedEventArgs e)
    {
        var repo = SyncCoordinator.Instance.Repository;
        if (repo is null) return;
        var dlg = new LinkedInCsvDialog(repo) { Owner = Window.GetWindow(this) };
        dlg.ShowDialog();
        if (dlg.Imported && DataContext is DataViewModel vm) vm.Reload();
    }

    void OnDuplicatesClick(object sender, RoutedEventArgs e)
    {
        var repo = SyncCoordinator.Instance.Repository;
        if (repo is null) return;
        var dlg = new DuplicatesWindow(repo) { Owner = Window.GetWindow(this) };
        dlg.ShowDialog();
        if (dlg.ViewModel.MergedAny && DataContext is DataViewModel vm) vm.Reload();
    }

    // Batch enrich the grid's current selection in a modal window; the grid reloads when
    // anything was applied.
    void OnBatchEnrichClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not DataViewModel vm) return;
        var batch = vm.SelectedForEnrichment();
        if (batch.Count == 0) return;

        var s = Core.SettingsService.Load();
        if (string.IsNullOrWhiteSpace(s.ServerUrl) || string.IsNullOrWhiteSpace(s.SyncSecret))
        {
            MessageBox.Show(Localization.Loc.Instance.T("pcDataEnrichNeedsServer"), Localization.Loc.Instance.T("pcDataEnrichTitle"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Estimated minutes assume about 25 seconds per contact, using integer division with a
        // floor of 1. For example, 10 contacts give 250 / 60 = 4, and 2 contacts give 50 / 60 = 0,
        // raised to 1.
        int mins = Math.Max(1, batch.Count * 25 / 60);
        var body = Localization.Loc.Instance.T("pcDataEnrichConfirm", new Dictionary<string, object>
        {
            ["count"] = batch.Count,
            ["mins"] = mins,
        });
        if (MessageBox.Show(body, Localization.Loc.Instance.T("pcDataEnrichSelectionTitle"),
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        // The repository is read again after the confirmation, and a null repository ends the
        // handler without opening the window.
        var repo = SyncCoordinator.Instance.Repository;
        if (repo is null) return;

        var win = new BatchEnrichmentWindow(repo, batch, s.ServerUrl, s.SyncSecret)
            { Owner = Window.GetWindow(this) };
        win.ShowDialog();
        if (win.ViewModel.Applied) vm.Reload();
    }

    void OnBeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
    {
        if (DataContext is DataViewModel vm) vm.IsEditing = true;
    }

    void OnCellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        // clear the editing flag on every end (commit or cancel)
        if (DataContext is DataViewModel editVm) editVm.IsEditing = false;
        // A cancelled edit has already cleared the flag above and saves nothing.
        if (e.EditAction != DataGridEditAction.Commit) return;
        if (e.Row.Item is not GridRowVm row || e.EditingElement is not TextBox tb) return;
        // Columns that are not bound through a Binding yield a null path, so nothing is saved for
        // them.
        var path = (e.Column as DataGridBoundColumn)?.Binding is System.Windows.Data.Binding b ? b.Path.Path : null;
        // Only these four bound properties map to stored field keys; an edit in any other column
        // is dropped.
        var field = path switch
        {
            "Company" => "company",
            "Email" => "email",
            "JobTitle" => "job_title",
            "Address" => "address",
            _ => null,
        };
        if (field is null) return;
        if (DataContext is DataViewModel vm) vm.SaveField(row, field, tb.Text.Trim());
    }
}
