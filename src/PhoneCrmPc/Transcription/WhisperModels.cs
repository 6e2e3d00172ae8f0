using System.IO;
using System.Net.Http;
using PhoneCrmPc.Core;

namespace PhoneCrmPc.Transcription;

/// Modèles Whisper "ggml" tenus dans le sous-dossier models des réglages, téléchargés depuis huggingface au premier usage (il peut falloir sortir du VPN pour ça) ; un seul téléchargement simultané par modèle, quel que soit l'endroit de l'appli qui le demande — un second appelant s'abonne au téléchargement en cours plutôt que d'en lancer un autre.
static class WhisperModels
{
    /// <summary>
    /// Models live beside the settings, so they survive app updates. Delete and Size act on the
    /// same path.
    /// </summary>
    public static string Dir { get; } = Path.Combine(SettingsService.Dir, "models");
    static readonly object Gate = new();
    static readonly Dictionary<string, Download> Downloads = new();

    /// <summary>
    /// Only "local-large" selects the large model; every other engine value, including unknown
    /// ones, falls back to medium.
    /// </summary>
    static (string File, string Url) Resolve(string engine) => engine == "local-large"
        ? ("ggml-large-v3.bin", "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-large-v3.bin")
        : ("ggml-medium.bin", "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-medium.bin");

    public static bool IsPresent(string engine) => File.Exists(Path.Combine(Dir, Resolve(engine).File));
    public static long? Size(string engine) { var p = Path.Combine(Dir, Resolve(engine).File); return File.Exists(p) ? new FileInfo(p).Length : null; }
    public static void Delete(string engine) { var p = Path.Combine(Dir, Resolve(engine).File); if (File.Exists(p)) File.Delete(p); }

    /// Chemin du modèle, téléchargé si besoin — l'éventuel téléchargement est partagé avec tous les appelants (un seul par moteur, écrit dans un fichier .part puis renommé).
    public static async Task<string> EnsureAsync(string engine, Action<long, long>? progress, CancellationToken ct = default)
    {
        Directory.CreateDirectory(Dir);
        var (file, url) = Resolve(engine);
        var path = Path.Combine(Dir, file);
        // A finished file short-circuits before the lock. A partial download is never found here
        // because it stays under the .part name until the move.
        if (File.Exists(path)) return path;
        Download dl;
        lock (Gate)
        {
            // Downloads are keyed by file, so two engines that resolve to the same file share one
            // download.
            if (!Downloads.TryGetValue(file, out dl!))
            {
                dl = new Download();
                dl.Task = DownloadAsync(url, path, dl);
                // The entry is removed on success, failure or fault alike, so a failed download
                // can be retried by the next call.
                dl.Task.ContinueWith(_ => { lock (Gate) Downloads.Remove(file); }, TaskScheduler.Default);
                Downloads[file] = dl;
            }
        }
        if (progress is not null)
        {
            dl.Progress += progress;
            // Done > 0 means at least one chunk has arrived. Before that there is nothing to
            // replay.
            if (dl.Done > 0) progress(dl.Done, dl.Total); // rattrape l'état dans le cas où le fil a démarré avant l'abonnement
        }
        try
        {
            // WaitAsync cancels only this caller's wait; the shared download keeps running for the
            // others.
            return await dl.Task.WaitAsync(ct);
        }
        finally
        {
            if (progress is not null) dl.Progress -= progress;
        }
    }

    static async Task<string> DownloadAsync(string url, string path, Download dl)
    {
        var tmp = path + ".part";
        // This timeout bounds each await on the client, not the body read, so long downloads are
        // not cut off.
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
        using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        resp.EnsureSuccessStatusCode();
        // Total is 0 when the length is unknown, and EnsureAsync then reports -1.
        var total = resp.Content.Headers.ContentLength ?? 0;
        await using var src = await resp.Content.ReadAsStreamAsync();
        await using var dst = File.Create(tmp);
        var buf = new byte[1 << 20];
        long done = 0;
        int n;
        while ((n = await src.ReadAsync(buf)) > 0) { await dst.WriteAsync(buf.AsMemory(0, n)); done += n; dl.Report(done, total); }
        // The file is disposed explicitly before the move, because a file that is still open
        // cannot be renamed.
        await dst.DisposeAsync();
        // The rename makes the model appear all at once. A crash leaves only the .part file, which
        // is overwritten by File.Create on the next try.
        File.Move(tmp, path, overwrite: true);
        return path;
    }

    /// Un téléchargement partagé entre tous les appelants sur le même modèle — chaque objet s'abonne avec le compteur qu'il veut, le travail tourne en arrière-plan quoi qu'il arrive à ceux qui l'ont demandé (fermer une fenêtre pendant un téléchargement ne l'interrompt pas).
    sealed class Download
    {
        public Task<string> Task = default!;
        public long Done, Total;
        public event Action<long, long>? Progress;
        public void Report(long done, long total) { Done = done; Total = total; Progress?.Invoke(done, total); }
    }
}
