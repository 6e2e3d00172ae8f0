using System.Text;

namespace PhoneCrmPc.Core;

/// <summary>
/// Mise en forme à la frappe d'un champ de date : l'utilisateur tape les chiffres
/// dans l'ordre (08032015 ou 0803) et le séparateur "/" est ajouté au milieu de la
/// saisie au fil de l'eau.
///
/// Volontairement pas de <c>MaskedTextBox</c> : ses contraintes adossées au tampon
/// interne font des manips (NumLock, collage "--02-15", anniversaire sans année)
/// des usines à gaz, et on finirait assez vite par sauvegarder innerBuffer au lieu
/// du texte tapé. Cette logique pure vit ici pour pouvoir être testée.
/// </summary>
public static class DateInput
{
    public const int MaxDigits = 8;

    /// <summary>"08/03/2015" → "08032015". Ignore toutes les lettres et ponctuations — il n'y a rien d'autre à taper.</summary>
    public static string Digits(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var output = new StringBuilder(MaxDigits);
        foreach (var c in text)
        {
            if (c is >= '0' and <= '9')
            {
                output.Append(c);
                // Anything past eight digits is discarded. That is enough for DDMMYYYY.
                if (output.Length == MaxDigits) break;
            }
        }
        return output.ToString();
    }

    /// <summary>"08031987" → "08/03/1987". Coupe propre — pas d'heuristique "ça ressemble à une date" ici, l'utilisateur est devant nous.</summary>
    public static string FormatDigits(string digits)
    {
        // With two or fewer digits no separator is added yet. "0803" gives "08/03", and "080320"
        // gives "08/03/20".
        if (digits.Length <= 2) return digits;
        if (digits.Length <= 4) return digits[..2] + "/" + digits[2..];
        return digits[..2] + "/" + digits[2..4] + "/" + digits[4..];
    }

    /// <summary>Chiffres et "/" seuls : le schéma JJ/MM/AAAA (ou JJ/MM, anniversaire sans année). Une saisie qui contient du texte
    /// libre n'est pas notre problème ici : on ne force pas le masque dessus, on la laisse telle quelle pour que le
    /// TryParse du getter tranche à la sauvegarde.</summary>
    public static bool IsMaskable(string? text)
    {
        if (string.IsNullOrEmpty(text)) return true;
        foreach (var c in text)
        {
            // The pattern "< '0' or > '9'" binds as one test, so this rejects any character that
            // is neither a digit nor a slash.
            if (c != '/' && c is < '0' or > '9') return false;
        }
        return true;
    }

    /// <summary>"8/3/2015" → "08032015", "15/04" → "1504", "--02-15" → "1502". Pas un TryParse strict : on veut
    /// seulement isoler les chiffres de chaque segment, en conservant l'ORDRE du schéma (JJ/MM/AAAA pour un collé
    /// jour/mois/année, AAAA-MM-JJ pour ISO, --MM-JJ ou JJ/MM pour un anniversaire sans année), pour que
    /// <see cref="FormatDigits"/> retrouve jour/mois/année. Si le texte n'a pas l'air d'une date découpée en segments,
    /// on se rabat sur <see cref="Digits"/>.</summary>
    public static string DigitsFromPaste(string pasted)
    {
        if (string.IsNullOrWhiteSpace(pasted)) return "";
        var text = pasted.Trim();
        var parts = SplitSegments(text);

        // The ISO yearless form puts the month first, so the segments are swapped. For example,
        // "--02-15" becomes "1502", which is day then month.
        if (text.StartsWith("--", StringComparison.Ordinal) && parts.Length == 2 && parts[0].Length <= 2 && parts[1].Length <= 2)
            return Pad2(parts[1]) + Pad2(parts[0]);

        if (parts.Length == 3)
        {
            // A four-digit first segment is read as ISO year-month-day. For example, "2015-3-8"
            // becomes "08032015".
            if (parts[0].Length == 4 && parts[1].Length <= 2 && parts[2].Length <= 2)
                return Pad2(parts[2]) + Pad2(parts[1]) + parts[0];
            if (parts[0].Length <= 2 && parts[1].Length <= 2 && parts[2].Length <= 4)
                return Pad2(parts[0]) + Pad2(parts[1]) + ExpandYear(parts[2]);
        }
        if (parts.Length == 2 && parts[0].Length <= 2 && parts[1].Length <= 2)
            return Pad2(parts[0]) + Pad2(parts[1]);
        // When no segment shape matches, the result is every digit in order, capped at eight.
        return Digits(text);
    }

    /// <summary>Position du curseur immédiatement après les <paramref name="digitCount"/> premiers chiffres de
    /// <paramref name="formatted"/> ("01/07/1987" avec 4 → 5, juste après "07").</summary>
    public static int CaretAfterDigits(string formatted, int digitCount)
    {
        if (digitCount <= 0) return 0;
        var counted = 0;
        for (var i = 0; i < formatted.Length; i++)
        {
            if (formatted[i] is >= '0' and <= '9')
                if (++counted == digitCount) return i + 1;
        }
        // If the text has fewer digits than requested, the caret goes to the end.
        return formatted.Length;
    }

    private static string[] SplitSegments(string text) =>
        text.Split(['/', '-', '.', ' ', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(p => p.All(c => c is >= '0' and <= '9') && p.Length > 0).ToArray();

    private static string Pad2(string part) => part.Length == 1 ? "0" + part : part;

    /// <summary>JJ/MM/AA sur deux chiffres seulement : 00-49 = années 2000, 50-99 = 1900.</summary>
    private static string ExpandYear(string year)
    {
        if (year.Length != 2) return year;
        var value = int.Parse(year);
        // For example, "49" becomes "2049" and "50" becomes "1950".
        return (value <= 49 ? 2000 + value : 1900 + value).ToString("0000");
    }
}
