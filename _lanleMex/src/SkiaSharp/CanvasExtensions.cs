/*
 * SkiaSharp canvas helpers for charts. One draws a label and a value as text centred on a point,
 * one draws a square or round marker, and one draws a line that fades between two colors. Each
 * call builds its own SKPaint and disposes it before returning.
 */
using System.Drawing;
using _lanleMex.Model;

namespace SkiaSharp
{
    public static class CanvasExtensions
    {
        public static void DrawCaptionLabels(this SKCanvas canvas, string label, SKColor labelColor, string value,
            SKColor valueColor, float textSize, SKPoint point, SKTextAlign horizontalAlignment)
        {
            bool hasLabel = !string.IsNullOrEmpty(label);
            bool hasValue = !string.IsNullOrEmpty(value);
            if (!hasLabel && !hasValue)
            {
                return;
            }

            bool hasBoth = hasLabel && hasValue;
            float offset = textSize * 0.6f;
            // With both strings present, the label moves up and the value down by 0.6 of the text
            // size; for example, size 20 puts their centres 12 above and 12 below point.Y, 24
            // apart. A lone string sits centred on the point.
            float yOffset = hasBoth ? offset : 0;

            if (hasLabel)
            {
                var labelPaint = new SKPaint
                {
                    TextSize = textSize,
                    IsAntialias = true,
                    Color = labelColor,
                    IsStroke = false,
                    TextAlign = horizontalAlignment
                };
                using (labelPaint)
                {
                    var labelBounds = new SKRect();
                    labelPaint.MeasureText(label, ref labelBounds);
                    // MeasureText gives bounds relative to the baseline, with Top negative;
                    // subtracting the bounds' midpoint centres the glyphs on the y. Example: Top
                    // -20 and Bottom 4 put the baseline 8 below point.Y, so the text spans 12
                    // above and 12 below it.
                    float yPositionLabel = point.Y - (labelBounds.Top + labelBounds.Bottom) / 2f - yOffset;
                    canvas.DrawText(label, point.X, yPositionLabel, labelPaint);
                }
            }

            if (hasValue)
            {
                // The value is drawn with synthetic bold; the label is not.
                var valuePaint = new SKPaint
                {
                    TextSize = textSize,
                    IsAntialias = true,
                    FakeBoldText = true,
                    Color = valueColor,
                    IsStroke = false,
                    TextAlign = horizontalAlignment
                };
                using (valuePaint)
                {
                    var valueBounds = new SKRect();
                    valuePaint.MeasureText(value, ref valueBounds);
                    float yPositionValue = point.Y - (valueBounds.Top + valueBounds.Bottom) / 2f + yOffset;
                    canvas.DrawText(value, point.X, yPositionValue, valuePaint);
                }
            }
        }

        public static void DrawPointChart(this SKCanvas canvas, SKPoint point, SKColor color, float size, MarkerType markerType)
        {
            var markerPaint = new SKPaint {Style = SKPaintStyle.Fill, IsAntialias = true, Color = color};

            using (markerPaint)
            {
                // Marker types other than Square and Circle draw nothing.
                switch (markerType)
                {
                    case MarkerType.Square:
                        // A square of side size centred on the point; the circle below uses size
                        // as its diameter.
                        canvas.DrawRect(SKRect.Create(point.X - size / 2f, point.Y - size / 2f, size, size), markerPaint);
                        break;
                    case MarkerType.Circle:
                        markerPaint.IsAntialias = true;
                        canvas.DrawCircle(point.X, point.Y, size / 2f, markerPaint);
                        break;
                }
            }
        }

        public static void DrawGradientLine(this SKCanvas canvas, SKPoint startPoint, SKColor startColor,
            SKPoint endPoint, SKColor endColor, float size)
        {
            // Null color positions spread the two colors evenly from startPoint to endPoint, and
            // Clamp holds the end colors beyond them.
            using (var gradient = SKShader.CreateLinearGradient(startPoint, endPoint,
                new[] {startColor, endColor}, null, SKShaderTileMode.Clamp))
            {
                var paint = new SKPaint
                {
                    Style = SKPaintStyle.Stroke, StrokeWidth = size, Shader = gradient, IsAntialias = true
                };
                using (paint)
                {
                    canvas.DrawLine(startPoint.X, startPoint.Y, endPoint.X, endPoint.Y, paint);
                }
            }
        }
    }
}
