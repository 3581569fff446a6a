// Stand-in for CommunityToolkit.Maui, which is not served here: the DrawingView members that the
// app uses, and the builder call. The pad's lines are drawn for real, through SkiaSharp.
using System.Collections.ObjectModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Hosting;
using SkiaSharp;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Views")]

namespace CommunityToolkit.Maui
{
    public static class AppBuilderExtensions
    {
        /// <summary>
        /// The toolkit registers its platform handlers here; without a platform there is none.
        /// </summary>
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder)
        {
            return builder;
        }
    }
}

namespace CommunityToolkit.Maui.Views
{
    /// <summary>
    /// One stroke on the pad, its points in the pad's coordinates.
    /// </summary>
    public class DrawingLine
    {
        public ObservableCollection<PointF> Points { get; } = new();
    }

    public class DrawingView : View
    {
        public ObservableCollection<DrawingLine> Lines { get; } = new();
        public Color LineColor { get; set; } = Colors.Black;
        public float LineWidth { get; set; } = 5;
        public bool ShouldClearOnFinish { get; set; }
        public bool IsMultiLineModeEnabled { get; set; }

        public void Clear()
        {
            Lines.Clear();
        }

        /// <summary>
        /// PNG of the given size with every line, scaled from the pad's requested size, on the
        /// pad's background.
        /// </summary>
        public Task<Stream> GetImageStream(double desiredWidth, double desiredHeight, CancellationToken token = default)
        {
            var info = new SKImageInfo((int)desiredWidth, (int)desiredHeight);
            using var surface = SKSurface.Create(info);
            var fondo = BackgroundColor ?? Colors.White;
            surface.Canvas.Clear(new SKColor((byte)(fondo.Red * 255), (byte)(fondo.Green * 255), (byte)(fondo.Blue * 255)));
            surface.Canvas.Scale((float)(desiredWidth / (WidthRequest > 0 ? WidthRequest : desiredWidth)),
                                 (float)(desiredHeight / (HeightRequest > 0 ? HeightRequest : desiredHeight)));
            using var lapiz = new SKPaint
            {
                Color = new SKColor((byte)(LineColor.Red * 255), (byte)(LineColor.Green * 255), (byte)(LineColor.Blue * 255)),
                StrokeWidth = LineWidth,
                Style = SKPaintStyle.Stroke,
                IsAntialias = true
            };
            foreach (var linea in Lines)
            {
                using var trazo = new SKPath();
                for (int i = 0; i < linea.Points.Count; i++)
                {
                    if (i == 0)
                        trazo.MoveTo(linea.Points[i].X, linea.Points[i].Y);
                    else
                        trazo.LineTo(linea.Points[i].X, linea.Points[i].Y);
                }
                surface.Canvas.DrawPath(trazo, lapiz);
            }
            using var imagen = surface.Snapshot();
            Stream png = new MemoryStream(imagen.Encode(SKEncodedImageFormat.Png, 100).ToArray());
            return Task.FromResult(png);
        }
    }
}
