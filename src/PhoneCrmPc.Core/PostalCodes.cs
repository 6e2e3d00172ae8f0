namespace PhoneCrmPc.Core;

/// <summary>
/// Offline "cities by postal code" lookup — same embedded dataset (BANO commune/CP
/// pairs, Etalab Licence Ouverte) and same contract as the Android app's
/// PostalCodes: five digits → the commune names in data
/// order; anything else → none. Loaded lazily on first lookup.
/// </summary>
public static class PostalCodes
{
    private static Dictionary<string, List<string>>? s_byCode;

    public static IReadOnlyList<string> CitiesFor(string code)
    {
        var c = code.Trim();
        // Exactly five ASCII digits after trimming; "7500", "75 001" and "75001a" all give no
        // result.
        if (c.Length != 5 || !c.All(char.IsAsciiDigit)) return Array.Empty<string>();
        // The load is not locked: two threads may both load on first use, and the last assignment
        // wins.
        return (s_byCode ??= Load()).TryGetValue(c, out var cities) ? cities : Array.Empty<string>();
    }

    private static Dictionary<string, List<string>> Load()
    {
        var byCode = new Dictionary<string, List<string>>();
        using var stream = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("PhoneCrmPc.Core.Resources.cp_fr.csv");
        // A missing resource gives an empty map, so every lookup then returns none instead of
        // throwing.
        if (stream is null) return byCode;
        using var reader = new StreamReader(stream);
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            var cut = line.IndexOf(';');
            // Lines with no ';' or with an empty code are skipped; a repeated code adds its city
            // in file order.
            if (cut <= 0) continue;
            var code = line[..cut];
            if (!byCode.TryGetValue(code, out var cities)) byCode[code] = cities = new List<string>();
            cities.Add(line[(cut + 1)..]);
        }
        return byCode;
    }
}
