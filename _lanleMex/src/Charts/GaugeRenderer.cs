/*
 * Renders a round gauge with SkiaSharp. It fits the gauge into the largest square the drawing area
 * allows, offsets that square by the requested alignment, and scales every gauge-unit measurement
 * by the same factor. Static parts (background circle, bitmap, scale ranges, ticks, labels, icons
 * and texts) are drawn once and snapshotted into a cached image. Later frames paint that image and
 * then redraw only the segment displays, needles and knob. The cached image and background colour
 * persist between calls to Draw until ClearCache discards them, either directly or through the
 * gauge's BackgroundDirty flag.
 */
using _lanleMex.Model;
using Svg.Skia;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using Xamarin.Forms;
using static System.Convert;

namespace _lanleMex.Charts
{
	public class GaugeRenderer
	{
		private readonly System.Drawing.Color _debugColor = System.Drawing.Color.FromArgb(125, 255, 0, 0);

		/// <summary>
		/// Snapshot of the whole surface after the static layers were drawn; it holds pixels at the
		/// size and offsets of the frame that created it.
		/// </summary>
		private SKImage _backgroundRenderedImage;
		/// <summary>
		/// Offsets place the square gauge area inside a non-square surface; together with _width,
		/// _height and Scale they are recomputed at the start of each Draw.
		/// </summary>
		private float _verticalOffset;
		private float _horizontalOffset;
		private float _centerX;
		private float _centerY;
		private float _width = 400;
		private float _height = 400;

		private SKColor _backgroundColor;

		/// <summary>
		/// The scaling factor from actual display size to the gauge native size.
		/// This can be used to adjust some properties, for example to make fonts look correct in spite of the gauge being heavily scaled up or down.
		/// </summary>
		public float Scale { get; private set; } = 1;

		/// <summary>
		/// The gauge this renderer is controlling.
		/// </summary>
		public Gauge Gauge { get; set; }

