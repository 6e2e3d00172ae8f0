using System.Text.RegularExpressions;

namespace PhoneCrmPc.Core;

/// <summary>
/// Name splitting + sort key. One contact, one full name (given surname), displayed
/// in one of two ORDERS, chosen per device in Settings:
///   • "first" — natural, and our displayed order (first name then the rest);
///   • "last"  — surname first.
/// Changing the order changes the DISPLAY and the SORT only: the full name itself is
/// never fused between the two fields and there is no duplicate name — that was the
/// data bug this replaced.
/// </summary>
public static class NameSort
{
    public const string OrderFirst = "first";
    public const string OrderLast = "last";

    /// The display/sort order. Static, set from the user setting when pages open.
    public static string CurrentOrder { get; set; } = OrderFirst;

    /// <summary>
    /// Phone-number-like strings, for example "+33 (0)6 12.34", are treated as having no name.
    /// </summary>
    private static readonly Regex NumberOnly = new(@"^[+(]?[\d\s().\-]+$", RegexOptions.Compiled);
    private static readonly HashSet<string> Particles = new(StringComparer.Ordinal)
    { "de", "van", "von", "der", "den", "d" };

    /// Splits a displayed full name into first + rest (the surname-first display takes
    /// the real first/last columns). A single word is all surname, no first (number-only gives nothing);
    /// the rest is rejoined with single spaces. Trimmed.
    public static (string First, string Last) SplitDisplayName(string? name)
    {
        var n = (name ?? "").Trim();
        if (n.Length == 0 || NumberOnly.IsMatch(n)) return ("", "");
        var words = Regex.Split(n, @"\s+");
        // "Jean Marie Dupont" gives ("Jean", "Marie Dupont"); "Dupont" gives ("", "Dupont").
        return words.Length == 1 ? ("", words[0]) : (words[0], string.Join(' ', words.Skip(1)));
    }

    /// Sort key. "first" → the full name, normalised. "last" → strip noble-surname
    /// particles (de/van/von/der/den/d, lower-case only) from the front of the SURNAME,
    /// then "lastnamenormal + ' ' + firstnamenormal". first/last pass null/empty when
    /// unknown — the full name is split on the spot (legacy/in-memory).
    public static string SortKey(string? name, string? first, string? last, string? order = null)
    {
        var full = NameNormalizer.Normalize(name);
        // Any order value other than "last" sorts by the full normalised name.
        if ((order ?? CurrentOrder) != OrderLast) return full;
        var f = (first ?? "").Trim();
        var l = (last ?? "").Trim();
        // The name is split only when both parts are unknown; a known first with an empty last
        // falls back to the full key.
        if (f.Length == 0 && l.Length == 0) { var s = SplitDisplayName(name); f = s.First; l = s.Last; }
        if (l.Length == 0) return full;
        var words = NameNormalizer.Normalize(l).Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        while (words.Count > 1 && Particles.Contains(words[0])) words.RemoveAt(0);
        // Trim handles an empty first name: "Dupont" with no first gives "dupont", with no
        // trailing space.
        return (string.Join(' ', words) + ' ' + NameNormalizer.Normalize(f)).Trim();
    }
}
