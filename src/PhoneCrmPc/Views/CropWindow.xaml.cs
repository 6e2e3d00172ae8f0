namespace PhoneCrmPc.Views;

using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Wpf.Ui.Controls;

/// Photo crop: the photo pans/zooms behind a fixed circular mask on a 360 stage; the result is
/// the stage rendered at 512px as JPEG.
public partial class CropWindow : FluentWindow
{
    const double StageSize = 360;
    /// <summary>
    /// Source kept for its pixel size; Img is laid out in a box of that pixel size and filled
    /// whatever the bitmap's DPI, so the ScaleTransform alone sets the on-screen size.
    /// </summary>
    readonly BitmapSource _src;
    double _baseScale;
    double _tx, _ty;
    Point _last;
    bool _drag;
    bool _busy;
    public byte[]? ResultJpeg { get; private set; }

    public CropWindow(BitmapSource src)
    {
        InitializeComponent();
        _src = src;
        Img.Source = src;
        Img.Width = src.PixelWidth;
        Img.Height = src.PixelHeight;
        Img.Stretch = Stretch.Fill;
        Img.HorizontalAlignment = HorizontalAlignment.Left;
        Img.VerticalAlignment = VerticalAlignment.Top;
        Loaded += (_, _) =>
        {
            int m = Math.Min(_src.PixelWidth, _src.PixelHeight);
            // Fit the shorter side to the 360 stage so the photo covers it. A 1200x800 photo gets
            // 0.45, showing 540x360, with 90 px offset horizontally to center it.
            _baseScale = m > 0 ? StageSize / m : 1;
            _tx = (StageSize - _src.PixelWidth * _baseScale) / 2;
            _ty = (StageSize - _src.PixelHeight * _baseScale) / 2;
            SetZoom(1);
        };
    }

    void SetZoom(double z)
    {
        z = Math.Max(1, Math.Min(4, z));
        // zoom about the circle center so the same spot stays under the ring
        double oldS = Scale.ScaleX <= 0 ? _baseScale : Scale.ScaleX;
        double ns = _baseScale * z;
        double kx = (StageSize / 2 - _tx) / oldS, ky = (StageSize / 2 - _ty) / oldS;
        _tx = StageSize / 2 - kx * ns;
        _ty = StageSize / 2 - ky * ns;
        // The busy flag stops the slider's ValueChanged from re-entering SetZoom while the value
        // is set here.
        _busy = true; Zoom.Value = z; _busy = false;
        Scale.ScaleX = Scale.ScaleY = ns;
        Clamp();
    }

    /// <summary>
    /// Keeps the stage fully covered: the offset stays between stage minus scaled size and zero, so
    /// no empty edge shows.
    /// </summary>
    void Clamp()
    {
        double w = _src.PixelWidth * Scale.ScaleX, h = _src.PixelHeight * Scale.ScaleY;
        _tx = Math.Min(0, Math.Max(StageSize - w, _tx));
        _ty = Math.Min(0, Math.Max(StageSize - h, _ty));
        Trans.X = _tx;
        Trans.Y = _ty;
    }

    void OnZoom(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Ignores slider changes raised before Loaded has computed the base scale.
        if (_busy || _baseScale <= 0) return;
        SetZoom(Zoom.Value);
    }

    void OnWheel(object sender, MouseWheelEventArgs e)
    {
        if (_baseScale <= 0) return;
        SetZoom(Zoom.Value + (e.Delta > 0 ? 0.2 : -0.2));
    }

    void OnDown(object sender, MouseButtonEventArgs e)
    {
        _drag = true;
        _last = e.GetPosition(PhotoLayer);
        PhotoLayer.CaptureMouse();
    }

    void OnMove(object sender, MouseEventArgs e)
    {
        if (!_drag) return;
        var p = e.GetPosition(PhotoLayer);
        _tx += p.X - _last.X;
        _ty += p.Y - _last.Y;
        _last = p;
        Clamp();
    }

    void OnUp(object sender, MouseButtonEventArgs e)
    {
        _drag = false;
        PhotoLayer.ReleaseMouseCapture();
    }

    void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;

    void OnValidate(object sender, RoutedEventArgs e)
    {
        // The stage is rendered at 512 px by raising the DPI by 512/360, so the output matches
        // what the user framed.
        double sc = 512.0 / StageSize;
        var rtb = new RenderTargetBitmap(
            (int)Math.Round(StageSize * sc), (int)Math.Round(StageSize * sc), 96 * sc, 96 * sc, PixelFormats.Pbgra32);
        rtb.Render(PhotoLayer);
        var enc = new JpegBitmapEncoder { QualityLevel = 88 };
        enc.Frames.Add(BitmapFrame.Create(rtb));
        using var ms = new MemoryStream();
        enc.Save(ms);
        ResultJpeg = ms.ToArray();
        DialogResult = true;
    }
}