		/// <summary>
		/// Perform initial drawing of the gauge, subsequent calls to this method will update the needle and text areas only.
		/// To clear this first call after initially populating the <see cref="Gauge"/> property to ensure all backing caches are re-calculated.
		/// </summary>
		/// <param name="surface"></param>
		/// <param name="width"></param>
		/// <param name="height"></param>
		/// <param name="scale"></param>
		/// <param name="horizontalRenderPosition"></param>
		/// <param name="verticalRenderPosition"></param>
		public void Draw(SKSurface surface, int width, int height, float scale, RenderPosition horizontalRenderPosition, RenderPosition verticalRenderPosition)
		{
			SKCanvas canvas = surface.Canvas;

			// A dirty background throws away the cached snapshot and colour so this frame rebuilds
			// them; the flag is reset so the rebuild happens once.
			if (Gauge.BackgroundDirty)
            {
				ClearCache();
				Gauge.BackgroundDirty = false;
            }
			#region Scaling and offset calcs.

			// Example: a 600×400 surface with OriginalSize 400 gives size 400 and Scale 1; a
			// horizontal Center position then yields offset 100 (End yields 200), so the centre is
			// (300, 200).
			float size = (width <= height) ? width : height;
			Scale = size / Gauge.OriginalSize;
			_width = size;
			_height = size;

			_verticalOffset = 0;
			_horizontalOffset = 0;

			// An offset is only produced along the longer axis; along the shorter axis the square
			// already fills the space, so the offset stays 0.
			if (verticalRenderPosition == RenderPosition.Center)
			{
				if (height > width)
				{
					_verticalOffset = (height - width) / 2f;
				}
			}
			else
				if (verticalRenderPosition == RenderPosition.End)
			{
				if (height > width)
				{
					_verticalOffset = (height - width);
				}
			}

			if (horizontalRenderPosition == RenderPosition.Center)
			{
				if (width > height)
				{
					_horizontalOffset = ((width - height) / 2f);
				}
			}
			else
				if (horizontalRenderPosition == RenderPosition.End)
			{
				if (width > height)
				{
					_horizontalOffset = ((width - height));
				}
			}

			_centerX = _horizontalOffset + (_width / 2);
			_centerY = _verticalOffset + (_height / 2);

			// ClearCache sets the colour to Empty, which makes this line re-read it from the gauge
			// the next time a frame is drawn.
			if(_backgroundColor == SKColor.Empty)
            {
				_backgroundColor = Gauge.BackgroundColor.ToSKColor2();
            }
			canvas.Clear(_backgroundColor);
			#endregion

			if (_backgroundRenderedImage == null)
			{
				// perform the calculation and then cache the image background to reduce workload in every cycle
				DrawBackground(canvas, _width, _height);

				if (Gauge.BackgroundStream != null)
				{
					DrawPicture(canvas, Gauge.BackgroundStream, _width, _height);
				}

				foreach (var gaugeScale in Gauge.Scales)
				{
                    if (gaugeScale.IsDisplayed)
					    DrawScale(canvas, Gauge.ScaleDiameter, gaugeScale);
				}

				foreach (GaugeIcon icon in Gauge.Icons)
				{
					DrawIcon(canvas, icon);
				}

				foreach (var text in Gauge.Texts)
				{
					if (text.IsDisplayed)
						DrawText(canvas, text);
				}

				// The snapshot includes the cleared background and every static layer, so later
				// frames can paint it at (0, 0) without repeating the tick and label geometry.
				_backgroundRenderedImage = surface.Snapshot();
			}
			else
			{
				canvas.DrawImage(_backgroundRenderedImage, 0, 0);
			}

			// Segments, needles and the knob are drawn over the background every frame, in that
			// order, so needles cover segment text and the knob covers the needle roots.
			foreach (var segment in Gauge.SegmentDisplays)
			{
				if (segment.Display)
					DrawSegment(canvas, segment);
			}

			foreach (GaugeScale gaugeScale in Gauge.Scales)
			{
				if (gaugeScale.IsDisplayed)
				{
					float angle = gaugeScale.GetCurrentAngle();
					DrawNeedle(canvas, gaugeScale.Needle, angle);
				}
			}

			if (Gauge.Scales.Any(x => x.IsDisplayed))
				DrawKnob(canvas, Gauge);
		}

		/// <summary>
		/// Clears the background image cache. This must be called if you change the size or attributes of any image or scale on the gauge after first render.
		/// </summary>
		public void ClearCache()
		{
			// Disposing releases the native image memory before the reference is dropped, and the
			// null makes the next Draw rebuild the snapshot.
			_backgroundRenderedImage?.Dispose();
			_backgroundRenderedImage = null;

			_backgroundColor = SKColor.Empty;
		}

		#region Drawing

