/*
 * A circular contact badge: it draws a two-colour gradient picked by AvatarColor with initials
 * taken from DisplayName, and a photo from PhotoService replaces the initials whenever one exists
 * for Uuid. A change to any of the four dependency properties calls Refresh, which resizes,
 * recolours and rebuilds the initials, then calls ApplyPhoto. A photo that arrives later is shown
 * through the PhotoChanged subscription made in Loaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PhoneCrmPc.Controls;

/// Pastille de contact — reproduit la logique d'Avatar (Flutter) : dégradé (seed → couple pris dans la palette), initiales ; si une photo est connue (PhotoService), elle s'affiche à la place des initiales, y compris quand elle arrive plus tard.
public partial class Avatar : UserControl
{
    static readonly (Color, Color)[] Palette =
    [
        (Hex("5B8CFF"), Hex("7C5CFF")), (Hex("34D399"), Hex("0EA5E9")),
        (Hex("F59E0B"), Hex("EF4444")), (Hex("7C5CFF"), Hex("DB2777")),
    ];

    public static readonly DependencyProperty UuidProperty =
        DependencyProperty.Register(nameof(Uuid), typeof(string), typeof(Avatar), new PropertyMetadata(null, (d, _) => ((Avatar)d).Refresh()));
    public static readonly DependencyProperty DisplayNameProperty =
        DependencyProperty.Register(nameof(DisplayName), typeof(string), typeof(Avatar), new PropertyMetadata("", (d, _) => ((Avatar)d).Refresh()));
    public static readonly DependencyProperty AvatarColorProperty =
        DependencyProperty.Register(nameof(AvatarColor), typeof(long), typeof(Avatar), new PropertyMetadata(0L, (d, _) => ((Avatar)d).Refresh()));
    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register(nameof(Size), typeof(double), typeof(Avatar), new PropertyMetadata(40.0, (d, _) => ((Avatar)d).Refresh()));

    public string? Uuid { get => (string?)GetValue(UuidProperty); set => SetValue(UuidProperty, value); }
    public string DisplayName { get => (string)GetValue(DisplayNameProperty); set => SetValue(DisplayNameProperty, value); }
    public long AvatarColor { get => (long)GetValue(AvatarColorProperty); set => SetValue(AvatarColorProperty, value); }
    public double Size { get => (double)GetValue(SizeProperty); set => SetValue(SizeProperty, value); }

    public Avatar()
    {
        InitializeComponent();
        // PhotoService is a static singleton, so unsubscribing on Unloaded keeps it from holding
        // closed avatars; Loaded subscribes again and shows a photo that arrived meanwhile.
        Loaded += delegate { PhotoService.Instance.PhotoChanged += OnPhotoChanged; ApplyPhoto(); };
        Unloaded += delegate { PhotoService.Instance.PhotoChanged -= OnPhotoChanged; };
    }

    /// <summary>
    /// Events for other contacts are ignored, so each badge reapplies only its own photo.
    /// </summary>
    void OnPhotoChanged(string? uuid) { if (uuid == Uuid) ApplyPhoto(); }

    void Refresh()
    {
        Root.Width = Root.Height = Size;
        GradientCircle.Width = GradientCircle.Height = Size;
        PhotoCircle.Width = PhotoCircle.Height = Size;
        // The double modulo keeps the index in range for negative values: with four pairs,
        // AvatarColor -1 gives -1 % 4 = -1, then (-1 + 4) % 4 = 3, the last pair; 6 gives 2.
        var idx = Palette.Length == 0 ? 0 : (int)(((AvatarColor % Palette.Length) + Palette.Length) % Palette.Length);
        var (c1, c2) = Palette[idx];
        GradientCircle.Fill = new LinearGradientBrush(c1, c2, 45);
        InitialsText.Text = Initials(DisplayName);
        // Initials scale with the badge: a size of 40 gives a font size of 16.
        InitialsText.FontSize = Size * 0.40;
        ApplyPhoto();
    }

    /// <summary>
    /// When no photo is found, the brush keeps its last image but the circle is collapsed, so the
    /// initials show again.
    /// </summary>
    void ApplyPhoto()
    {
        var bmp = PhotoService.Instance.Get(Uuid);
        if (bmp is not null)
        {
            PhotoBrush.ImageSource = bmp;
            PhotoCircle.Visibility = Visibility.Visible;
            InitialsText.Visibility = Visibility.Collapsed;
        }
        else
        {
            PhotoCircle.Visibility = Visibility.Collapsed;
            InitialsText.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// "jean paul dupont" gives "JD", the first letters of the first and last words. "marie" gives
    /// "MA" and "x" gives "X". An empty or blank name gives "".
    /// </summary>
    static string Initials(string? name)
    {
        var s = (name ?? "").Trim();
        if (s.Length == 0) return "";
        var parts = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 1) { var a = parts[0]; return (a.Length >= 2 ? a[..2] : a).ToUpperInvariant(); }
        return (parts[0][..1] + parts[^1][..1]).ToUpperInvariant();
    }

    /// <summary>
    /// Reads six hex digits as red, green and blue byte pairs. FromRgb makes the colour fully
    /// opaque.
    /// </summary>
    static Color Hex(string rgb) => Color.FromRgb(Convert.ToByte(rgb[..2], 16), Convert.ToByte(rgb.Substring(2, 2), 16), Convert.ToByte(rgb.Substring(4, 2), 16));
}
