/*
 * Draws the product wordmark as WPF text scaled into a fixed 210 by 50 box, in a light or dark
 * colouring, and renders any element to a PNG file. Generate passes both colourings through the
 * same renderer.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LantaRia.Desktop;

/// <summary>The product's wordmark, drawn in code from its name.</summary>
internal static class Brand
{
    public static readonly Brush Ink = new SolidColorBrush(Color.FromRgb(0x1F, 0x2A, 0x44));

    public static FrameworkElement Logo(bool dark) => new Viewbox
    {
        Width = 210, Height = 50, Stretch = Stretch.Uniform,
        Child = new TextBlock { Text = "LANTARIA", FontFamily = new FontFamily("Segoe UI"), FontWeight = FontWeights.SemiBold, Foreground = dark ? Brushes.White : Ink },
    };

    /// <summary>Writes the light and dark logo as PNG files into folder.</summary>
    public static void Generate(string folder)
    {
        Png(Logo(false), 210, 50, Path.Combine(folder, "logo-light.png"));
        Png(Logo(true), 210, 50, Path.Combine(folder, "logo-dark.png"));
    }

    public static void Png(FrameworkElement element, int width, int height, string path)
    {
        // An element outside a window has no layout, so it is measured and arranged here at the
        // bitmap size before Render can draw it.
        element.Measure(new Size(width, height));
        element.Arrange(new Rect(0, 0, width, height));
        element.UpdateLayout();
        // At 96 DPI one device-independent unit is one pixel, so the image is exactly width by
        // height pixels.
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(element);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // GetFullPath gives even a bare file name a folder to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using var file = File.Create(path);
        encoder.Save(file);
    }
}
