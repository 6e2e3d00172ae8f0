using System.Security.Cryptography;

namespace PhoneCrmPc.Core;

/// <summary>Jeton secret de l'extension Chrome — le seul client autorisé à joindre
/// le serveur local (le CORS est volontairement fermé : n'importe quel site pourrait
/// sinon lire la liste des clients).</summary>
public static class ExtensionPairing
{
    private static readonly object Gate = new();
    private const string Alphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ"; // sans 0/O/1/I/L

    /// <summary>Le jeton, généré au premier appel (8 caractères + tiret : lisible et recopiable).</summary>
    public static string GetOrCreate()
    {
        // Load, generate and save run under one lock, so concurrent first calls in this process
        // cannot each create and save a different token.
        lock (Gate)
        {
            var s = SettingsService.Load();
            if (!string.IsNullOrWhiteSpace(s.ExtensionToken)) return s.ExtensionToken;
            s.ExtensionToken = Generate();
            SettingsService.Save(s);
            return s.ExtensionToken;
        }
    }

    /// <summary>Vrai si le jeton fourni en entrée correspond (canonisé : majuscules,
    /// tirets/espaces accessoires ignorés — on l'a tapé, pas collé au pixel près).</summary>
    public static bool IsValid(string? provided)
    {
        static string Canon(string t) => new(t.Trim().ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        if (string.IsNullOrWhiteSpace(provided)) return false;
        // Validation creates and saves a token if none exists yet.
        var ours = Canon(GetOrCreate());
        // Both sides lose the dash and spaces, so "abcd efgh" matches "ABCD-EFGH".
        return ours.Length > 0 && Canon(provided) == ours;
    }

    private static string Generate()
    {
        var chars = new char[8];
        var bytes = RandomNumberGenerator.GetBytes(chars.Length);
        // Each random byte picks one of the 31 alphabet characters by remainder.
        for (var i = 0; i < chars.Length; i++) chars[i] = Alphabet[bytes[i] % Alphabet.Length];
        // The result always has the shape XXXX-XXXX, which is nine characters including the dash.
        return new string(chars, 0, 4) + "-" + new string(chars, 4, 4);
    }
}
