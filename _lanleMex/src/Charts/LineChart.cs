using System;
using System.Linq;
using System.Drawing;
using _lanleMex.Model;
using SkiaSharp;

namespace _lanleMex.Charts
{
    /// <summary>
    /// Draws the series as a straight line over the major grid of its X and Y axes. Each axis
    /// takes Size of room beside the area for its tick texts and its label, or more where they
    /// need it.
    /// </summary>
    public class LineChart : Chart
    {
        const float LineWidth = 2f;

        public MarkerType MarkerType { get; set; }

        public override void DrawContent(SKCanvas canvas, int width, int height, float scale)
        {
            float padding = Padding * scale;
            var area = new ChartArea
            {
                BackgroundColor = AreaBackgroundColor,
                Rect = RectangleF.FromLTRB(padding + Room(YAxis, scale), padding, width - padding, height - padding - Room(XAxis, scale))
            };

            using (var paint = new SKPaint { Style = SKPaintStyle.Fill, Color = area.BackgroundColor.ToSKColor2() })
            {
                canvas.DrawRect(area.Rect.ToSKRect(), paint);
            }

            var rect = area.Rect.ToSKRect();
            DrawAxis(canvas, rect, XAxis, scale);
            DrawAxis(canvas, rect, YAxis, scale);

            using (new SKAutoCanvasRestore(canvas))
            {
                canvas.ClipRect(rect);
                var points = Series.Points;
                var lineColor = Series.LineColor.ToSKColor2();
                for (int i = 1; i < points.Count; i++)
                {
                    canvas.DrawGradientLine(ToPoint(rect, points[i - 1].X, points[i - 1].Y), lineColor,
                        ToPoint(rect, points[i].X, points[i].Y), lineColor, LineWidth * scale);
                }

                foreach (var point in points)
                {
                    canvas.DrawPointChart(ToPoint(rect, point.X, point.Y), Series.PointColor.ToSKColor2(), 3 * LineWidth * scale, MarkerType);
                }
            }
        }

        SKPoint ToPoint(SKRect rect, float x, float y)
        {
            return new SKPoint(rect.Left + rect.Width * (x - XAxis.Minimum) / (XAxis.Maximum - XAxis.Minimum),
                rect.Bottom - rect.Height * (y - YAxis.Minimum) / (YAxis.Maximum - YAxis.Minimum));
        }

        /// <summary>
        /// Draws a grid line, a tick mark and a tick text at every Interval of the axis, then the
        /// axis line and the axis label. Ticks past the last text repeat the last text.
        /// </summary>
        void DrawAxis(SKCanvas canvas, SKRect rect, Axis axis, float scale)
        {
            bool isX = axis.Position == AxisPosition.X;
            // Outward points away from the area: down for the X axis, left for the Y axis.
            var outward = isX ? new SKPoint(0, 1) : new SKPoint(-1, 0);
            var grid = axis.MajorGrid;
            var tick = grid.TickMark;
            float textsEnd = TickTextsEnd(axis, scale, out float tickStart, out float tickLength);
            int count = (int)Math.Round((axis.Maximum - axis.Minimum) / axis.Interval);

            for (int i = 0; i <= count; i++)
            {
                float value = axis.Minimum + i * axis.Interval;
                var point = isX ? ToPoint(rect, value, YAxis.Minimum) : ToPoint(rect, XAxis.Minimum, value);
                var gridEnd = isX ? new SKPoint(point.X, rect.Top) : new SKPoint(rect.Right, point.Y);
                canvas.DrawGradientLine(point, grid.LineColor.ToSKColor2(), gridEnd, grid.LineColor.ToSKColor2(), grid.LineWidth * scale);

                if (tickLength > 0)
                {
                    canvas.DrawGradientLine(point + Scale(outward, tickStart), tick.Color.ToSKColor2(),
                        point + Scale(outward, tickStart + tickLength), tick.Color.ToSKColor2(), tick.LineWidth * scale);
                }

                if (grid.TickTexts != null && grid.TickTexts.Count > 0)
                {
                    var style = grid.TickStyle;
                    float textSize = style.TextSize * scale;
                    float distance = tickStart + tickLength + style.Padding * scale + (isX ? textSize / 2 : 0);
                    canvas.DrawCaptionLabels(grid.TickTexts[Math.Min(i, grid.TickTexts.Count - 1)], style.TextColor.ToSKColor2(),
                        null, SKColor.Empty, textSize, point + Scale(outward, distance), style.Align.ToSKTextAlign());
                }
            }

            using (var paint = new SKPaint { Style = SKPaintStyle.Stroke, IsAntialias = true, Color = axis.Color.ToSKColor2(), StrokeWidth = axis.StrokeWidth * scale })
            {
                if (isX)
                    canvas.DrawLine(rect.Left, rect.Bottom, rect.Right, rect.Bottom, paint);
                else
                    canvas.DrawLine(rect.Left, rect.Top, rect.Left, rect.Bottom, paint);
            }

            var label = grid.Label;
            if (label == null)
                return;

            // The label sits beyond the tick texts, centred along the axis.
            float labelSize = label.TextSize * scale;
            var anchor = (isX ? new SKPoint(rect.MidX, rect.Bottom) : new SKPoint(rect.Left, rect.MidY))
                + Scale(outward, textsEnd + label.Padding * scale + labelSize / 2);
            using (new SKAutoCanvasRestore(canvas))
            {
                if (label.Orientation == TextOrientation.Vertical)
                    canvas.RotateDegrees(-90, anchor.X, anchor.Y);
                canvas.DrawCaptionLabels(label.Text, label.TextColor.ToSKColor2(), null, SKColor.Empty, labelSize, anchor, label.Align.ToSKTextAlign());
            }
        }

        /// <summary>
        /// The outward distance from the area to the far edge of the axis' tick texts (each taken
        /// at its full width on the Y axis), or of its tick marks when it has no tick texts.
        /// </summary>
        static float TickTextsEnd(Axis axis, float scale, out float tickStart, out float tickLength)
        {
            var grid = axis.MajorGrid;
            var tick = grid.TickMark;
            tickLength = tick.TickMarkPosition == TickMarkPosition.None ? 0 : tick.Length * scale;
            tickStart = tick.TickMarkPosition == TickMarkPosition.Inside ? -tickLength
                : tick.TickMarkPosition == TickMarkPosition.Across ? -tickLength / 2 : 0;
            if (grid.TickTexts == null || grid.TickTexts.Count == 0)
                return tickStart + tickLength;

            var style = grid.TickStyle;
            using (var paint = new SKPaint { TextSize = style.TextSize * scale })
            {
                return tickStart + tickLength + style.Padding * scale
                    + (axis.Position == AxisPosition.X ? paint.TextSize : grid.TickTexts.Max(text => paint.MeasureText(text)));
            }
        }

        /// <summary>
        /// The room an axis takes beside the area: its Size, or more where its tick texts and its
        /// label need it.
        /// </summary>
        static float Room(Axis axis, float scale)
        {
            var label = axis.MajorGrid.Label;
            return Math.Max(axis.Size * scale, TickTextsEnd(axis, scale, out _, out _) + (label == null ? 0 : (label.Padding + label.TextSize) * scale));
        }

        static SKPoint Scale(SKPoint direction, float length)
        {
            return new SKPoint(direction.X * length, direction.Y * length);
        }
    }
}
