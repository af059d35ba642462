using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using _lanleMex.Charts;
using _lanleMex.Model;
using _lanleMex.Views;
using SkiaSharp;
using Android.App;
using Xunit;
using Rectangle = Xamarin.Forms.Rectangle;

namespace lorvaVia.Tests
{
	public class ChartTests
	{
		/// <summary>
		/// Builds a grid style that is the same for both axes except for the tick texts.
		/// </summary>
		static GridStyle Grid(params string[] texts) => new GridStyle
		{
			LineColor = Color.FromArgb(60, 60, 60),
			LineWidth = 1,
			TickMark = new TickMark { LineWidth = 2, Length = 10, Color = Color.Gray },
			TickStyle = new LabelStyle { TextColor = Color.White, TextSize = 14, Align = TextAlign.Center },
			TickTexts = new List<string>(texts),
			Label = new ChartLabel { TextSize = 20, Align = TextAlign.Center, Orientation = TextOrientation.Vertical, Text = "SoC" }
		};

		[Fact]
		public void ChartViewDrawsTheLineChartSeriesInsideTheArea()
		{
			var chart = new LineChart
			{
				Padding = 20,
				XAxis = new Axis(AxisPosition.X, 0, 168, 24, 50, Color.White) { MajorGrid = Grid("-7d", "now") },
				YAxis = new Axis(AxisPosition.Y, 0, 100, 25, 40, Color.White) { MajorGrid = Grid("0%", "25%", "50%", "75%", "100%") },
				BackgroundColor = Color.Black,
				AreaBackgroundColor = Color.FromArgb(66, 66, 66),
				Series = new DataPointSeries { LineColor = Color.FromArgb(0, 255, 0) }
			};
			// Two points at the same value 60 at both ends of the 0..168 X range draw a horizontal
			// line across the whole area.
			chart.Series.AddPoint(0, 60);
			chart.Series.AddPoint(168, 60);
			var view = new ChartView();
			view.Layout(new Rectangle(0, 0, 350, 200));
			SKBitmap drawn = null;
			// Subscribed before Chart is assigned; the NotNull check right after the assignment
			// expects that assignment to paint synchronously.
			view.PaintSurface += (sender, e) => drawn = SKBitmap.FromImage(e.Surface.Snapshot());

			view.Chart = chart;

			// The axes take the room their tick texts and labels need: the area spans x 100..330
			// and y 20..126, so 60 % lies at y 62.
			Assert.NotNull(drawn);
			// With the area spanning y 20..126, 106 px high, 60 % sits at 126 − 0.6 × 106 = 62.4,
			// which rounds to row 62.
			Assert.Equal(new SKColor(0, 255, 0), drawn.GetPixel(200, 62));
			// Row 100 lies below the line but inside the area, so it shows the area background.
			Assert.Equal(new SKColor(66, 66, 66), drawn.GetPixel(200, 100));
			// (5, 5) is inside the 20 px padding, outside the plot area, so it shows the chart
			// background.
			Assert.Equal(SKColors.Black, drawn.GetPixel(5, 5));
			// Left of the area the Y label (light green) lies inside the canvas, beyond the column of the tick texts (white).
			var left = Enumerable.Range(0, 100).SelectMany(x => Enumerable.Range(0, 126).Select(y => (x, pixel: drawn.GetPixel(x, y)))).ToList();
			var label = left.Where(p => p.pixel.Green > p.pixel.Red + 40).Select(p => p.x).ToList();
			Assert.NotEmpty(label);
			// The label's leftmost pixel must be right of column 0, so it is not clipped. Its
			// rightmost pixel must be left of the first strongly blue, meaning white, pixel of the
			// tick texts.
			Assert.True(label.Min() > 0 && label.Max() < left.Where(p => p.pixel.Blue > 150).Min(p => p.x));
		}

		/// <summary>
		/// Lays out a 400 × 400 view, subscribes and then runs show, all on the main loop. It polls
		/// because the paint may come later from the loop, and it returns the first snapshot taken.
		/// </summary>
		static SKBitmap Draw(SkiaSharp.Views.Forms.SKCanvasView view, System.Action show)
		{
			FormsHost.Start();
			SKBitmap drawn = null;
			MainLoop.Main.Invoke(() =>
			{
				view.Layout(new Rectangle(0, 0, 400, 400));
				view.PaintSurface += (sender, e) => drawn = SKBitmap.FromImage(e.Surface.Snapshot());
				show();
			});
			Assert.True(Wait.Until(() => drawn != null));
			return drawn;
		}

