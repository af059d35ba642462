/*
 * Abstract base for charts drawn with SkiaSharp. Draw clears the canvas to BackgroundColor and
 * then passes the same canvas and size to the subclass's DrawContent. Padding, label size,
 * colours, series and axes are plain properties that subclasses read. DrawCaptionElements stacks
 * one caption per point of a series in a column at the left or right edge. Each caption is a
 * square in the series colour next to the point's name and value text.
 */
using System.Collections.Generic;
using _lanleMex.Model;
using SkiaSharp.Views.Forms;
using SkiaSharp;
using System;
using System.Linq;
using System.Drawing;

namespace _lanleMex.Charts
{
    public abstract class Chart
    {
        #region Private Fields
        #endregion

        #region Computed Properties
        #endregion
        #region Public Fields

        public float Padding { get; set; } = 10f;

        /// <summary>
        /// Gets or sets the label appearance when displayed inside circular points
        /// </summary>
        /// <value>The label settings.</value>
        public ChartLabel Label { get; set; }


        public float LabelTextSize { get; set; } = 24f;



        /// <summary>
        /// Area background color
        /// </summary>
        public System.Drawing.Color BackgroundColor { get; set; } = Color.FromArgb(94, 94, 94);

        public System.Drawing.Color AreaBackgroundColor { get; set; } = Color.FromArgb(123, 123, 123);

        public DataPointSeries Series { get; set; }

        public Axis XAxis { get; set; }

        public Axis YAxis { get; set; }

        #endregion
        #region Constructor

        protected Chart()
        {

        }
        #endregion
        public void Draw(SKCanvas canvas, int width, int height, float scale)
        {
            // The clear comes before DrawContent so that subclasses draw onto a blank background;
            // clearing afterwards would erase what they drew.
            canvas.Clear(BackgroundColor.ToSKColor2());

            DrawContent(canvas, width, height, scale);

        }

        public abstract void DrawContent(SKCanvas canvas, int width, int height, float scale);

        protected void DrawCaptionElements(SKCanvas canvas, int width, int height, DataPointSeries series, bool isLeft)
        {
            float horizontalPadding = 2f * this.Padding;
            // This is the usable column height, which is the height minus four Paddings: height
            // 300 with Padding 10 leaves 260.
            float vpadding = height - (2f * horizontalPadding);

            List<DataPoint> points = series.Points;

            // The row step spreads the squares so that the last one ends at the bottom margin: 260
            // high, size 24 and 5 points gives (260-24)/4 = 59. With zero or one point the divisor
            // becomes 1, which avoids dividing by zero.
            float delta = (vpadding - this.LabelTextSize) / (points.Count <= 1 ? 1 : (points.Count - 1));

            for (int j = 0; j < points.Count; j++)
            {
                DataPoint point = points.ElementAt(j);

                float y = horizontalPadding + (j * delta);
                if (points.Count <= 1)
                {
                    // A single caption is centred in the column rather than sitting at the top.
                    y += (vpadding - this.LabelTextSize) / 2;
                }

                bool hasName = !string.IsNullOrEmpty(point.Label);
                bool hasValue = !string.IsNullOrEmpty(point.YValueLabel);
                

                // A point with neither a label nor a value draws nothing but still keeps its row,
                // so the following captions do not move up.
                if (hasName || hasValue)
                {
                    float xOffset = this.LabelTextSize * 0.6f;
                    // On the left the square starts at Padding. On the right it is placed so that
                    // its right edge sits Padding in from the edge.
                    float x = isLeft ? this.Padding : width - this.Padding - this.LabelTextSize;
                    using (SKPaint fillPaint = new SKPaint
                    {
                        Style = SKPaintStyle.Fill,
                        Color = series.PointColor.ToSKColor2(),
                    })
                    {
                        SKRect rect = SKRect.Create(x, y, LabelTextSize, LabelTextSize);
                        canvas.DrawRect(rect, fillPaint);
                    }
                    // Text starts after the square on the left. On the right it ends before the
                    // square and is right-aligned. The gap is 0.6 of the text size.
                    if (isLeft)
                    {
                        x += this.LabelTextSize + xOffset;
                    }
                    else
                    {
                        x -= xOffset;
                    }

                    // The anchor is at half the square's height, which lines the text up with the
                    // middle of the square.
                    canvas.DrawCaptionLabels(point.Label, series.TextColor.ToSKColor2(), point.YValueLabel, series.PointColor.ToSKColor2(),
                     this.LabelTextSize, new SKPoint(x, y + this.LabelTextSize / 2), isLeft ? SKTextAlign.Left : SKTextAlign.Right);
                }
            }
        }
    }
}
