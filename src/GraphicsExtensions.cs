/*
 * Rounded-rectangle fills for Graphics built on GlassEffect.RoundedPath. The top-only variant
 * clips to the target rectangle and fills a taller rounded shape, so that shape's lower corners
 * fall outside the clip.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace XMoni
{
    internal static class GraphicsExtensions
    {
        public static void FillRoundedRectangle(this Graphics g, Brush brush, Rectangle r, int radius)
        {
            using (var path = GlassEffect.RoundedPath(r, radius))
                g.FillPath(brush, path);
        }

        /// <summary>只圆上边两角（标题栏）</summary>
        public static void FillTopRoundedRectangle(this Graphics g, Brush brush, Rectangle r, int radius)
        {
            // The graphics state is saved and restored so the caller's clip survives. Intersect
            // also respects any clip already in place.
            var state = g.Save();
            g.SetClip(r, CombineMode.Intersect);
            // The shape extends two radii below the rectangle, so its bottom corners are clipped
            // away and the visible bottom edge stays square.
            g.FillRoundedRectangle(brush, new Rectangle(r.X, r.Y, r.Width, r.Height + radius * 2), radius);
            g.Restore(state);
        }
    }
}
