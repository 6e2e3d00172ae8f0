/*
 * Decodes in-memory MP3 bytes into one mono 16 kHz float array by chaining NAudio sample providers
 * (downmix, resample) and draining them into a list.
 */
using System.Collections.Generic;
using System.IO;
using NAudio.Wave;

namespace PhoneCrmPc.Transcription;

internal static class AudioDecode
{
    /// <summary>MP3 (MediaFoundation through NAudio) → mono float PCM at 16 kHz, the input format Whisper takes.</summary>
    public static float[] Mp3ToMono16k(byte[] mp3)
    {
        using var ms = new MemoryStream(mp3);
        using var reader = new StreamMediaFoundationReader(ms);
        ISampleProvider sp = reader.ToSampleProvider();
        if (sp.WaveFormat.Channels > 1)
            sp = new NAudio.Wave.SampleProviders.StereoToMonoSampleProvider(sp);
        if (sp.WaveFormat.SampleRate != 16000)
            sp = new NAudio.Wave.SampleProviders.WdlResamplingSampleProvider(sp, 16000);
        // Starts with room for 30 seconds at 16 kHz; longer audio just grows the list.
        var list = new List<float>(16000 * 30);
        var buf = new float[16000];
        int n;
        while ((n = sp.Read(buf)) > 0)
            list.AddRange(n == buf.Length ? buf : buf[..n]);
        return list.ToArray();
    }
}
