using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Whisper.net;
using PhoneCrmPc.Core;
using PhoneCrmPc.Core.Sync;

namespace PhoneCrmPc.Transcription;

/// Une transcription en cours : identifiée par la clé de l'audio, exposant la progression courante pour qu'un objet présenté après coup (ex. une pastille d'e-mail) puisse rattraper l'état, et la Task à attendre.
public sealed class TranscriptionJob
{
    /// <summary>
    /// Key of the audio blob; it is also the key of this job in TranscriptionService._jobs, so at
    /// most one job per audio runs at a time.
    /// </summary>
    public string AudioKey { get; }
    public Task<string?> Task { get; internal set; } = default!;
    public string LastStatus { get; private set; } = "";
    /// <summary>
    /// -1 means indeterminate progress; values from 0 to 1 are a fraction, and -1 stays until the
    /// first Report.
    /// </summary>
    public double LastFraction { get; private set; } = -1;
    public event Action<string, double>? Progress;
    /// <summary>
    /// LastStatus and LastFraction are stored before the event fires, so a view that subscribes
    /// late can still show the latest state. Handlers run on the background thread that reports.
    /// </summary>
    internal void Report(string status, double fraction) { LastStatus = status; LastFraction = fraction; Progress?.Invoke(status, fraction); }
    internal TranscriptionJob(string audioKey) { AudioKey = audioKey; }
}

/// Transcription des messages vocaux (Whisper). Deux moteurs, choisis par AppSettings.TranscriptionEngine : "server" — le serveur transcrit l'audio qu'il stocke déjà ; sinon Whisper.net embarqué, modèle ggml téléchargé une fois. Le résultat est écrit dans le JSON associé (clé transcription).
public sealed class TranscriptionService
{
    public static TranscriptionService Instance { get; } = new();
    readonly object _gate = new();
    readonly Dictionary<string, TranscriptionJob> _jobs = new();

    /// Transcription en cours sur cet audio, s'il y en a une — lookup seul, pour les objets présentés après coup qui affichent déjà où en est le travail.
    public TranscriptionJob? Ongoing(string audioKey) { lock (_gate) return _jobs.GetValueOrDefault(audioKey); }

    /// Lance une transcription si aucune n'est en cours sur cet audio ; dans tous les cas le travail tourne ensuite en arrière-plan, indépendamment de l'objet qui l'a demandé — fermer une pastille annule sa vue, pas le travail.
    public TranscriptionJob Start(string audioKey, string jsonKey)
    {
        lock (_gate)
        {
            // A second request for the same audio gets the running job back, and its jsonKey is
            // ignored.
            if (_jobs.TryGetValue(audioKey, out var running)) return running; // déjà en cours
            var job = new TranscriptionJob(audioKey);
            // ...sinon on lance un thread d'arrière-plan pour transcrire l'audio.
            job.Task = Task.Run(() => RunAsync(job, audioKey, jsonKey));
            _jobs[audioKey] = job;
            return job;
        }
    }

    /// <summary>
    /// The entry for this audio is removed in finally whether the job succeeds, returns null or
    /// throws, so a later Start can try again. Exceptions surface only through job.Task.
    /// </summary>
    async Task<string?> RunAsync(TranscriptionJob job, string audioKey, string jsonKey)
    {
        try
        {
            var settings = SettingsService.Load();
            // With no server URL or secret, neither engine can fetch the audio or store the text,
            // so the job ends with null.
            if (string.IsNullOrWhiteSpace(settings.ServerUrl) || string.IsNullOrWhiteSpace(settings.SyncSecret)) return null;
            // Any value other than "server" selects the local engine. The same value also picks
            // the model file in WhisperModels.Resolve.
            string? text = settings.TranscriptionEngine == "server"
                ? await TranscribeOnServerAsync(settings, audioKey, job.Report, CancellationToken.None)
                : await TranscribeLocallyAsync(settings, audioKey, job.Report, CancellationToken.None);
            // Empty or whitespace text is never written, so an existing transcription is not
            // replaced by an empty one.
            if (string.IsNullOrWhiteSpace(text)) return null;
            var client = new BlobClient(settings.ServerUrl, settings.SyncSecret);
            // This is a read-modify-write: the other fields of the JSON are kept and only the two
            // transcription keys are replaced. A missing or empty record starts from an empty
            // object.
            var existing = await client.GetStringAsync(jsonKey);
            var obj = string.IsNullOrWhiteSpace(existing) ? new JsonObject() : JsonNode.Parse(existing)!.AsObject();
            obj["transcription"] = text;
            obj["transcriptionSource"] = "pc";
            await client.PutAsync(jsonKey, Encoding.UTF8.GetBytes(obj.ToJsonString()));
            return text;
        }
        finally
        {
            lock (_gate) _jobs.Remove(audioKey);
        }
    }

    /// Télécharge l'audio et le modèle si besoin, décode l'audio en 16 kHz mono, transcrit localement.
    static async Task<string?> TranscribeLocallyAsync(AppSettings settings, string audioKey, Action<string, double>? progress, CancellationToken ct)
    {
        progress?.Invoke("Téléchargement de l'audio…", -1);
        var bytes = await new BlobClient(settings.ServerUrl, settings.SyncSecret).GetMp3Async(audioKey, ct);
        if (bytes is null) return null;
        // The model is checked only after the audio download, so an audio that cannot be fetched
        // never triggers a large model download. Fraction is -1 when the server gives no
        // Content-Length.
        var modelPath = await WhisperModels.EnsureAsync(settings.TranscriptionEngine, (done, total) =>
            progress?.Invoke("Téléchargement du modèle (une seule fois, coupe le VPN si besoin)…", total > 0 ? (double)done / total : -1), ct);
        progress?.Invoke("Décodage de l'audio…", -1);
        // Whisper expects 16 kHz mono samples, which is why the audio is converted here.
        var samples = AudioDecode.Mp3ToMono16k(bytes);
        progress?.Invoke("Transcription en cours… (peut prendre un moment)", -1);
        using var factory = WhisperFactory.FromPath(modelPath);
        using var processor = factory.CreateBuilder().WithLanguage("fr").Build();
        var sb = new StringBuilder();
        await foreach (var segment in processor.ProcessAsync(samples, ct))
            sb.Append(segment.Text);
        // Segment texts are joined with nothing between them, and the result is trimmed at both
        // ends.
        return sb.ToString().Trim();
    }

    /// Le serveur transcrit l'audio qu'il stocke déjà ; le texte revient dans la réponse JSON.
    static async Task<string?> TranscribeOnServerAsync(AppSettings settings, string audioKey, Action<string, double>? progress, CancellationToken ct)
    {
        progress?.Invoke("Transcription sur la VM… (peut prendre un moment)", -1);
        // This timeout covers the whole transcription on the server, not just the transfer, so it
        // is much longer than the model download timeout.
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        // The audio key is escaped because it is sent as a single path segment.
        var url = settings.ServerUrl.TrimEnd('/') + "/api/blobs/" + Uri.EscapeDataString(audioKey) + "/transcribe?lang=fr";
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.SyncSecret);
        using var resp = await http.SendAsync(req, ct);
        // A non-success status returns null with no exception, and RunAsync then writes nothing.
        if (!resp.IsSuccessStatusCode) return null;
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        return doc.RootElement.TryGetProperty("text", out var t) ? t.GetString() : null;
    }
}
