using System.Windows;
using System.Windows.Controls;

namespace PhoneCrmPc;

/// <summary>
/// Scales the text of the lists: implicit styles in the application resources give ListBox,
/// ListView and DataGrid a font size of the system size times the scale; their items inherit it.
/// </summary>
public static class FontScaleService
{
    public static void Apply(double scale)
    {
        var size = SystemFonts.MessageFontSize * (scale > 0 ? scale : 1.0);
        var res = Application.Current.Resources;
        foreach (var type in new[] { typeof(ListBox), typeof(ListView), typeof(DataGrid) })
        {
            var style = new Style(type);
            style.Setters.Add(new Setter(Control.FontSizeProperty, size));
            res[type] = style;
        }
    }
}
