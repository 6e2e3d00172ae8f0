using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

namespace PhoneCrmPc;

/// <summary>
/// OCR natif Windows (WinRT, sans telechargement) pour lire les contacts depuis
/// une capture d'ecran du telephone.
///
/// Le moteur plafonne les dimensions a OcrEngine.MaxImageDimension : l'image est
/// ramenee a cette largeur puis lue par bandes horizontales qui se chevauchent.
/// </summary>
public static class ScreenshotOcr
{
    /// <summary>
    /// Each band advances by MaxImageDimension minus this many pixels.
    /// </summary>
    private const int Overlap = 48;   // une ligne coupee a une borne de bande reste lisible dans la suivante

    private static OcrEngine? CreateEngine()
    {
        // Les langues du profil utilisateur d'abord, toutes celles installees ensuite.
        var engine = OcrEngine.TryCreateFromUserProfileLanguages();
        if (engine is not null) return engine;
        foreach (var lang in OcrEngine.AvailableRecognizerLanguages)
        {
            engine = OcrEngine.TryCreateFromLanguage(lang);
            if (engine is not null) return engine;
        }
        return null;
    }

    /// <summary>
    /// Reconnait une image PNG/JPEG et rend les lignes de texte, dans l'ordre de la
    /// capture. Null = aucun moteur de reconnaissance dispo (langue non installee sous
    /// Windows) ; une exception remonte telle quelle a l'appelant.
    /// </summary>
    public static async Task<string?> RecognizeAsync(byte[] image)
    {
        var engine = CreateEngine();
        if (engine is null) return null;

        using var mem = new MemoryStream(image);
        var src = await BitmapDecoder.CreateAsync(mem.AsRandomAccessStream());

        var limit = OcrEngine.MaxImageDimension;
        // Mise a l'echelle sur la largeur seulement ; la hauteur est traitee par bandes.
        var scale = Math.Min(1.0, (double)limit / src.PixelWidth);
        var w = (uint)Math.Round(src.PixelWidth * scale);
        var h = (uint)Math.Round(src.PixelHeight * scale);
        // A decoded image that rounds to zero pixels yields an empty text rather than null.
        if (w == 0 || h == 0) return "";

        // Une bande d'au plus limit pixels de haut, chevauchee de Overlap pixels avec la suivante.
        var lines = new List<string>();
        // e.g. h 2500 and limit 1000: bands start at 0, 952, 1904; the last is 596 px tall.
        for (uint y0 = 0; y0 < h; y0 += limit - Overlap)
        {
            var bandH = Math.Min(limit, h - y0);
            var transform = new BitmapTransform
            {
                ScaledWidth = w,
                ScaledHeight = h,
                Bounds = new BitmapBounds { X = 0, Y = y0, Width = w, Height = bandH },
                InterpolationMode = BitmapInterpolationMode.Fant
            };
            using var bmp = await src.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
                transform, ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage);
            var result = await engine.RecognizeAsync(bmp);
            AppendBand(lines, result);
            // Stops once a band reaches the bottom, so no extra band starts inside the overlap.
            if (y0 + bandH >= h) break;
        }
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Ajoute une bande a lines, en sautant en tete de bande les lignes deja recues
    /// par la bande d'avant : chevauchees sur Overlap pixels, une meme ligne peut
    /// etre lue dans deux bandes consecutives.
    /// </summary>
    private static void AppendBand(List<string> lines, OcrResult result)
    {
        // Les dernieres lignes deja collectees : les premieres de cette bande peuvent les repeter (overlap).
        var lastLines = lines.Skip(Math.Max(0, lines.Count - 8)).ToList();
        var atBandStart = true;
        foreach (var ligne in result.Lines)
        {
            var txt = ligne.Text.Trim();
            if (txt.Length == 0) continue;
            // Skipping stops at the first new line, so later identical lines in the band are kept.
            if (atBandStart && lastLines.Contains(txt)) continue;
            atBandStart = false;
            lines.Add(txt);
        }
    }
}
