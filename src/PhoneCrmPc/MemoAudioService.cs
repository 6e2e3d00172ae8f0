using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using PhoneCrmPc.Core;
using PhoneCrmPc.Core.Sync;

namespace PhoneCrmPc;

/// <summary>
/// Cache disque des notes vocales, sur le modele de PhotoService : l'audio est
/// telecharge a la demande depuis le serveur puis garde en local.
/// </summary>
public sealed class MemoAudioService
{
    public static MemoAudioService Instance { get; } = new();

    private readonly string _dir;
    private BlobClient? _client;

    private MemoAudioService()
    {
        _dir = Path.Combine(SettingsService.Dir, "memos");
        Directory.CreateDirectory(_dir);
    }

    private BlobClient? Client()
    {
        // The client is built once from the settings; missing URL or secret leaves it null, and it
        // is retried on the next call.
        if (_client is not null) return _client;
        var s = SettingsService.Load();
        if (string.IsNullOrWhiteSpace(s.ServerUrl) || string.IsNullOrWhiteSpace(s.SyncSecret)) return null;
        return _client = new BlobClient(s.ServerUrl, s.SyncSecret);
    }

    private string DiskPath(string key) => Path.Combine(_dir, key + ".mp3");

    /// <summary>
    /// Chemin local du MP3 de la note : disque, sinon telechargement. null si la
    /// note n'a pas d'audio ou si le reseau echoue.
    /// </summary>
    public async Task<string?> GetLocalPathAsync(string? key, CancellationToken ct = default)
    {
        // Rejects keys that cannot form a file name, so the key cannot escape the memo folder
        // through path characters.
        if (string.IsNullOrWhiteSpace(key) || key.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return null;
        var path = DiskPath(key);
        // A zero-length file counts as missing and is fetched again.
        try { if (File.Exists(path) && new FileInfo(path).Length > 0) return path; } catch { }

        var c = Client();
        if (c is null) return null;
        try
        {
            var bytes = await c.GetMp3Async(key, ct);
            if (bytes is null || bytes.Length == 0) return null;
            await File.WriteAllBytesAsync(path, bytes, ct);
            return path;
        }
        catch { return null; }
    }
}
