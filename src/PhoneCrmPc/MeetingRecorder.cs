using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NAudio.MediaFoundation;
using NAudio.Wave;

namespace PhoneCrmPc;

/// <summary>
/// Capture d'une reunion : micro choisi, enregistre en local pendant le meeting.
/// La fin produit un m4a unique a envoyer ; cet enregistreur n'en sait rien.
/// </summary>
public sealed class MeetingRecorder : IDisposable
{
    /// <summary>
    /// Capture handle and WAV writer exist only between Start and Stop/Cancel; both are disposed
    /// and nulled together.
    /// </summary>
    private WaveInEvent? _wave;
    private WaveFileWriter? _writer;
    private string? _wavPath;
    private readonly object _gate = new();
    /// <summary>
    /// Last meter levels, one per 100 ms buffer, capped at 300; read from the UI thread and written
    /// from the capture callback, hence _gate.
    /// </summary>
    private readonly Queue<float> _recent = new();
    private DateTime? _started;
    private DateTime? _pausedAt;
    private TimeSpan _pausedTotal = TimeSpan.Zero;

    public bool IsRecording { get; private set; }
    public bool IsPaused { get; private set; }
    /// <summary>0..1, pour le vumetre.</summary>
    public float Level { get; private set; }

    /// <summary>dBFS actuel (-50 = plancher, silence).</summary>
    public double LevelDb { get; private set; } = PlancherDb;

    /// <summary>Micro selectionne ; vide = le premier peripherique.</summary>
    public string DeviceName { get; set; } = "";

    /// <summary>Peripheriques d'enregistrement disponibles (pour le choix du micro).</summary>
    public static List<string> Microphones()
    {
        var noms = new List<string>();
        for (var i = 0; i < WaveInEvent.DeviceCount; i++)
        {
            try { noms.Add(WaveInEvent.GetCapabilities(i).ProductName); }
            catch { }
        }
        return noms;
    }

    /// <summary>
    /// Paused time is excluded: while paused the clock freezes at _pausedAt, e.g. 60 s since start
    /// with 10 s paused gives 50 s.
    /// </summary>
    public TimeSpan Elapsed =>
        IsRecording && _started is { } s ? (_pausedAt ?? DateTime.UtcNow) - s - _pausedTotal : TimeSpan.Zero;

    /// <summary>Plancher affiche comme silence : l'echelle ne descend pas sous ca.</summary>
    private const double PlancherDb = -50d;

    /// <summary>
    /// Le micro ne capte presque rien depuis un bout de temps. Moyenne du vu-metre
    /// sur les dernieres ~30 s (au moins ~10 s) : sous 0,06 c'est un souffle plat.
    /// </summary>
    public bool TooQuiet
    {
        get
        {
            // Needs at least 100 samples (about 10 s at 100 ms buffers) before judging, so a fresh
            // recording is never flagged.
            lock (_gate) return _recent.Count >= 100 && _recent.Average() < 0.06f;
        }
    }

    public static bool HasMicrophone => WaveInEvent.DeviceCount > 0;

    public void Start()
    {
        if (IsRecording) return;
        // Timestamped name in the temp folder so successive meetings never share a WAV file.
        _wavPath = Path.Combine(Path.GetTempPath(), $"elririx_meeting_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}.wav");
        _wave = new WaveInEvent
        {
            DeviceNumber = ResoudreDevice(),
            WaveFormat = new WaveFormat(16000, 16, 1),   // 16 kHz mono : suffit a la parole
            BufferMilliseconds = 100
        };
        // The writer must exist before StartRecording, otherwise the first buffers would reach
        // OnData with nothing to write to.
        _writer = new WaveFileWriter(_wavPath, _wave.WaveFormat);
        _wave.DataAvailable += OnData;
        _wave.StartRecording();
        lock (_gate) _recent.Clear();
        _started = DateTime.UtcNow;
        _pausedAt = null;
        _pausedTotal = TimeSpan.Zero;
        IsRecording = true;
        IsPaused = false;
    }

