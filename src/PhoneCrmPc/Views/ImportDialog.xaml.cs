/*
 * Lets the user pick a contact file and import it, treating it as vCard when the extension says so
 * or the text contains a BEGIN:VCARD marker, and as CSV otherwise. For CSV, each header column
 * gets a ColumnMap holding its guessed field and the value from the row after the header, and
 * every menu change re-runs MapCsv to refresh the row count. OnRun writes either the parsed vCard
 * rows or freshly mapped CSV rows through GenericContactImport.Write. Picking a new file resets
 * all parsed state first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using PhoneCrmPc.Core;
using PhoneCrmPc.Core.Data;
using PhoneCrmPc.Localization;
using Wpf.Ui.Controls;

namespace PhoneCrmPc.Views;

/// <summary>
/// Import d'un fichier de contacts : CSV avec AJUSTEMENT des colonnes (assistant : un
/// aperçu des en-têtes + 1 ligne + la détection automatique, puis un menu « cette
/// colonne → quel champ » pour chacune) ou vCard. Le mappage du CSV est appliqué
/// par PhoneCrmPc.Core.GenericContactImport.
/// </summary>
public partial class ImportDialog : FluentWindow
{
    /// <summary>
    /// Once set to true, later runs cannot clear it because of the |= below.
    /// </summary>
    public bool Imported { get; private set; }

    private readonly Repository _repo;
    private readonly List<FieldOption> _fieldOptions;
    private List<List<string>>? _csvTable;
    private List<GenericContactImport.ImportRow>? _vcfRows;
    private readonly List<ColumnMap> _mapping = new();

    public ImportDialog(Repository repo)
    {
        InitializeComponent();
        _repo = repo;
        // Builds one menu entry per field key, labelled by the localized text "pcImportField_" +
        // key. OnPickFile relies on GuessField returning a key from this list, since First throws
        // when nothing matches.
        _fieldOptions = GenericContactImport.Fields
            .Select(k => new FieldOption(k, Loc.Instance.T("pcImportField_" + k))).ToList();
    }

    private void OnPickFile(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Filter = "CSV / vCard|*.csv;*.vcf;*.vcard|CSV|*.csv|vCard|*.vcf;*.vcard|Tous|*.*",
        };
        if (dlg.ShowDialog() != true) return;
        string content;
        try
        {
            content = File.ReadAllText(dlg.FileName);
        }
        catch
        {
            ResultLabel.Text = Loc.Instance.T("pcImportReadError");
            return;
        }
        FileLabel.Text = System.IO.Path.GetFileName(dlg.FileName);
        // Clears the previous file's rows and mapping so they cannot leak into the preview or into
        // OnRun.
        _csvTable = null;
        _vcfRows = null;
        _mapping.Clear();
        MappingList.ItemsSource = null;
        MapIntro.Visibility = Visibility.Collapsed;
        ResultLabel.Text = "";

        var ext = System.IO.Path.GetExtension(dlg.FileName).ToLowerInvariant();
        // The content check catches vCard data saved under another extension, such as .txt.
        if (ext is ".vcf" or ".vcard" || content.Contains("BEGIN:VCARD", StringComparison.OrdinalIgnoreCase))
        {
            _vcfRows = GenericContactImport.ParseVcf(content);
            PreviewLabel.Text = Loc.Instance.T("pcImportVcfDetected",
                new Dictionary<string, object> { ["count"] = _vcfRows.Count });
            RunButton.IsEnabled = _vcfRows.Count > 0;
            return;
        }

        _csvTable = GenericContactImport.ParseCsvTable(content);
        if (_csvTable == null)
        {
            PreviewLabel.Text = Loc.Instance.T("pcImportReadError");
            RunButton.IsEnabled = false;
            return;
        }
        // A non-null table is assumed to start with its header row.
        var header = _csvTable[0];
        // With a header-only file the sample is empty, so every column shows "" as its example.
        var sample = _csvTable.Count > 1 ? _csvTable[1] : new List<string>();
        for (var i = 0; i < header.Count; i++)
        {
            var guess = GenericContactImport.GuessField(header[i]);
            var map = new ColumnMap
            {
                Header = header[i].Trim(),
                Sample = i < sample.Count ? sample[i].Trim() : "",
                Options = _fieldOptions,
            };
            // Selected is set before Changed is attached, so building the list does not call
            // UpdatePreview once per column. A single call follows once the list is complete.
            map.Selected = _fieldOptions.First(o => o.Key == guess);
            map.Changed = UpdatePreview;
            _mapping.Add(map);
        }
        MappingList.ItemsSource = _mapping;
        MapIntro.Visibility = Visibility.Visible;
        UpdatePreview();
    }

    private void UpdatePreview()
    {
        if (_csvTable == null) return;
        var rows = GenericContactImport.MapCsv(_csvTable, CurrentMapping());
        PreviewLabel.Text = Loc.Instance.T("pcImportPreview",
            new Dictionary<string, object> { ["count"] = rows.Count });
        RunButton.IsEnabled = rows.Count > 0;
    }

    /// <summary>
    /// Yields one key per column in header order. A column with no selection maps to "ignore".
    /// </summary>
    private List<string> CurrentMapping() => _mapping.Select(m => m.Selected?.Key ?? "ignore").ToList();

    private void OnRun(object sender, RoutedEventArgs e)
    {
        List<GenericContactImport.ImportRow> rows;
        // vCard rows win, but after a pick only one of the two sources is non-null.
        if (_vcfRows != null) rows = _vcfRows;
        else if (_csvTable != null) rows = GenericContactImport.MapCsv(_csvTable, CurrentMapping());
        else return;
        if (rows.Count == 0) return;
        // Prevents the same rows from being written twice. Only UpdatePreview or a new pick turns
        // the button back on.
        RunButton.IsEnabled = false;

        var res = GenericContactImport.Write(_repo, rows);
        // For example, Created 0 and Completed 2 gives 2 > 0, so Imported becomes true.
        Imported |= res.Created + res.Completed > 0;
        ResultLabel.Text = Loc.Instance.T("pcImportDone",
            new Dictionary<string, object> { ["created"] = res.Created, ["updated"] = res.Completed });
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    /// <summary>Une option du menu « cette colonne correspond à ».</summary>
    public sealed record FieldOption(string Key, string Label);

    public sealed class ColumnMap : INotifyPropertyChanged
    {
        public string Header { get; init; } = "";
        public string Sample { get; init; } = "";
        public List<FieldOption> Options { get; init; } = new();
        private FieldOption? _selected;
        public FieldOption? Selected
        {
            get => _selected;
            // Notifies the binding first, then calls the dialog's callback, so choosing a field in
            // the menu updates the preview count immediately.
            set { _selected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected))); Changed?.Invoke(); }
        }
        /// <summary>
        /// The dialog sets this public field to UpdatePreview after the initial selection.
        /// </summary>
        public Action? Changed;

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
