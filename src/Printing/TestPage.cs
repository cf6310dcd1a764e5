using System.Globalization;
using SkiaSharp;

namespace Jalviren.Connector.Printing;

/// <summary>
/// A sheet of the connector's own, for checking a printer: a frame, the shop's name and the time, grey steps,
/// lines of growing width and, in colour, four colour bands.
/// </summary>
internal static class TestPage
{
    public static SKBitmap Draw(bool colour, string shopName)
    {
        // 2480 × 3508 pixels is A4 (210 × 297 mm) at 300 DPI, the resolution ToBitmap assumes.
        var page = new SKBitmap(2480, 3508, SKColorType.Bgra8888, SKAlphaType.Opaque); // A4 at 300 DPI
        using var canvas = new SKCanvas(page);
        canvas.Clear(SKColors.White);
        using var ink = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        using var rule = new SKPaint { Color = SKColors.Black, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 4 };

        // The frame sits 59 px, about 5 mm, inside each edge, so a printer that crops its margins
        // loses part of it.
        canvas.DrawRect(59, 59, 2362, 3390, rule);
        using var head = new SKFont(SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold), 150);
        using var body = new SKFont(SKTypeface.FromFamilyName("Segoe UI"), 62);
        canvas.DrawText("Jalviren test page", 1240, 520, SKTextAlign.Center, head, ink);
        canvas.DrawText(shopName, 1240, 640, SKTextAlign.Center, body, ink);
        canvas.DrawText(DateTime.Now.ToString("d MMM yyyy, HH:mm", CultureInfo.CurrentCulture), 1240, 730, SKTextAlign.Center, body, ink);

        // Twelve grey steps, then forty lines in four widths.
        for (var n = 0; n < 12; n++)
        {
            // Steps run from 0 to 253 in 23s, black to almost white.
            using var bar = new SKPaint { Color = new SKColor((byte)(n * 23), (byte)(n * 23), (byte)(n * 23)) };
            canvas.DrawRect(300 + n * 157, 1000, 157, 260, bar);
        }
        for (var column = 0; column < 40; column++)
        {
            // Integer division gives widths of 1 to 4 pixels, ten lines each.
            using var thin = new SKPaint { Color = SKColors.Black, StrokeWidth = 1 + column / 10, IsAntialias = true };
            canvas.DrawLine(300 + column * 47, 1400, 300 + column * 47, 1760, thin);
        }

        // Cyan, magenta, yellow and violet bands.
        if (colour)
            foreach (var (c, x) in new[] { (new SKColor(0, 174, 239), 0), (new SKColor(236, 0, 140), 470),
                                           (new SKColor(255, 242, 0), 940), (new SKColor(109, 40, 217), 1410) })
            {
                using var chart = new SKPaint { Color = c };
                // Each band is 440 px wide and starts 470 px after the one before, leaving 30 px
                // gaps.
                canvas.DrawRect(300 + x, 1900, 440, 380, chart);
            }

        canvas.DrawText("All four sides of the frame should be visible.", 1240, 2620, SKTextAlign.Center, body, ink);
        return page;
    }
}
