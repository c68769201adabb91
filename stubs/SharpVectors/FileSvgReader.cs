// Stand-in for the SharpVectors package, which NuGet does not serve: reads an SVG stream into a
// WPF drawing for the image viewer. The served Svg package renders the document; its bitmap is
// handed back as the drawing's only image.
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Svg;

namespace SharpVectors.Renderers.Wpf
{
    public class WpfDrawingSettings
    {
        public bool TextAsGeometry { get; set; }
        public bool IncludeRuntime { get; set; }
        public bool OptimizePath { get; set; }
    }
}

namespace SharpVectors.Converters
{
    public class FileSvgReader
    {
        public FileSvgReader(SharpVectors.Renderers.Wpf.WpfDrawingSettings settings, bool isEmbedded)
        {
        }

        public DrawingGroup Read(Stream stream)
        {
            var document = SvgDocument.Open<SvgDocument>(stream);
            using var bitmap = document.Draw();
            using var png = new MemoryStream();
            bitmap.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            png.Position = 0;
            var frame = BitmapFrame.Create(png, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);

            var drawing = new DrawingGroup();
            drawing.Children.Add(new ImageDrawing(frame, new Rect(0, 0, bitmap.Width, bitmap.Height)));
            return drawing;
        }
    }
}
