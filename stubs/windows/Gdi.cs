// Stand-in for the parts of GDI+ (System.Drawing) that the connector prints through, for the Linux
// build only: a Bitmap over SkiaSharp pixels, and a Graphics that draws onto one page of the PDF
// that PrintDocument writes. Rectangle, RectangleF and Size are .NET's own.
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using SkiaSharp;

namespace System.Drawing
{
    public sealed class Bitmap : IDisposable
    {
        internal SKBitmap Pixels { get; }

        /// <summary>32 bits a pixel in GDI's byte order, blue first; the fourth byte is unused.</summary>
        public Bitmap(int width, int height, PixelFormat format) =>
            Pixels = new SKBitmap(width, height, SKColorType.Bgra8888, SKAlphaType.Opaque);

        public Size Size => new(Pixels.Width, Pixels.Height);

        /// <summary>
        /// Only names the DPI. Drawn into a rectangle, as the connector does, a bitmap fills that
        /// rectangle whatever its resolution, so the number changes nothing here.
        /// </summary>
        public void SetResolution(float xDpi, float yDpi) { }

        public BitmapData LockBits(Rectangle rect, ImageLockMode flags, PixelFormat format) =>
            new(Pixels.GetAddress(rect.X, rect.Y), Pixels.RowBytes);

        public void UnlockBits(BitmapData data) => Pixels.NotifyPixelsChanged();

        public void Dispose() => Pixels.Dispose();
    }

    /// <summary>Draws in hundredths of an inch, from the printable area's corner, as a printer's GDI does.</summary>
    public sealed class Graphics : IDisposable
    {
        private readonly SKCanvas _canvas;

        internal Graphics(SKCanvas canvas, float hardMarginX, float hardMarginY)
        {
            _canvas = canvas;
            // A PDF point is 1/72 inch.
            _canvas.Scale(0.72f);
            _canvas.Translate(hardMarginX, hardMarginY);
        }

        public InterpolationMode InterpolationMode { get; set; }

        public void TranslateTransform(float dx, float dy) => _canvas.Translate(dx, dy);

        public void DrawImage(Bitmap image, RectangleF rect)
        {
            using var picture = SKImage.FromBitmap(image.Pixels);
            var sampling = InterpolationMode == InterpolationMode.HighQualityBicubic
                ? new SKSamplingOptions(SKCubicResampler.Mitchell)
                : new SKSamplingOptions(SKFilterMode.Linear);
            _canvas.DrawImage(picture, SKRect.Create(rect.X, rect.Y, rect.Width, rect.Height), sampling);
        }

        public void Dispose() { }
    }
}

namespace System.Drawing.Drawing2D
{
    public enum InterpolationMode
    {
        Default,
        HighQualityBicubic = 7
    }
}

namespace System.Drawing.Imaging
{
    public enum PixelFormat
    {
        Format32bppRgb = 139273
    }

    public enum ImageLockMode
    {
        ReadOnly = 1,
        WriteOnly = 2
    }

    public sealed class BitmapData(IntPtr scan0, int stride)
    {
        public IntPtr Scan0 { get; } = scan0;
        public int Stride { get; } = stride;
    }
}