    private void OnData(object? sender, WaveInEventArgs e)
    {
        // While paused, audio is dropped and the meter keeps its last value; nothing reaches the
        // file.
        if (IsPaused) return;
        // Under _gate, so Stop or Cancel cannot dispose the writer in the middle of a write.
        lock (_gate) _writer?.Write(e.Buffer, 0, e.BytesRecorded);
        short peakRaw = 0;
        for (var i = 0; i + 1 < e.BytesRecorded; i += 2)
        {
            short sample = (short)(e.Buffer[i] | (e.Buffer[i + 1] << 8));
            // Math.Abs(short.MinValue) throws an overflow, so -32768 is mapped to 32767 instead.
            short a = sample == short.MinValue ? short.MaxValue : Math.Abs(sample);
            if (a > peakRaw) peakRaw = a;
        }
        // Peak in dBFS against full scale 32768; e.g. peak 3277 gives about -20 dB. Zero samples
        // go straight to the floor to avoid Log10(0).
        LevelDb = peakRaw == 0 ? PlancherDb : 20d * Math.Log10(peakRaw / 32768d);
        if (LevelDb < PlancherDb) LevelDb = PlancherDb;
        // Maps -50..0 dB onto 0..1 linearly; e.g. -20 dB gives 0.6.
        Level = (float)Math.Clamp((LevelDb - PlancherDb) / (0d - PlancherDb), 0, 1);
        lock (_gate)
        {
            _recent.Enqueue(Level);
            while (_recent.Count > 300) _recent.Dequeue();   // ~30 s d'historique (100 ms)
        }
    }

    public void TogglePause()
    {
        if (!IsRecording) return;
        if (IsPaused)
        {
            // Adds the length of this pause to the total so Elapsed keeps excluding it.
            if (_pausedAt is { } p) _pausedTotal += DateTime.UtcNow - p;
            _pausedAt = null;
            IsPaused = false;
        }
        else
        {
            _pausedAt = DateTime.UtcNow;
            IsPaused = true;
        }
    }

    /// <summary>Stoppe et rend le chemin du m4a a envoyer ; null si rien d'utile.</summary>
    public string? Stop()
    {
        if (!IsRecording) return null;
        // Read before clearing IsRecording, since Elapsed returns zero once recording has stopped.
        var duree = Elapsed;
        IsRecording = false;
        IsPaused = false;
        try { _wave?.StopRecording(); } catch { }
        _wave?.Dispose(); _wave = null;
        // The writer is disposed before encoding so the WAV header is finalised and the file can
        // be reopened; under _gate, as the capture thread may still be delivering a buffer.
        lock (_gate) { _writer?.Dispose(); _writer = null; }
        if (_wavPath is null || !File.Exists(_wavPath)) return null;

        // Un clic qui traine zero seconde : on n'envoie pas un meeting vide.
        if (duree < TimeSpan.FromSeconds(1)) { Cleanup(); return null; }

        // m4a en AAC 32 kbit/s.
        var mpath = Path.ChangeExtension(_wavPath, ".m4a");
        try
        {
            // Media Foundation must be started before EncodeToAac can run.
            MediaFoundationApi.Startup();
            // The AAC encoder takes 16-bit PCM at 44.1 or 48 kHz only, so the 16 kHz capture is
            // resampled on the way.
            using (var wav = new WaveFileReader(_wavPath))
            using (var pcm = new MediaFoundationResampler(wav, new WaveFormat(44100, 16, 1)))
            {
                MediaFoundationEncoder.EncodeToAac(pcm, mpath, 32000);
            }
            // The WAV is deleted only after a successful encode; on failure the caller receives
            // the WAV instead.
            TryDelete(_wavPath);
            _wavPath = null;
            return mpath;
        }
        catch
        {
            var wav = _wavPath;
            _wavPath = null;
            return wav;                 // repli : le wav brut
        }
    }

    /// <summary>Abandonne le meeting : stop + delete le temp, rien a envoyer.</summary>
    public void Cancel()
    {
        if (IsRecording)
        {
            try { _wave?.StopRecording(); } catch { }
            _wave?.Dispose(); _wave = null;
            lock (_gate) { _writer?.Dispose(); _writer = null; }
            IsRecording = false;
            IsPaused = false;
        }
        Cleanup();
    }

    private void Cleanup()
    {
        if (_wavPath is not null) TryDelete(_wavPath);
        _wavPath = null;
    }

    private static void TryDelete(string path) { try { File.Delete(path); } catch { } }

    /// <summary>Le micro choisi par nom ; retombe sur le defaut s'il a disparu.</summary>
    private int ResoudreDevice()
    {
        // Empty name or a device no longer present both fall back to device 0.
        if (DeviceName.Length == 0) return 0;
        var idx = Microphones().FindIndex(n => string.Equals(n, DeviceName, StringComparison.OrdinalIgnoreCase));
        return idx >= 0 ? idx : 0;
    }

    public void Dispose() => Cancel();
}