		/// <summary>
		/// Draws, in order, the coloured range arcs, major ticks, minor ticks and numeric labels of
		/// one scale. All radii and lengths are gauge units multiplied by Scale, and angles use the
		/// gauge convention shifted by -90 into Skia's frame, where 0° points right and angles grow
		/// clockwise.
		/// </summary>
		private void DrawScale(SKCanvas canvas, float diameter, GaugeScale scale)
		{
			if (!scale.IsDisplayed)
			{
				return;
			}

			if (scale.Ranges != null)
			{

				foreach (var range in scale.Ranges)
				{
					if (range.IsDisplayed)
					{

						var endAngle = scale.GetAngle(range.EndValue);

						if (!scale.PositiveClockwise)
						{
							endAngle = scale.GetAngle(range.StartValue);
						}

						// The -90 moves the gauge's zero angle from the top of the dial to Skia's
						// 3 o'clock. The negated difference makes the arc sweep back from this end
						// angle towards the other end of the range.
						var angle = -90 + endAngle;
						var angleDifference = -scale.GetAngleDifference(range.StartValue, range.EndValue);

						using (SKPaint rangePaint = new SKPaint()
						{
							IsAntialias = true,
							StrokeWidth = scale.MajorTick.Length * Scale,
							IsStroke = true,
							Color = range.Color.ToSKColor2(),
						})
                        {
							// The stroke centre sits half a tick length inside the tick radius and
							// the stroke is one tick length wide, so the band covers the tick
							// area. Example: Radius 150, Length 20, Thickness 4 gives 142, which
							// is a 284-unit diameter at Scale 1.
							var rangeDiameter = (scale.MajorTick.Radius - scale.MajorTick.Length / 2 + scale.MajorTick.Thickness / 2) * Scale * 2;

							var rangeXOffset = _horizontalOffset + (_width - rangeDiameter) / 2;
							var rangeYOffset = _verticalOffset + (_height - rangeDiameter) / 2;

							var rangeOval = new SKRect(rangeXOffset, rangeYOffset, rangeXOffset + rangeDiameter, rangeYOffset + rangeDiameter);
							using (SKPath path = new SKPath())
							{
								path.AddArc(rangeOval, angle, angleDifference);
								canvas.DrawPath(path, rangePaint);

								using (SKPaint accentPaint = new SKPaint()
								{
									IsAntialias = true,
									StrokeWidth = scale.MajorTick.Length / 3 * Scale,
									IsStroke = true,
									Color = range.AccentColor.ToSKColor2(),
								})
								{
									// With the same values the accent centre radius is 150 - 23.3
									// + 2 = 128.7 and its stroke is about 6.7 wide. That puts it
									// at about 125.4 to 132.0, just inside the main band (132 to
									// 152).
									var accentRangeDiameter = (scale.MajorTick.Radius - (2.33f * scale.MajorTick.Length / 2) + scale.MajorTick.Thickness / 2) * Scale * 2;

									var accentRangeXOffset = _horizontalOffset + (_width - accentRangeDiameter) / 2;
									var accentRangeYOffset = _verticalOffset + (_height - accentRangeDiameter) / 2;

									var accentRangeOval = new SKRect(accentRangeXOffset, accentRangeYOffset, accentRangeXOffset + accentRangeDiameter, accentRangeYOffset + accentRangeDiameter);
									using (SKPath accentRangePath = new SKPath())
									{
										accentRangePath.AddArc(accentRangeOval, angle, angleDifference);
										canvas.DrawPath(accentRangePath, accentPaint);
									}
								}
							}
						}


					}
				}
			}

			// Example: values 0 to 100 with interval 10 give 11 major ticks. With 270 Degrees,
			// degreeStep is 27°.
			float steps = (Math.Abs(scale.MaxDisplayValue - scale.MinDisplayValue) / scale.MajorTickInterval) + 1;
			var majorTick = scale.MajorTick;

			using (SKPaint majorTickPaint = new SKPaint()
			{
				IsAntialias = true,
				StrokeWidth = majorTick.Thickness * Scale,
				Color = majorTick.Color.ToSKColor2(),
				StrokeCap = SKStrokeCap.Square,
				IsStroke = true,
			})
			{
				float degreeStep = scale.Degrees / (steps - 1);
				using (new SKAutoCanvasRestore(canvas))
				{
					float angle = -90 + scale.StartAngle;
					float outer = majorTick.Length * Scale;
					float inner = majorTick.Radius * Scale;
					// Each tick runs from rad out to inner, so its outer end lies on
					// MajorTick.Radius and it extends one tick length towards the centre.
					float rad = inner - outer;
					for (int i = 0; i < steps; i++)
					{
						float x1 = _centerX + rad * (float)Math.Cos(ToRadians(angle));
						float y1 = _centerY + rad * (float)Math.Sin(ToRadians(angle));

						float x2 = _centerX + inner * (float)Math.Cos(ToRadians(angle));
						float y2 = _centerY + inner * (float)Math.Sin(ToRadians(angle));

						canvas.DrawLine(x1, y1, x2, y2, majorTickPaint);

						if (scale.PositiveClockwise)
						{
							angle += degreeStep;
						}
						else
						{
							angle -= degreeStep;
						}
					}
				}


				var minorTick = scale.MinorTick;
				using (SKPaint minorTickPaint = new SKPaint()
				{
					IsAntialias = true,
					StrokeWidth = minorTick.Thickness * Scale,
					Color = minorTick.Color.ToSKColor2(),
					StrokeCap = SKStrokeCap.Square,
					IsStroke = true,
				})
				{
					// Each major interval is split into MinorTickCount + 1 parts. Example: 27°
					// with 4 minor ticks gives 5.4° steps, so 4 ticks are drawn per interval.
					var minorTickDegreeStep = degreeStep / (scale.MinorTickCount + 1);

					using (new SKAutoCanvasRestore(canvas))
					{
						float angle = -90 + scale.StartAngle;
						float outer = scale.MinorTick.Length * Scale;
						float inner = scale.MinorTick.Radius * Scale;
						float rad = inner - outer;
						// Minor ticks only exist between major ticks, so there is one interval
						// fewer than there are major ticks.
						for (int i = 0; i < steps - 1; i++)
						{
							for (int j = 0; j < (scale.MinorTickCount + 1); j++)
							{
								// The first angle of each interval falls on a major tick and is
								// skipped so minor ticks do not overdraw major ones.
								if (j > 0)
								{
									float x1 = _centerX + rad * (float)Math.Cos(ToRadians(angle));
									float y1 = _centerY + rad * (float)Math.Sin(ToRadians(angle));

									float x2 = _centerX + inner * (float)Math.Cos(ToRadians(angle));
									float y2 = _centerY + inner * (float)Math.Sin(ToRadians(angle));

									canvas.DrawLine(x1, y1, x2, y2, minorTickPaint);
								}

								if (scale.PositiveClockwise)
								{
									angle += minorTickDegreeStep;
								}
								else
								{
									angle -= minorTickDegreeStep;
								}
							}
						}

					}

					var tickTypeface = ResourceHelper.GetFont(Gauge.ResourcesAssembly, scale.TickFontSource);
					using (SKPaint tickPaint = new SKPaint()
					{
						IsAntialias = true,
						Typeface = tickTypeface,
						TextAlign = SKTextAlign.Center,
						TextSize = scale.TickFontSize * Scale,
						Color = scale.TickLabelColor.ToSKColor2(),
						IsStroke = false
					})
					{

						// Degrees per display unit. Example: 270° over a range of 100 gives 2.7°,
						// so label 30 sits 81° from StartAngle in the scale's direction.
						var tickLabelDegreeStep = scale.Degrees / Math.Abs(scale.MaxDisplayValue - scale.MinDisplayValue);

						using (new SKAutoCanvasRestore(canvas))
						{
							int angle = -90 + scale.StartAngle;
							float inner = scale.TickLabelRadius * Scale;
							for (int i = 0; i < scale.TickLabels.Length; i++)
							{
								float tickLabelValue = scale.TickLabels[i];
								tickPaint.MeasureText(tickLabelValue.ToString(Gauge.Culture));
								float tickLabelAngle = scale.PositiveClockwise ? angle + ((tickLabelValue - scale.MinDisplayValue) * tickLabelDegreeStep) : angle - ((tickLabelValue - scale.MinDisplayValue) * tickLabelDegreeStep);
								// A FormatTickLabel delegate, when set, replaces the TickFormat
								// string and culture formatting.
								var labelText = scale.FormatTickLabel != null ? scale.FormatTickLabel(tickLabelValue) : tickLabelValue.ToString(scale.TickFormat, Gauge.Culture);
								var blob = SKTextBlob.Create(labelText, new SKFont(tickTypeface, scale.TickFontSize * Scale));
								float textOffset = scale.TickLabelRadius * Scale;
								float x1 = _centerX + textOffset * (float)Math.Cos(ToRadians(tickLabelAngle));
								float y1 = _centerY + textOffset * (float)Math.Sin(ToRadians(tickLabelAngle));
								// DrawText's y is the baseline; moving down a quarter of the blob
								// height brings the centre-aligned text closer to vertical
								// centring on the label radius.
								y1 += blob.Bounds.Height / 4;

								canvas.DrawText(labelText, x1, y1, tickPaint);

							}
						}
					}
				}
			}
		}

