using System.Text.Json;

namespace PhoneCrmPc.Core;

/// <summary>
/// Les sources d'enrichissement actives, persistées à part pour rester
/// extensible (on pourra en ajouter sans toucher au reste). Par défaut, les
/// sources gratuites et sans identifiant sont actives ; les signaux sensibles
/// restent opt-in.
/// </summary>
public sealed class EnrichmentSources
{
    /// <summary>
    /// Defaults apply when the setting is new or missing from the saved JSON, because
    /// deserialization keeps the initializer values for absent properties.
    /// </summary>
    public bool Registre { get; set; } = true;
    public bool Pappers { get; set; } = false;     // clé API gratuite, opt-in
    public bool Personne { get; set; } = false;     // nécessite Pappers, opt-in
    public bool Web { get; set; } = true;          // recherche web (DuckDuckGo)
    public bool News { get; set; } = true;         // Google News RSS, sans clé
    public bool Bodacc { get; set; } = true;       // procédures collectives, sans clé
    public bool Wikipedia { get; set; } = true;    // pages Wikipédia, sans clé
    public bool Site { get; set; } = true;         // déduction + extraction du site web
}

/// Paramètres persistés de l'application PC (JSON dans %AppData%).
public sealed class AppSettings
{
    public string Theme { get; set; } = "System";
    /// <summary>Langue : "" = langue du système, sinon un code culture ("fr", "en-US", …).</summary>
    public string Language { get; set; } = "";
    public bool AutoEnrichNewContacts { get; set; } = false;
    public bool KeepPhoneLinkActive { get; set; } = false;
    /// <summary>URL du serveur central (agrégation des appels de toutes les agences),
    /// ex. https://crm.example . Vide = stockage local uniquement.</summary>
    public string ServerUrl { get; set; } = "";
    public string SyncSecret { get; set; } = "";
    /// <summary>False = ancien login fork PCAppSvc, refusé par le serveur durci
    /// (403). True = jeton d'appareil du serveur propre (sync2/d1 ou /api/pc-sync).</summary>
    public bool SyncBearerIsDeviceToken { get; set; } = false;
    /// <summary>Échelle d'interface des listes (1.0 = taille naturelle). Permet d'afficher
    /// plus d'éléments sans que les lignes se touchent.</summary>
    public double FontScale { get; set; } = 1.0;
    /// <summary>Format du tri des noms : "first" = Prénom NOM (ordre naturel), "last" = NOM Prénom.</summary>
    public string NameSortOrder { get; set; } = "first";
    /// <summary>Moteur de transcription : local-small/local-medium/local-large (whisper.cpp, hors-ligne) ou off.</summary>
    public string TranscriptionEngine { get; set; } = "local-medium";
    /// <summary>
    /// The sources are nested as their own JSON object. If it is missing from the file, the
    /// initializer supplies all the defaults above.
    /// </summary>
    public EnrichmentSources EnrichmentSources { get; set; } = new();
    /// <summary>Pourcentage de confiance (0..1) minimal attendu depuis une source publique pour mettre à jour une carte de visite.</summary>
    public double EnrichmentMinConfidence { get; set; } = 0.80;
    /// <summary>Mutualiser, de façon anonyme, le fait qu'un numéro est indésirable. Les résultats agrégés aident ensuite à signaler plus vite les spams. Aucun contenu de conversation n'est envoyé.</summary>
    public bool ShareSpamReports { get; set; } = true;
    /// <summary>Utiliser la base communautaire anonyme de spams pour pré-remplir le libellé sur le téléphone.</summary>
    public bool UseCommunityBase { get; set; } = true;
    /// <summary>Jeton secret de l'extension Chrome appairée. Vide = pas d'extension.</summary>
    public string ExtensionToken { get; set; } = "";
    /// <summary>Micro à capturer pour la voix côté VOUS (périphérique ciblé par son id, ex.
    /// le casque Bluetooth du CRM). Vide = micro par défaut du système. En pratique, WASAPI
    /// tronque les micros BLUETOOTH à ~16 s : d'où la capture du micro filaire sélectionné ici.</summary>
    public string MeetingMicDevice { get; set; } = "";
    /// <summary>Dernière vérification de mise à jour (UTC, ticks ms) — au plus une fois par jour.</summary>
    public long UpdateLastCheckMs { get; set; }
    /// <summary>Version précise déclinée (− ignorer) ; masque la bannière tant qu'une version plus récente est publiée.</summary>
    public int UpdateDeclinedCode { get; set; }
}

/// Charge / sauvegarde les paramètres dans %AppData%\PhoneCrmPc\settings.json.
public static class SettingsService
{
    public static string Dir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PhoneCrmPc");
    /// <summary>
    /// The path is recomputed on each access from Dir, which is fixed at type initialization.
    /// </summary>
    private static string File => Path.Combine(Dir, "settings.json");

    public static AppSettings Load()
    {
        try
        {
            // Properties missing from the file keep their initializer defaults. A literal JSON
            // null deserializes to null and falls back to a fresh instance.
            if (System.IO.File.Exists(File))
                return JsonSerializer.Deserialize<AppSettings>(System.IO.File.ReadAllText(File)) ?? new AppSettings();
        }
        catch { }
        // Any read or parse failure, such as a corrupt file or a bad type, silently yields
        // defaults. The next Save then overwrites the file with those defaults.
        return new AppSettings();
    }

    /// <summary>
    /// Rewrites the whole file from the given instance. Callers should Load, change the instance
    /// and Save, otherwise unrelated settings are reset to defaults.
    /// </summary>
    public static void Save(AppSettings s)
    {
        // This is a no-op when the folder exists. It is needed before the first write on a fresh
        // profile.
        Directory.CreateDirectory(Dir);
        System.IO.File.WriteAllText(File, JsonSerializer.Serialize(s, new JsonSerializerOptions { WriteIndented = true }));
    }
}
