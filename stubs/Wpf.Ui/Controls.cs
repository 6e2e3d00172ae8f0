// Stand-in for the WPF-UI library (package WPF-UI, not served here): plain WPF controls under the
// library's XAML namespace, with only the members the program's XAML and code use. They keep the
// system window chrome and the default WPF look.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
[assembly: XmlnsPrefix("http://schemas.lepo.co/wpfui/2022/xaml", "ui")]

namespace Wpf.Ui.Controls;

/// <summary>How a button stands out: Primary is the window's main action.</summary>
public enum ControlAppearance { Secondary, Primary, Danger, Transparent }

/// <summary>The library's window; here a plain window.</summary>
public class FluentWindow : Window { }

/// <summary>The library's title bar; here a line showing the title, the system chrome keeps its buttons.</summary>
public class TitleBar : ContentControl
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(TitleBar),
            new PropertyMetadata("", (d, e) => ((TitleBar)d).Content = e.NewValue));

    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public bool ShowMinimize { get; set; } = true;
    public bool ShowMaximize { get; set; } = true;

    public TitleBar()
    {
        Padding = new Thickness(16, 8, 16, 4);
        FontWeight = FontWeights.SemiBold;
    }
}

/// <summary>The library's button, with its appearance; Primary shows in bold.</summary>
public class Button : System.Windows.Controls.Button
{
    public static readonly DependencyProperty AppearanceProperty =
        DependencyProperty.Register(nameof(Appearance), typeof(ControlAppearance), typeof(Button),
            new PropertyMetadata(ControlAppearance.Secondary,
                (d, e) => ((Button)d).FontWeight = (ControlAppearance)e.NewValue == ControlAppearance.Primary
                    ? FontWeights.SemiBold : FontWeights.Normal));

    public ControlAppearance Appearance
    {
        get => (ControlAppearance)GetValue(AppearanceProperty);
        set => SetValue(AppearanceProperty, value);
    }

    public Button() => Padding = new Thickness(12, 4, 12, 4);
}

/// <summary>The library's text box; here the plain WPF one.</summary>
public class TextBox : System.Windows.Controls.TextBox { }
