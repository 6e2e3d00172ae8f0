using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using PhoneCrmPc.Core;
using PhoneCrmPc.Core.Sync;

namespace PhoneCrmPc;

/// <summary>
/// Cache disque des photos de contact. La photo est dans le blob photo_{uuid}.jpg
/// (pas dans le GET contacts) : on la telecharge a la demande, a l'affichage, et on
/// garde les octets en local.
/// </summary>
public sealed class PhotoService
{
    public static PhotoService Instance { get; } = new();

    /// <summary>uuid dont l'image vient de changer (local ou serveur).</summary>
    public event Action<string>? PhotoChanged;

    private readonly string _dir;
    private BlobClient? _client;
    /// <summary>
    /// A null value caches "no photo" so the disk is not read again for that uuid.
    /// </summary>
    private readonly Dictionary<string, BitmapImage?> _mem = new();
    /// <summary>
    /// Uuids whose server check has already been started in this session; each is fetched at most
    /// once.
    /// </summary>
    private readonly HashSet<string> _checked = new();
    /// <summary>Uuids whose photo was set or removed on this PC in this session.</summary>
    private readonly HashSet<string> _local = new();

    private PhotoService()
    {
        _dir = Path.Combine(SettingsService.Dir, "photos");
        Directory.CreateDirectory(_dir);
    }

    private BlobClient? Client()
    {
        if (_client is not null) return _client;
        var s = SettingsService.Load();
        if (string.IsNullOrWhiteSpace(s.ServerUrl) || string.IsNullOrWhiteSpace(s.SyncSecret)) return null;
        return _client = new BlobClient(s.ServerUrl, s.SyncSecret);
    }

    private string DiskPath(string uuid) => Path.Combine(_dir, uuid + ".jpg");

    /// <summary>
    /// Image de ce contact : retourne du local immediatement si dispo, puis (une
    /// fois par uuid et par session) telecharge le blob pour se mettre a jour.
    /// Null si le contact n'a pas de photo.
    /// </summary>
    public BitmapImage? Get(string? uuid)
    {
        if (string.IsNullOrEmpty(uuid)) return null;
        if (_mem.TryGetValue(uuid, out var cached))
        {
            // A cached image is returned at once; the one-time refresh may replace it later
            // through PhotoChanged.
            EnsureServerCheck(uuid);
            return cached;
        }
        BitmapImage? img = null;
        try
        {
            var p = DiskPath(uuid);
            if (File.Exists(p)) img = Load(File.ReadAllBytes(p));
        }
        catch { }
        _mem[uuid] = img;
        EnsureServerCheck(uuid);
        return img;
    }

    private void EnsureServerCheck(string uuid)
    {
        if (_checked.Add(uuid)) _ = RefreshFromServer(uuid);
    }

    /// <summary>Photo choisie localement sur le PC : ecrase le cache et notifie.</summary>
    public void SetLocal(string uuid, byte[] bytes)
    {
        try
        {
            File.WriteAllBytes(DiskPath(uuid), bytes);
            _mem[uuid] = Load(bytes);
            // A local choice marks the uuid as checked so a later server fetch does not overwrite
            // it in this session, and as local so a fetch already in flight does not either.
            _checked.Add(uuid);
            _local.Add(uuid);
            Dispatch(() => PhotoChanged?.Invoke(uuid));
        }
        catch { }
    }

    /// <summary>Photo supprimee localement : initiales en repli.</summary>
    public void RemoveLocal(string uuid)
    {
        try { var p = DiskPath(uuid); if (File.Exists(p)) File.Delete(p); }
        catch { }
        _mem[uuid] = null;
        _checked.Add(uuid);
        _local.Add(uuid);
        Dispatch(() => PhotoChanged?.Invoke(uuid));
    }

    private async Task RefreshFromServer(string uuid)
    {
        try
        {
            var c = Client();
            if (c is null) return;
            var bytes = await c.GetBytesAsync("photo_" + uuid + ".jpg");
            if (_local.Contains(uuid)) return;
            if (bytes is null || bytes.Length == 0)
            {
                // An empty blob means the photo was removed on the server; subscribers are
                // notified only if an image was actually shown.
                var had = _mem.TryGetValue(uuid, out var prev) && prev is not null;
                try { var p = DiskPath(uuid); if (File.Exists(p)) File.Delete(p); } catch { }
                if (had) Dispatch(() => { _mem[uuid] = null; PhotoChanged?.Invoke(uuid); });
                return;
            }
            await File.WriteAllBytesAsync(DiskPath(uuid), bytes);
            var img = Load(bytes);
            // The cache update and notification run on the UI thread, as subscribers touch the UI.
            Dispatch(() => { _mem[uuid] = img; PhotoChanged?.Invoke(uuid); });
        }
        catch { }
    }

    /// <summary>Execute sur le thread du dispatcher WPF (les abonnes touchent l'UI).</summary>
    private static void Dispatch(Action action)
    {
        var d = Application.Current?.Dispatcher;
        if (d is not null && !d.CheckAccess()) d.Invoke(action);
        else action();
    }

    private static BitmapImage Load(byte[] bytes)
    {
        var img = new BitmapImage();
        using var ms = new MemoryStream(bytes);
        img.BeginInit();
        // OnLoad copies the pixels during EndInit, so the stream can be disposed right after;
        // Freeze lets the image cross threads.
        img.CacheOption = BitmapCacheOption.OnLoad;
        img.StreamSource = ms;
        img.EndInit();
        img.Freeze();
        return img;
    }
}
