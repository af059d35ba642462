/*
 * Draws a segment-style value on a Skia surface, fitted into a square whose side is the smaller
 * surface dimension. Draw computes Scale, the square's offsets and its centre, clears the canvas
 * to the background colour, then calls DrawSegment. DrawSegment reads the Scale, offsets and width
 * that Draw sets, so Segment must be assigned before Draw runs. It draws the fade text first and
 * then, when the segment is enabled, the formatted value over it.
 */
using System;
using System.Drawing;
using _lanleMex.Model;
using SkiaSharp;
using Color = System.Drawing.Color;

namespace _lanleMex.Charts;

public class SegmentRenderer
{
    private readonly Color _debugColor = Color.FromArgb(125, 255, 0, 0);
    private float _verticalOffset;

    private float _horizontalOffset;
    private float _width = 400;
    private float _height = 400;
    private float _centerX;
    private float _centerY;
    private SKColor _backgroundColor;

    public SegmentModel Segment { get; set; } = default!;
    public float Scale { get; private set; } = 1;

    public void Draw(SKSurface surface, int width, int height, float scale, RenderPosition horizontalRenderPosition, RenderPosition verticalRenderPosition)
    {
        var canvas = surface.Canvas;

        var size = width > height ? height : width;
        // Example: an 800x600 surface with OriginalSize 200 gives size 600 and Scale 3.
        Scale = size / (float)Segment.OriginalSize;
        _width = size;
        _height = size;
        _verticalOffset = 0;
        _horizontalOffset = 0;

        // Offsets only move the square along the longer axis. For 600 wide by 800 tall with
        // Center, the vertical offset is 100 and the horizontal offset stays 0.
        if (verticalRenderPosition == RenderPosition.Center)
        {
            if (height > width)
            {
                _verticalOffset = (height - width) / 2f;
            }
        }
        else if (verticalRenderPosition == RenderPosition.End)
        {
            if (height > width)
            {
                _verticalOffset = height - width;
            }
        }

        if (horizontalRenderPosition == RenderPosition.Center)
        {
            if (width > height)
            {
                _horizontalOffset = (width - height) / 2f;
            }
        }
        else if (horizontalRenderPosition == RenderPosition.End)
        {
            if (width > height)
            {
                _horizontalOffset = width - height;
            }
        }

        _centerX = _horizontalOffset + (_width / 2);
        _centerY = _verticalOffset + (_height / 2);

        // The background colour is resolved only on the first draw, so later changes to
        // Segment.BackgroundColor are not picked up.
        if (_backgroundColor == SKColor.Empty)
            _backgroundColor = Segment.BackgroundColor.ToSKColor2();
        canvas.Clear(_backgroundColor);

        DrawSegment(canvas, Segment);
    }

    private void DrawSegment(SKCanvas canvas, SegmentModel segment)
    {
        var font = ResourceHelper.GetFont(segment.ResourcesAssembly, segment.FontSource);
        using var foregroundOffPaint = new SKPaint
        {
            IsAntialias = true,
            Typeface = font,
            TextAlign = SKTextAlign.Center,
            TextSize = segment.FontSize * Scale,
            Color = segment.ForegroundFadeColor.ToSKColor2()
        };

        using var textFont = new SKFont(font, foregroundOffPaint.TextSize);
        // The fade text's bounds are used to position both texts.
        using var offText = SKTextBlob.Create(segment.FadeFormat, textFont);

        var top = _verticalOffset + (segment.Top * Scale);
        float left = _horizontalOffset + ((_width / 2) - offText.Bounds.Width / 2);

        // A Left or Right of -1 counts as unset. Left takes precedence over Right, and when both
        // are unset the text is centred in the square.
        if (Math.Abs(segment.Left - (-1)) > 0.001)
        {
            left = _horizontalOffset + (segment.Left * Scale);
        }
        else if (Math.Abs(segment.Right - (-1)) > 0.001)
        {
            left = _horizontalOffset + (_width - (segment.Right * Scale) - offText.Bounds.Width);
        }

        canvas.DrawText(offText,
            left, top, foregroundOffPaint);

        if (segment.Enabled)
        {
            using var foregroundPaint = new SKPaint
            {
                IsAntialias = true,
                Typeface = font,
                TextAlign = SKTextAlign.Center,
                TextSize = segment.FontSize * Scale,
                Color = segment.ForegroundColor.ToSKColor2()
            };

            // A FormatValue delegate, when present, replaces Format and Culture.
            var text = segment.FormatValue != null
                ? segment.FormatValue(segment.Value)
                : segment.Value.ToString(segment.Format, Segment.Culture);

            using var onText = SKTextBlob.Create(text, textFont);
            // Shifts the value so the right edges of the two texts' bounds line up. With a fade
            // width of 90 and a value width of 40, it starts 50 past left.
            var textLeft = left + offText.Bounds.Width - onText.Bounds.Width;

            canvas.DrawText(onText, textLeft, top, foregroundPaint);
        }
    }
}
