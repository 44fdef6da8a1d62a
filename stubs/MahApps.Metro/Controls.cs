/*
 * Stand-in for the MahApps.Metro package, which NuGet does not serve: only the members the
 * program's XAML uses. MetroWindow is a plain Window with a GlowBrush property, and
 * TextBoxHelper.Watermark is an attached property that stores its text and draws nothing.
 */
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls;

public class MetroWindow : Window
{
    public static readonly DependencyProperty GlowBrushProperty =
        DependencyProperty.Register(nameof(GlowBrush), typeof(Brush), typeof(MetroWindow));

    public Brush GlowBrush
    {
        get => (Brush)GetValue(GlowBrushProperty);
        set => SetValue(GlowBrushProperty, value);
    }
}

public static class TextBoxHelper
{
    public static readonly DependencyProperty WatermarkProperty =
        DependencyProperty.RegisterAttached("Watermark", typeof(string), typeof(TextBoxHelper));

    public static string GetWatermark(DependencyObject element) => (string)element.GetValue(WatermarkProperty);

    public static void SetWatermark(DependencyObject element, string value) => element.SetValue(WatermarkProperty, value);
}