		private void DrawIcon(SKCanvas canvas, GaugeIcon icon)
		{
			// Icon position and width are gauge units scaled into the square. The width is passed
			// as both box sides, so the icon fits a square box.
			DrawSvg(canvas, icon.Svg, _horizontalOffset + icon.Left * Scale, _verticalOffset + icon.Top * Scale, icon.Width * Scale, icon.Width * Scale);
		}

		/// <summary>
		/// Renders SVG text into a box whose top-left is (x, y). It scales uniformly so the larger
		/// side of the SVG's cull rect fits the smaller box side. Example: a 40×40 box and a 100×50
		/// SVG give scale 0.4 and a 40×20 image.
		/// </summary>
		private void DrawSvg(SKCanvas canvas, string svgTxt, float x, float y, float width, float height)
		{
			using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(svgTxt)))
			{
				var svg = new SKSvg();
				svg.Load(stream);

				using (SKPaint paint = new SKPaint())
				{
					// calculate the scale
					var scale = Math.Min(width, height) / Math.Max(svg.Picture.CullRect.Width, svg.Picture.CullRect.Height);
					// and the scale matrix
					var matrix = SKMatrix.CreateScale(scale, scale);
					// The translation is set on the matrix after scaling, so x and y are in canvas
					// units and not scaled again.
					matrix.TransX = x;
					matrix.TransY = y;

					// render the svg
					canvas.DrawPicture(svg.Picture, ref matrix, paint);
				}
			}
		}

		/// <summary>
		/// Lines are stacked downward from Top. Each baseline is placed one blob height below the
		/// running y, then y advances by that height plus the scaled LinePadding.
		/// </summary>
		private void DrawText(SKCanvas canvas, GaugeText text)
		{
			float linePadding = text.LinePadding * Scale;

			var typeface = ResourceHelper.GetFont(Gauge.ResourcesAssembly, text.FontSource);
			using (SKPaint paint = new SKPaint()
			{
				IsAntialias = true,
				Typeface = typeface,
				TextAlign = SKTextAlign.Center,
				TextSize = text.FontSize * Scale,
				Color = text.Color.ToSKColor2(),
				IsStroke = false
			})
			{
				float y = _verticalOffset + text.Top * Scale;
				foreach (string line in text.Lines)
				{
					var textFont = new SKFont(typeface, paint.TextSize);
					float lineWidth = paint.MeasureText(line);
					var textBlob = SKTextBlob.Create(line, textFont);
					float x = _horizontalOffset + ((_width / 2) - (lineWidth / 2));

					// A Left or Right value of -1 means unset. Left is checked first and wins;
					// with neither set, the line is centred within the gauge width.
					if (Math.Abs(text.Left - -1) > .001)
					{
						x = _horizontalOffset + text.Left * Scale;
					}
					else if (Math.Abs(text.Right - -1) > .001)
					{
						x = _horizontalOffset + (_width - text.Right * Scale - textBlob.Bounds.Width);
					}

					canvas.DrawText(textBlob, x, y + textBlob.Bounds.Height, paint);

					y += textBlob.Bounds.Height + linePadding;
				}
			}
		}

		/// <summary>
		/// First draws FadeFormat in the fade colour as a background pattern. When the segment is
		/// enabled, it then draws the formatted value over it, right-aligned to the fade text's
		/// right edge.
		/// </summary>
		private void DrawSegment(SKCanvas canvas, GaugeSegmentDisplay segment)
		{
			var typeface = ResourceHelper.GetFont(Gauge.ResourcesAssembly, segment.FontSource);
			using (SKPaint paint = new SKPaint()
            {
				IsAntialias = true,
				Typeface = typeface,
				TextAlign = SKTextAlign.Center,
				TextSize = segment.FontSize * Scale,
				Color = segment.ForegroundFadeColor.ToSKColor2(),
				IsStroke = false
			})
			{
				float y = _verticalOffset + segment.Top * Scale;
				var textBlob = SKTextBlob.Create(segment.FadeFormat, new SKFont(typeface, paint.TextSize));
				float x = _horizontalOffset + ((_width / 2) - (textBlob.Bounds.Width / 2));

				if (Math.Abs(segment.Left - -1) > .001)
				{
					x = _horizontalOffset + segment.Left * Scale;
				}
				else if (Math.Abs(segment.Right - -1) > .001)
				{
					x = _horizontalOffset + (_width - segment.Right * Scale - textBlob.Bounds.Width);
				}

				canvas.DrawText(textBlob, x, y, paint);

				// and then the main reading
				if (segment.Enabled)
				{
					using (SKPaint paint2 = new SKPaint()
					{
						IsAntialias = true,
						Typeface = typeface,
						TextAlign = SKTextAlign.Center,
						TextSize = segment.FontSize * Scale,
						Color = segment.ForegroundColor.ToSKColor2(),
						IsStroke = false
					})
					{
						// FormatValue overrides Format; the font size is taken from the fade
						// paint, which uses the same FontSize.
						var textBlob2 = SKTextBlob.Create(segment.FormatValue != null ? segment.FormatValue(segment.Value) : segment.Value.ToString(segment.Format, Gauge.Culture), new SKFont(typeface, paint.TextSize));

						// Right-aligning by width difference keeps the reading's last character
						// over the pattern's last character whatever the value's length.
						var x2 = x + textBlob.Bounds.Width - textBlob2.Bounds.Width;

						canvas.DrawText(textBlob2, x2, y, paint2);
					}
				}
			}
		}

		private void DrawPicture(SKCanvas canvas, SKBitmap bitmap, float width, float height)
		{
			using (SKPaint paint = new SKPaint())
			{
				paint.FilterQuality = SKFilterQuality.Low;

				// The bitmap is stretched to the full width×height square at the current offsets,
				// without keeping its own aspect ratio.
				canvas.DrawBitmap(bitmap, new SKRect(_horizontalOffset, _verticalOffset, _horizontalOffset + width, _verticalOffset + height), paint);
			}
		}

		private void DrawSvg(SKCanvas canvas, string svgText, float width, float height)
		{
			float bgPadding = Gauge.Padding;
			float adjustedPadding = bgPadding * Scale;

			using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(svgText)))
			{
				var svg = new SKSvg();
				svg.Load(stream);

				using (SKPaint paint = new SKPaint())
				{
					// calculate the scale
					var scale = Math.Min((width - 2 * adjustedPadding), (height - 2 * adjustedPadding)) / Math.Max(svg.Picture.CullRect.Width, svg.Picture.CullRect.Height);
					// and the scale matrix
					var matrix = SKMatrix.CreateScale(scale, scale);
					matrix.TransX = _horizontalOffset + adjustedPadding;
					matrix.TransY = _verticalOffset + adjustedPadding;

					// render the svg
					
					canvas.DrawPicture(svg.Picture, ref matrix, paint);
				}
			}
		}

		/// <summary>
		/// The needle is built pointing straight up in a frame moved to the gauge centre and
		/// rotated by angle. A positive angle turns it clockwise, and 0 points to the top of the
		/// dial.
		/// </summary>
		private void DrawNeedle(SKCanvas canvas, GaugeNeedle needle, float angle)
		{
			float needleLength = needle.Radius * Scale;
			float pointThickness = needle.PointThickness * Scale;
			float originThickness = needle.OriginThickness * Scale;

			using (SKPaint gradientPaint = new SKPaint()
			{
				IsAntialias = true,
				Color = needle.StartColor.ToSKColor2(),
				Style = SKPaintStyle.Fill,
				Shader =  SKShader.CreateRadialGradient(new SKPoint(pointThickness/2, 0),
							3*needleLength/4, 
							new SKColor[] { needle.EndColor.ToSKColor2(), needle.StartColor.ToSKColor2() },
							null,
							SKShaderTileMode.Mirror)
			})
            {
				using (new SKAutoCanvasRestore(canvas))
				{
					canvas.Translate(_centerX, _centerY);
					canvas.RotateDegrees(angle);
					using (SKPath path = new SKPath())
					{
						// A trapezoid with the tip width at the top (-needleLength) and the origin
						// width at the centre; close joins the last point back to the first.
						path.AddPoly(new[] { 
							new SKPoint(-pointThickness / 2, -needleLength), 
							new SKPoint(pointThickness / 2, -needleLength),
							new SKPoint(originThickness / 2, 0),
							new SKPoint(-originThickness / 2, 0)},
							close: true);

						canvas.DrawPath(path, gradientPaint);
					}
				}
			}
		}

		private void DrawKnob(SKCanvas canvas, Gauge gauge)
		{

			float knobRadius = gauge.KnobSize * Scale;
			// KnobSize is used as the side of a square box centred on the gauge centre, so the
			// knob SVG is centred over the needle roots.
			DrawSvg(canvas, gauge.KnobSvg, _centerX - (knobRadius / 2), _centerY - (knobRadius / 2), knobRadius, knobRadius);
		}


		private void DrawBackground(SKCanvas canvas, float width, float height)
		{
			float bgPadding = Gauge.Padding;
			float adjustedPadding = bgPadding * Scale;

			using (SKPaint paint = new SKPaint()
			{
				TextSize = 64,
				IsAntialias = true,
				Color = Gauge.BackgroundColor.ToSKColor2(),
				Style = SKPaintStyle.StrokeAndFill
			})
			{
				// The circle is inset by the scaled padding. Example: width 400, Padding 10, Scale
				// 1 gives radius 190 around the square's centre.
				canvas.DrawCircle(_horizontalOffset + width / 2, _verticalOffset + height / 2, width / 2 - adjustedPadding, paint);
			}
		}
	
		#endregion
		#region Helpers

		/// <summary>
		/// Converts degrees for Math.Cos and Math.Sin. Example: 90 gives π/2, so a point at -90 + 0
		/// lands straight above the centre.
		/// </summary>
		private static double ToRadians(double angle)
		{
			return (Math.PI / 180) * angle;
		}

		#endregion
		#region Debug methods		

		private void DrawDebugPosition(float x, float y, SKCanvas canvas)
		{
			using (SKPaint paint = new SKPaint()
			{
				IsAntialias = true,
				Color = _debugColor.ToSKColor2(),
			})
            {
				var r1 = 5 * Scale;
				canvas.DrawCircle(x, y, r1, paint);
			}
		}

		private void DrawDebugBackground(float x, float y, float width, float height, SKCanvas canvas)
		{
			using (SKPaint paint = new SKPaint()
			{
				IsAntialias = true,
				Color = _debugColor.ToSKColor2(),
			})
			{
				canvas.DrawRect(x, y, width, height, paint);
			}
		}

		private void DrawDebugSquare(SKCanvas canvas)
		{
			using (SKPaint paint = new SKPaint()
			{
				IsAntialias = true,
				Color = _debugColor.ToSKColor2(),
			})
			{
				canvas.DrawRect(0, 0, _width, _height, paint);
			}
		}

		private void DrawDebugCross(SKCanvas canvas)
		{
			using (SKPaint paint = new SKPaint()
			{
				IsAntialias = true,
				Color = _debugColor.ToSKColor2(),
			})
			{
				var lineWidth = 2f;
				canvas.DrawRect((_width - lineWidth / 2) / 2 * Scale, 0, lineWidth * Scale, _height, paint);
				canvas.DrawRect(0, (_height - lineWidth / 2) / 2 * Scale, _width, lineWidth * Scale, paint);
			}
		}
		#endregion
	}

}
