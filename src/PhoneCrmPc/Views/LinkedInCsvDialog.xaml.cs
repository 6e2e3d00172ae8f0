/*
 * Lets the user pick a LinkedIn connections CSV, parses it, and pairs each row with an existing
 * contact whose name match key is the same. LoadFile fills _rows and _matches together, and
 * OnImport depends on both. A row whose index is in _matches updates that contact, and any other
 * row creates a new contact. The two checkboxes decide whether each branch runs, and rows that are
 * not written are counted as skipped. Imported tells the caller whether anything was written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using Microsoft.Win32;
using PhoneCrmPc.Core;
using PhoneCrmPc.Core.Data;
using PhoneCrmPc.Localization;
using Wpf.Ui.Controls;

namespace PhoneCrmPc.Views;

/// <summary>
/// LinkedIn CSV import dialog. Opens an exported Connections.csv, matches each
/// person to existing contacts by normalized name, and imports
/// the rows with LinkedIn provenance.
/// </summary>
public partial class LinkedInCsvDialog : FluentWindow
{
    private readonly Repository _repo;
    /// <summary>
    /// Replaced on every load; its indexes are the keys of _matches, so the two must always come
    /// from the same load.
    /// </summary>
    private List<LinkedInConnection> _rows = new();
    // Row index -> Id of the matching existing contact.
    private readonly Dictionary<int, string> _matches = new();
    // True when at least one contact was updated or created.
    public bool Imported { get; private set; }

    public LinkedInCsvDialog(Repository repo)
    {
        _repo = repo;
        InitializeComponent();
    }

    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = Loc.Instance.T("pcLinkedinCsvFilter") + "|*.csv", FileName = "Connections.csv" };
        if (dlg.ShowDialog(this) != true) return;
        LoadFile(dlg.FileName);
    }

    private void LoadFile(string path)
    {
        PathBox.Text = path;
        ReportText.Visibility = Visibility.Collapsed;
        // Both are cleared before parsing, so a failed load leaves no stale rows or matches behind
        // for OnImport.
        _rows = new();
        _matches.Clear();
        List<LinkedInConnection>? parsed = null;
        // A null result from Parse is handled the same way as an exception.
        try { parsed = LinkedInConnectionsCsv.Parse(File.ReadAllText(path, Encoding.UTF8)); } catch { /* unreadable -> treated as invalid below */ }
        if (parsed == null)
        {
            ErrorText.Text = Loc.Instance.T("pcLinkedinCsvInvalid");
            ErrorText.Visibility = Visibility.Visible;
            PreviewText.Visibility = Visibility.Collapsed;
            ImportButton.IsEnabled = false;
            return;
        }
        ErrorText.Visibility = Visibility.Collapsed;
        _rows = parsed;
        // Build name index of existing contacts, first match wins.
        var byKey = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var c in _repo.GetContacts())
        {
            var key = NameNormalizer.MatchKey(c.Name);
            // Empty keys are never indexed, so contacts and rows whose names normalize to nothing
            // cannot match one another.
            if (key.Length > 0 && !byKey.ContainsKey(key)) byKey[key] = c.Id;
        }
        for (var i = 0; i < _rows.Count; i++)
        {
            var key = NameNormalizer.MatchKey(_rows[i].FullName);
            if (key.Length > 0 && byKey.TryGetValue(key, out var id)) _matches[i] = id;
        }
        PreviewText.Text = Loc.Instance.T("pcLinkedinCsvPreview", new Dictionary<string, object?>
        {
            ["total"] = _rows.Count, ["matched"] = _matches.Count, ["create"] = _rows.Count - _matches.Count
        });
        PreviewText.Visibility = Visibility.Visible;
        // A file that parses to zero rows shows the preview but cannot be imported.
        ImportButton.IsEnabled = _rows.Count > 0;
    }

    private void OnImport(object sender, RoutedEventArgs e)
    {
        var updateExisting = UpdateExistingBox.IsChecked == true;
        var createUnknown = CreateUnknownBox.IsChecked == true;
        int updated = 0, created = 0, skipped = 0;
        // The button stays disabled during the loop, and the finally block restores it even if a
        // repository call throws.
        ImportButton.IsEnabled = false;
        try
        {
            for (var i = 0; i < _rows.Count; i++)
            {
                var row = _rows[i];
                if (_matches.TryGetValue(i, out var id))
                {
                    if (!updateExisting) { skipped++; continue; }
                    var detail = _repo.GetContactDetail(id);
                    // A matched contact that no longer has a detail record is skipped rather than
                    // recreated.
                    if (detail == null) { skipped++; continue; }
                    var changed = LinkedInImportWriter.Complete(_repo, id, detail,
                        position: row.Position, company: row.Company, email: row.Email, phone: null,
                        linkedinUrl: row.Url, location: null, locationLabel: "Localisation");
                    // A match counts as updated only when Complete reports at least one changed
                    // field.
                    if (changed.Count > 0) updated++; else skipped++;
                }
                else
                {
                    if (!createUnknown) { skipped++; continue; }
                    // The company is already stored at insert, so the completion call below passes
                    // null for it.
                    var uuid = _repo.InsertContactLocal(row.FullName, row.Company.Trim());
                    var cid = _repo.ContactIdByUuid(uuid);
                    if (cid != null)
                    {
                        var detail = _repo.GetContactDetail(cid);
                        if (detail != null)
                            LinkedInImportWriter.Complete(_repo, cid, detail,
                                position: row.Position, company: null, email: row.Email, phone: null,
                                linkedinUrl: row.Url, location: null, locationLabel: "Localisation");
                    }
                    // The contact counts as created even if the id lookup or detail fetch fails,
                    // because the insert has already happened.
                    created++;
                }
            }
        }
        finally
        {
            ImportButton.IsEnabled = _rows.Count > 0;
        }
        // Once set, Imported stays true for later imports in the same dialog.
        if (updated > 0 || created > 0) Imported = true;
        ReportText.Text = Loc.Instance.T("pcLinkedinCsvReport", new Dictionary<string, object?>
        {
            ["updated"] = updated, ["created"] = created, ["skipped"] = skipped
        });
        ReportText.Visibility = Visibility.Visible;
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
