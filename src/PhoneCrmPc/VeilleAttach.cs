using System.Windows;
using PhoneCrmPc.Core;
using PhoneCrmPc.Core.Data;
using PhoneCrmPc.Localization;

namespace PhoneCrmPc;

/// <summary>Conserve une info de la veille en note datée sur les fiches de l'entité (personne ou société).</summary>
public static class VeilleAttach
{
    /// <summary>"Veille — 12/05/2025: Title (Source)" then the link on its own line.</summary>
    public static string BuildNote(string title, string source, string date, string url)
    {
        // An item without a date is dated the day it is kept.
        var when = string.IsNullOrWhiteSpace(date) ? DateTime.Now.ToString("d") : date.Trim();
        var line = Loc.Instance.T("pcVeilleNoteLabel") + " — " + when + ": " + title.Trim();
        if (!string.IsNullOrWhiteSpace(source)) line += " (" + source.Trim() + ")";
        return string.IsNullOrWhiteSpace(url) ? line : line + "\n" + url.Trim();
    }

    /// <summary>
    /// Adds the note to every contact the entity names: by name for a person, by company
    /// otherwise. Nothing is written when none matches. Returns the line telling what happened.
    /// </summary>
    public static string AddToContacts(Repository repo, string entity, string entityKind, string note, Window? owner)
    {
        var key = NameNormalizer.Normalize(entity);
        var targets = repo.GetContacts()
            .Where(c => entityKind == "person"
                ? NameNormalizer.Matches(c.Name, entity)
                : key.Length > 0 && NameNormalizer.Normalize(c.Company) == key)
            .ToList();
        if (targets.Count == 0)
            return Loc.Instance.T("pcVeilleNoMatch", new Dictionary<string, object?> { ["entity"] = entity });
        foreach (var c in targets) repo.AddNote(c.Id, note);
        return Loc.Instance.T("pcVeilleAdded", new Dictionary<string, object?> { ["count"] = targets.Count, ["entity"] = entity });
    }
}
