using System.Text.RegularExpressions;

namespace PhoneCrmPc.Core.Sync;
/// <summary>
/// La saisie du texte libre d’une plage d’horaires, réduite en HH:mm — pour la vue RDV
/// (<see cref="BookingConfig.Week"/>), les plages se saisissent EN TEXTE, façon Outlook.
/// </summary>
public static class BookingHours
{
    /// <summary>
    /// Hour of one or two digits, an optional separator (":", "h", "H" or "."), then optional
    /// two-digit minutes; "8", "8h", "8h00" and "10.30" all match.
    /// </summary>
    private static readonly Regex Heure = new(@"^(\d{1,2})\s*[:hH.]?\s*(\d{2})?$",
        RegexOptions.Compiled);

    /// <summary>
    /// Le texte d’une journée → ses plages en HH:mm, tous formats confondus : "1000-1130", "10-11:30",
    /// "10:00-11:30", "800 - 1000". Null si le texte n’est pas exploitable.
    /// </summary>
    public static List<string[]>? Parse(string? text)
    {
        var brut = (text ?? "").Trim();
        // An empty or blank text is a valid closed day and returns an empty list, unlike unusable
        // text, which returns null.
        if (brut.Length == 0) return new List<string[]>();              // jour sans plage : fermé

        var fenetres = new List<string[]>();
        foreach (var morceau in brut.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var m = morceau.Trim();
            if (m.Length == 0) continue;

            // En and em dashes are accepted as well as the hyphen, since pasted text often
            // contains them.
            var bornes = m.Split(new[] { '-', '–', '—' }, StringSplitOptions.RemoveEmptyEntries);
            // A single time or "10-11-12" rejects the whole day rather than just that piece.
            if (bornes.Length != 2) return null;                        // une plage = un début et une fin
            var debut = Normalise(bornes[0]);
            var fin = Normalise(bornes[1]);
            if (debut is null || fin is null) return null;

            // Une plage renversée ne se devine pas : on le dit.
            if (string.CompareOrdinal(debut, fin) >= 0) return null;
            fenetres.Add(new[] { debut, fin });
        }

        // Plus de 4 plages la même journée : ce n’est plus une journée, c’est une main tremblante.
        return fenetres.Count > 4 ? null : fenetres;
    }

    /// <summary>Une heure brute → HH:mm, ou null si le format est né mort.</summary>
    private static string? Normalise(string brut)
    {
        var x = brut.Trim();
        // Four bare digits are split before matching, so "1000" becomes "10:00"; three digits such
        // as "800" go through the regex as hour "8" and minutes "00".
        if (Regex.IsMatch(x, @"^\d{4}$")) x = x.Substring(0, 2) + ":" + x.Substring(2);

        var m = Heure.Match(x);
        if (!m.Success) return null;

        // Hours above 23 are rejected, so "24:00" cannot close a day; the regex alone would accept
        // it.
        if (!int.TryParse(m.Groups[1].Value, out var heure) || heure > 23) return null;
        var minute = 0;
        if (m.Groups[2].Success)
        {
            if (!int.TryParse(m.Groups[2].Value, out minute) || minute > 59) return null;
        }
        // HH:mm sur deux chiffres chacun : "8" ou "8h00" finissent en "08:00", comparables à la lettre.
        return $"{heure:D2}:{minute:D2}";
    }

    /// <summary>Les plages d’une journée → leur forme lisible : "10:00-11:30, 14:00-15:30"; fermé → "".</summary>
    public static string Format(IReadOnlyList<string[]> windows)
    {
        if (windows is null || windows.Count == 0) return "";
        // Malformed windows that are not pairs are left out of the text instead of making it fail.
        return string.Join(", ", windows.Where(w => w.Length == 2).Select(w => $"{w[0]}-{w[1]}"));
    }
}
