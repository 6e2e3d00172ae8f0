using System.Text;
using System.Globalization;

namespace PhoneCrmPc.Core;

/// <summary>
/// Normalises a display name so it can be compared across the platforms
/// (/shared/NameNormalizer.md, byte for byte what Android and Web do):
/// strip accents, lower-case, letters/digits kept, everything else a space,
/// collapse and trim. "Dupont-Lefèvre Jean" → "dupont lefevre jean".
/// </summary>
public static class NameNormalizer
{
    public static string Normalize(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        // FormD splits "è" into "e" plus a combining mark, which the NonSpacingMark check then
        // drops.
        var d = s.Normalize(NormalizationForm.FormD);
        var b = new StringBuilder(d.Length);
        foreach (var c in d)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            switch (c)                       // ligatures: Œ Æ ß have no combining mark
            {
                case 'Œ':
                case 'œ':
                    b.Append("oe");
                    break;
                case 'Æ':
                case 'æ':
                    b.Append("ae");
                    break;
                case 'ß':
                    b.Append("ss");
                    break;
                default:
                    // Punctuation, hyphens and apostrophes become spaces, so "O'Neil" gives "o
                    // neil".
                    b.Append(char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : ' ');
                    break;
            }
        }
        // Splitting and rejoining collapses runs of spaces and trims the ends.
        var fields = b.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return string.Join(' ', fields);
    }

    /// <summary>
    /// Key for underlying-person grouping (distinct GALLERY rows of one person —
    /// a gallery contact and its QuickContact exposé): Normalize, then the words
    /// sorted, so one print's give-first order "Etiennette Zanatta" and the
    /// surname-first of the other print "Zanatta Etiennette" form one group.
    /// Deliberately NOT used for a single contact's folding, which pins the given
    /// name and merges surname words: a person's identity is given-name-first.
    /// </summary>
    public static string MatchKey(string? s)
    {
        var n = Normalize(s);
        if (n.Length == 0) return "";
        var w = n.Split(' ');
        // Ordinal sort, so the key depends only on code units and not on the machine's culture.
        Array.Sort(w, StringComparer.Ordinal);
        return string.Join(' ', w);
    }

    public static bool Matches(string? a, string? b)
    {
        var ka = MatchKey(a);
        // Two empty names never match, because blank input does not make a group.
        return ka.Length > 0 && ka == MatchKey(b);
    }
}