		[Fact]
		public void GaugeViewDrawsTheNeedleWhereTheValuePoints()
		{
			var red = Color.FromArgb(255, 0, 0);
			// The scale spans 0..100 with major ticks every 25, and the needle sits at 50, the
			// middle of the range.
			var scale = new GaugeScale
			{
				Key = "soc",
				MinDisplayValue = 0,
				MaxDisplayValue = 100,
				MajorTickInterval = 25,
				MajorTick = new GaugeTick { Length = 12, Radius = 180, Thickness = 3 },
				MinorTick = new GaugeTick { Length = 6, Radius = 180, Thickness = 1 },
				TickLabels = new float[] { 0, 50, 100 },
				TickLabelRadius = 140,
				TickFontSource = "Resources.Fonts.digital7monoitalic.ttf",
				Needle = new GaugeNeedle { Radius = 120, StartColor = red, EndColor = red },
				CurrentDisplayValue = 50
			};
			var gauge = new Gauge
			{
				ResourcesAssembly = typeof(Gauge).Assembly,
				BackgroundColor = Color.Black,
				KnobSvg = "<svg xmlns='http://www.w3.org/2000/svg' width='10' height='10'><circle cx='5' cy='5' r='5' fill='gray'/></svg>",
				Scales = { scale }
			};
			var view = new GaugeView();

			var drawn = Draw(view, () => view.Gauge = gauge);

			// Half of the 225..135 degree sweep points straight up from the centre.
			Assert.Equal(SKColors.Red, drawn.GetPixel(200, 110));
			// A point the same 90 px from the centre but to its left must not be red, so the red
			// lies along the upward direction only.
			Assert.NotEqual(SKColors.Red, drawn.GetPixel(110, 200));
			FitsItsAspectAndTakesNoModel(view, ratio => view.DesiredAspectRatio = ratio, () => view.Gauge = null);
		}

		/// <summary>
		/// A landscape view asks for the width its height and ratio give, once; a cleared model
		/// leaves a view that still draws.
		/// </summary>
		static void FitsItsAspectAndTakesNoModel(SkiaSharp.Views.Forms.SKCanvasView view, System.Action<float> setRatio, System.Action clear)
		{
			// Ratio 2 with a height of 100 asks for a width of 100 × 2 = 200. Laying out at 300 ×
			// 100 sets the request, and laying out again at 200 × 100 must leave it at 200.
			// Clearing the model and invalidating must then paint without throwing.
			MainLoop.Main.Invoke(() =>
			{
				setRatio(2f);
				view.Layout(new Rectangle(0, 0, 300, 100));
				Assert.Equal(200, view.WidthRequest);
				view.Layout(new Rectangle(0, 0, 200, 100));
				Assert.Equal(200, view.WidthRequest);
				clear();
				view.InvalidateSurface();
			});
		}

		[Fact]
		public void GaugeScaleSweepsFromTheStartAngleInEitherDirection()
		{
			var clockwise = new GaugeScale { MinDisplayValue = 0, MaxDisplayValue = 100, StartAngle = 0, EndAngle = 90 };
			var counterClockwise = new GaugeScale { MinDisplayValue = 0, MaxDisplayValue = 100, StartAngle = 90, EndAngle = 0, PositiveClockwise = false };

			// Clockwise from 0 to 90, value 50 is half the range, so it maps to 0 + 0.5 × 90 = 45.
			Assert.Equal(90, clockwise.Degrees);
			Assert.Equal(45, clockwise.GetAngle(50));
			// Counter-clockwise, value 0 sits at the start angle 90, and value 50 at 90 − 0.5 × 90
			// = 45.
			Assert.Equal(90, counterClockwise.GetAngle(0));
			Assert.Equal(45, counterClockwise.GetAngle(50));
		}

		[Fact]
		public void GaugeModelAnimatesTheFirstReadingAfterAResetFromTheDefault()
		{
			// Inputs 100..1100 map linearly onto display values 0..100.
			var model = new GaugeModel { MinInputValue = 100, MaxInputValue = 1100, MinValue = 0, MaxValue = 100, DefaultInputValue = 100 };
			model.ResetToDefault();
			var shown = new System.Collections.Concurrent.ConcurrentQueue<float>();
			// Records every display value the model reports, so the test can see the animation's
			// steps.
			model.UpdatedEvent = m => shown.Enqueue(m.CurrentDisplayValue);

			// Input 0x2BC = 700 is 60 on the display scale; the default input 100 is 0 on it.
			model.Update("2BC", 6);

			// Input 700 maps to (700 − 100) / (1100 − 100) × 100 = 60.
			Assert.True(Wait.Until(() => shown.Any(value => System.Math.Abs(value - 60) < 0.1)));
			// The first reported value below 30 shows that the model steps up from the default's 0
			// and does not jump straight to 60.
			Assert.True(shown.First() < 30);
		}

		[Fact]
		public void SegmentViewDrawsTheValueInItsFont()
		{
			var segment = new SegmentModel { ResourcesAssembly = typeof(SegmentModel).Assembly, Value = 42, FontSize = 120, Top = 200, ForegroundColor = Color.White };
			var view = new SegmentView();

			var drawn = Draw(view, () => view.Segment = segment);

			// Any white pixel shows that the value was drawn in the foreground colour.
			Assert.Contains(SKColors.White, drawn.Pixels);
			FitsItsAspectAndTakesNoModel(view, ratio => view.DesiredAspectRatio = ratio, () => view.Segment = null);
		}
	}
}
