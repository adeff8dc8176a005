using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace obleTor.Util
{
    /// <summary>
    /// Loads the real multi-size obleTor icon (Icon/ico.ico) so it stays crisp at
    /// any display DPI instead of being a blurry upscale of a small PNG.
    /// </summary>
    public static class AppIcon
    {
        private static IList<BitmapFrame>? _frames;

        private static IList<BitmapFrame> Frames
        {
            get
            {
                if (_frames == null)
                {
                    using var stream = Application.GetResourceStream(new System.Uri("pack://application:,,,/Icon/ico.ico"))?.Stream;
                    var decoder = BitmapDecoder.Create(stream!, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                    foreach (var frame in decoder.Frames)
                        frame.Freeze();
                    _frames = decoder.Frames;
                }
                return _frames;
            }
        }

        /// <summary>The largest size available — use for high-DPI UI renders.</summary>
        public static BitmapFrame HighRes => GetFrame(int.MaxValue);

        /// <summary>
        /// Smallest available frame that is at least <paramref name="minSize"/> px,
        /// falling back to the largest overall when they're all smaller than that.
        /// </summary>
        public static BitmapFrame GetFrame(int minSize)
        {
            BitmapFrame? best = null;
            foreach (var frame in Frames)
            {
                if (frame.PixelWidth >= minSize)
                {
                    if (best == null || frame.PixelWidth < best.PixelWidth)
                        best = frame;
                }
            }
            if (best != null)
                return best;

            // Nothing big enough — use the largest we have rather than nothing.
            foreach (var frame in Frames)
            {
                if (best == null || frame.PixelWidth > best.PixelWidth)
                    best = frame;
            }
            return best!;
        }

        public static BitmapFrame WindowIcon => GetFrame(32);
    }
}
