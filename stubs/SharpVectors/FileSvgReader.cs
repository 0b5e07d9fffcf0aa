// Stand-in for the SVG reader that BrideVex calls (FileSvgReader, WpfDrawingSettings): the package
// is not served here. Only the members BrideVex calls; it renders the file with the Svg package
// into a bitmap and hands it back as a DrawingGroup.
using Svg;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SharpVectors.Renderers.Wpf
{
    public class WpfDrawingSettings
    {
        public bool IncludeRuntime { get; set; }
        public bool TextAsGeometry { get; set; }
    }
}

namespace SharpVectors.Converters
{
    public class FileSvgReader
    {
        public FileSvgReader(SharpVectors.Renderers.Wpf.WpfDrawingSettings settings)
        {
        }

        public DrawingGroup Read(string path)
        {
            SvgDocument document = SvgDocument.Open(path);
            using (System.Drawing.Bitmap bitmap = document.Draw())
            using (MemoryStream stream = new MemoryStream())
            {
                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                stream.Position = 0;
                BitmapSource source = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                DrawingGroup group = new DrawingGroup();
                group.Children.Add(new ImageDrawing(source, new Rect(0, 0, source.PixelWidth, source.PixelHeight)));
                return group;
            }
        }
    }
}
