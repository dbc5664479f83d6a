using System.Drawing;
using System.Drawing.Drawing2D;

namespace LandaNex;

/// <summary>
/// Composes the tray icon's pixels: the app's brand icon with a color dot bottom-right.
/// </summary>
internal static class TrayIconArt
{
    public const int IconSize = 32;
    public const int DotDiameter = 15;
    // Bottom-right: the canonical Windows overlay position.
    public static Point DotCenter => new(IconSize - DotDiameter / 2 - 1, IconSize - DotDiameter / 2 - 1);

    /// <summary>
    /// A FRESH bitmap each call (never the base icon's own pixels) - callers own the result
    /// and must dispose it, and must NOT dispose <paramref name="baseIcon"/>.
    /// </summary>
    public static Bitmap Compose(Icon baseIcon, Color dotColor)
    {
        // Always a new 32x32 bitmap, whatever size the base icon is.
        var bitmap = new Bitmap(IconSize, IconSize);

        using var g = Graphics.FromImage(bitmap);
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        g.DrawIcon(baseIcon, new Rectangle(0, 0, IconSize, IconSize));

        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var brush = new SolidBrush(dotColor);
        using var outline = new Pen(Color.White, 2);
        // The rectangle is one pixel smaller than the diameter. With 32 and 15 it spans x 17..31,
        // so the 2px outline stays inside the bitmap.
        var dot = new Rectangle(IconSize - DotDiameter, IconSize - DotDiameter, DotDiameter - 1, DotDiameter - 1);
        g.FillEllipse(brush, dot);
        g.DrawEllipse(outline, dot);

        return bitmap;
    }
}
