using System.Globalization;
using System.Text.RegularExpressions;

namespace PhoneCrmPc.Core;

/// <summary>
/// Normalisation et affichage des dates d'une fiche contact.
///
/// Format canonique stocké et synchronisé avec Android : ISO strict — "AAAA-MM-JJ"
/// pour une date à année connue, "--MM-JJ" pour une date d'anniversaire sans années
/// (RFC 6350). On ne synchronise jamais le texte tapé tel quel, sinon les fiches
/// PC et téléphone finissent par diverger sur la même date.
/// </summary>
public static class DateField
{
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>
    /// Convertit une saisie libre (JJ/MM/AAAA, AAAA-MM-JJ, JJ/MM, JJ.MM.AAAA…) en ISO.
    /// Renvoie null si la saisie est vide, et la valeur d'origine trimée si elle ne peut
    /// pas être interprétée — pour ne jamais perdre silencieusement ce que l'utilisateur a tapé.
    /// </summary>
    public static string? Normalize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        raw = raw.Trim();
        // Input already in canonical form is returned unchanged, so normalizing twice gives the
        // same result.
        if (Regex.IsMatch(raw, @"^\d{4}-\d{2}-\d{2}$")) return raw;
        if (Regex.IsMatch(raw, @"^--\d{2}-\d{2}$")) return raw;

        // Dots, slashes and dashes are all separators, read as day, month, year, or as year,
        // month, day when the first part has four digits.
        var parts = raw.Split(['/', '-', '.']);
        try
        {
            if (parts.Length == 3)
            {
                var jour = int.Parse(parts[0]);
                var mois = int.Parse(parts[1]);
                var annee = int.Parse(parts[2]);
                if (parts[0].Length == 4) (jour, annee) = (annee, jour);
                if (mois is < 1 or > 12 || jour is < 1 or > 31) return raw;
                // For example, "8/3/2015" becomes "2015-03-08" and "8.3.87" becomes "0087-03-08".
                // A two-digit year is not expanded here.
                return $"{annee:0000}-{mois:00}-{jour:00}";
            }
            if (parts.Length == 2)
            {
                var jour = int.Parse(parts[0]);
                var mois = int.Parse(parts[1]);
                if (mois is < 1 or > 12 || jour is < 1 or > 31) return raw;
                // Two parts form a yearless birthday. For example, "15/04" becomes "--04-15".
                return $"--{mois:00}-{jour:00}";
            }
        }
        catch (FormatException) { return raw; }
        catch (OverflowException) { return raw; }
        // Any other segment count keeps the trimmed text instead of losing it.
        return raw;
    }

    /// <summary>"2018-03-11" → "11 mars 2018" ; "--03-11" → "11 mars". Format canonique ISO → affichage.</summary>
    public static string Format(string iso)
    {
        if (string.IsNullOrWhiteSpace(iso)) return "";
        // A yearless date is parsed against the year 2000 only to name the month, and the year is
        // then dropped from the output.
        if (Regex.IsMatch(iso, @"^--\d{2}-\d{2}$"))
        {
            // Date sans années : on parse contre une année bisextile, sinon le 29/02 serait rejeté
            if (DateTime.TryParseExact("2000-" + iso[2..], "yyyy-MM-dd", null, DateTimeStyles.None, out var md))
                return md.ToString("d MMMM", Fr);
            return iso;
        }
        if (DateTime.TryParseExact(iso, "yyyy-MM-dd", null, DateTimeStyles.None, out var d))
            return d.ToString("d MMMM yyyy", Fr);
        return iso;
    }
}
