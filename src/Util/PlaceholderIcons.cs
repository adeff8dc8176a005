using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace obleTor.Util;

/// <summary>
/// Generates generic file / folder glyph tiles for shortcut widgets whose underlying
/// target is missing — no custom IconPath, and no Windows shell icon could be extracted
/// (pinned or regular). Produced on first use and frozen so callers can share the
/// single BitmapSource safely across every placeholder widget in the dock.
/// </summary>
public static class PlaceholderIcons
{
    public static BitmapSource FileIcon { get; } = Build(folder: false);

    public static BitmapSource FolderIcon { get; } = Build(folder: true);

    private static BitmapSource Build(bool folder)
    {
        var fill = new SolidColorBrush(Color.FromArgb(0xFF, 0xB0, 0xB0, 0xB0));
        var accent = new SolidColorBrush(Color.FromArgb(0xFF, 0x8C, 0x8C, 0x8C));

        var visual = new DrawingVisual();
        using (DrawingContext dc = visual.RenderOpen())
        {
            if (folder)
            {
                // Two-layer vector folder silhouette: back tab + body.
                dc.DrawRoundedRectangle(accent, null, new Rect(3, 6, 13, 6), 2, 2);
                dc.DrawRoundedRectangle(fill, null, new Rect(3, 10, 26, 17), 3, 3);
            }
            else
            {
                // Document page with a folded top-right corner.
                var body = new StreamGeometry();
                using (StreamGeometryContext ctx = body.Open())
                {
                    ctx.BeginFigure(new Point(7, 2), isFilled: true, isClosed: true);
                    ctx.LineTo(new Point(19, 2), isStroked: true, isSmoothJoin: false);
                    ctx.LineTo(new Point(25, 8), isStroked: true, isSmoothJoin: false);
                    ctx.LineTo(new Point(25, 30), isStroked: true, isSmoothJoin: false);
                    ctx.LineTo(new Point(7, 30), isStroked: true, isSmoothJoin: false);
                }
                body.Freeze();
                dc.DrawGeometry(fill, null, body);

                var fold = new StreamGeometry();
                using (StreamGeometryContext ctx = fold.Open())
                {
                    ctx.BeginFigure(new Point(19, 2), isFilled: true, isClosed: true);
                    ctx.LineTo(new Point(19, 8), isStroked: true, isSmoothJoin: false);
                    ctx.LineTo(new Point(25, 8), isStroked: true, isSmoothJoin: false);
                }
                fold.Freeze();
                dc.DrawGeometry(accent, null, fold);
            }
        }

        var bmp = new RenderTargetBitmap(32, 32, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(visual);
        bmp.Freeze();
        return bmp;
    }
}
