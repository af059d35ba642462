/*
 * Converts between System.Drawing types and their SkiaSharp counterparts, and maps the library's
 * TextAlign to SKTextAlign.
 */
using SkiaSharp;
using System.Drawing;
using _lanleMex.Model;

namespace System.Drawing
{
    public static class DrawingExtensions
    {
        public static SKColor ToSKColor2(this Color color)
        {
            // SKColor takes red, green, blue, then alpha, whereas Color.FromArgb below takes alpha
            // first; the channels are reordered, not changed.
            return new SKColor(color.R, color.G, color.B, color.A);
        }

        public static Color ToColor(this SKColor color)
        {
            return Color.FromArgb(color.Alpha, color.Red, color.Green, color.Blue);
        }

        public static SKRect ToSKRect(this Rectangle rect)
        {
            // SKRect is built from edges, while RectangleF takes a location and a size; for
            // example, a rect at (10, 20) sized 30x40 becomes left 10, top 20, right 40, bottom
            // 60.
            return new SKRect(rect.Left, rect.Top, rect.Right, rect.Bottom);
        }

        public static SKRect ToSKRect(this RectangleF rect)
        {
            return new SKRect(rect.Left, rect.Top, rect.Right, rect.Bottom);
        }

        public static RectangleF ToRectangleF(this SKRect rect)
        {
            return new RectangleF(rect.Left, rect.Top, rect.Width, rect.Height);
        }

        public static SizeF ToSizeF(this SKRect rect)
        {
            return new SizeF(rect.Width, rect.Height);
        }

        public static SKSize ToSKSize(this Size size)
        {
            return new SKSize(size.Width, size.Height);
        }

        public static SKSize ToSKSize(this SizeF size)
        {
            return new SKSize(size.Width, size.Height);
        }

        public static SKPoint ToSKPoint(this Point point)
        {
            return new SKPoint(point.X, point.Y);
        }

        /// <summary>
        /// Start maps to Left and End to Right; any other value falls back to Center.
        /// </summary>
        public static SKTextAlign ToSKTextAlign(this TextAlign textAlign)
        {
            switch (textAlign)
            {
                case TextAlign.Center:
                    return SKTextAlign.Center;

                case TextAlign.Start:
                    return SKTextAlign.Left;

                case TextAlign.End:
                    return SKTextAlign.Right;

                default:
                    return SKTextAlign.Center;
            }
        }
    }
}
