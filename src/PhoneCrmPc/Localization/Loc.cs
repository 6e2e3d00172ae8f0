using System.ComponentModel;
using System.IO;
using System.Windows.Markup;
using System.Windows.Data;

namespace PhoneCrmPc.Localization;

/// Traductions runtime depuis les .arb (embarqués dans le binaire, clés partagées avec Flutter) — indexeur notifiant : le XAML fait Text="{l:T rec_start}" et passe automatiquement à la langue.
public sealed class Loc : INotifyPropertyChanged
{
    public static Loc Instance { get; } = new();
    public string Current { get; private set; } = "fr";

    public event PropertyChangedEventHandler? PropertyChanged;

    // Ordre de résolution : réglage explicite (s'il figure ici) → langue Windows → fr.
    // Ajouter une langue : une ressource app_<code>.arb + une entrée dans ce tableau.
    public static readonly (string Code, string Name)[] Languages =
    [
        ("fr", "Français"),
        ("en", "English"),
        ("es", "Español"),
        ("pt", "Português"),
        ("de", "Deutsch"),
        ("it", "Italiano"),
    ];

    Dictionary<string, string> _map = new(StringComparer.Ordinal);

    private Loc() => Load(Current);

    /// <summary>
    /// A missing key returns the key itself, so untranslated text stays visible instead of blank.
    /// </summary>
    public string this[string key] => _map.TryGetValue(key, out var value) ? value : key; // clé manquante → la clé elle-même (repère visible en test)
    public string T(string key) => this[key];

    /// Comme T, avec L10n.format Flutter : "{nom}" remplacés par les valeurs de args — le texte sort de l'arb embarqué, pas du source.
    public string T(string key, IReadOnlyDictionary<string, object?> args)
    {
        var s = this[key];
        // Each placeholder is replaced in turn with plain text, with no escaping. Null values
        // become empty strings, and placeholders with no matching argument stay as they are.
        foreach (var (k, v) in args) s = s.Replace("{" + k + "}", v?.ToString() ?? "");
        return s;
    }

    /// "" / inconnu → langue Windows → "fr" ; "system" → suit Windows.
    public static string Resolve(string? pref)
    {
        if (!string.IsNullOrWhiteSpace(pref))
        {
            var p = pref.Trim().ToLowerInvariant();
            // Only a code listed in Languages is accepted. "system" and unknown codes fall through
            // to the Windows language.
            if (Languages.Any(l => l.Code == p)) return p;
        }
        var sys = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
        return Languages.Any(l => l.Code == sys) ? sys : "fr";
    }

    public void SetLanguage(string code)
    {
        var c = Resolve(code);
        // The Count check forces a load when the table is empty, for example when the resources
        // for the current language were missing.
        if (c == Current && _map.Count > 0) return;
        Load(c);
        Current = c;
        // "Item[]" is the WPF property name for the indexer, so it updates every binding of the
        // form [key].
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]")); // tous les liens {l:T}/{Binding [key]} se rafraîchissent
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Current)));
    }

    void Load(string code)
    {
        // The new table is built in full before it replaces _map, so readers never see a
        // half-loaded table.
        var merged = new Dictionary<string, string>(StringComparer.Ordinal);
        // 1. la base Flutter (.arb partagés avec l'appli mobile).
        MergeJson(merged, ReadResource($"app_{code}.arb"));
        // 2. les surcharges PC — ressources l10n.pc*.json, fusionnées par-dessus.
        var a = typeof(Loc).Assembly;
        var suffix = $".{code}.json";
        // Both suffixes are accepted, so an override resource can use either name. When both exist
        // for the same key, the later resource in the enumeration wins.
        var legacySuffix = $"_{code}.json"; // ancienne convention de nommage
        foreach (var name in a.GetManifestResourceNames())
            if (name.StartsWith("PhoneCrmPc.Resources.l10n.pc", StringComparison.Ordinal)
                && (name.EndsWith(suffix, StringComparison.Ordinal) || name.EndsWith(legacySuffix, StringComparison.Ordinal)))
            {
                using var s = a.GetManifestResourceStream(name);
                if (s != null) using (var r = new StreamReader(s)) MergeJson(merged, r.ReadToEnd());
            }
        // If the language has no resources at all, the table is empty and every lookup shows its
        // key.
        _map = merged;
    }

    /// Fusionne les chaînes d'un JSON dans la table.
    static void MergeJson(Dictionary<string, string> map, string? json)
    {
        if (string.IsNullOrEmpty(json)) return;
        using var doc = System.Text.Json.JsonDocument.Parse(json);
        foreach (var prop in doc.RootElement.EnumerateObject())
            if (prop.Name.Length > 0 && prop.Name[0] != '@' && prop.Value.ValueKind == System.Text.Json.JsonValueKind.String) // '@@locale' & co. → ignorés
                map[prop.Name] = prop.Value.GetString() ?? "";
    }

    static string? ReadResource(string file)
    {
        var a = typeof(Loc).Assembly;
        var name = "PhoneCrmPc.Resources.l10n." + file;
        using var s = a.GetManifestResourceStream(name);
        if (s == null) return null;
        using var r = new StreamReader(s);
        return r.ReadToEnd();
    }
}

/// {l:T cle} dans le XAML — liaison dynamique au Loc.
[MarkupExtensionReturnType(typeof(object))]
public sealed class TExtension : MarkupExtension
{
    [ConstructorArgument("key")] public string Key { get; set; } = "";
    public TExtension() { }
    public TExtension(string key) { Key = key; }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // Binding to the indexer, rather than resolving the text once, is what lets the text
        // change when SetLanguage raises "Item[]".
        var b = new Binding($"[{Key}]") { Source = Loc.Instance, Mode = BindingMode.OneWay };
        return b.ProvideValue(serviceProvider);
    }
}
