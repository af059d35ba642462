/*
 * Xamarin.Forms canvas view that draws a bound Chart with SkiaSharp. It keeps its height tied to
 * its width through DesiredAspectRatio, redraws when Chart is replaced, and hands the chart a
 * canvas sized in pixels.
 */
using System;
using System.Drawing;
using _lanleMex.Charts;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;

namespace _lanleMex.Views
{
    public class ChartView : SKCanvasView
    {
        public ChartView()
        {
            BackgroundColor = System.Drawing.Color.Transparent;
            PaintSurface += OnPaintCanvas;
            SizeChanged += OnSizeChanged;
        }

        public float DesiredAspectRatio { get; set; } = 1.75f;

        private void OnSizeChanged(object sender, EventArgs e)
        {
            if (Width > 0 && DesiredAspectRatio > 0)
            {
                // Example: width 350 at ratio 1.75 gives a height request of 200.
                double newHeight = Width / DesiredAspectRatio;

                // Comparing truncated values stops a repeat request, and the size change it would
                // cause, once the height already matches.
                if ((int) newHeight != (int) HeightRequest)
                {
                    HeightRequest = (int) newHeight;
                    InvalidateMeasure();
                }
            }
        }

        public static readonly BindableProperty ChartProperty = BindableProperty.Create("Chart", typeof(Chart),
            typeof(ChartView), null, BindingMode.TwoWay, propertyChanged: OnChartChanged);

        public Chart Chart
        {
            get => (Chart) GetValue(ChartProperty);
            set => SetValue(ChartProperty, value);
        }

        private static void OnChartChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var chartView = (ChartView) bindable;
            chartView.InvalidateSurface();
        }

        private void OnPaintCanvas(object sender, SKPaintSurfaceEventArgs e)
        {
            // The ratio of surface pixels to layout units; the chart is drawn in pixels, using
            // HeightRequest, the height this view asked for.
            float dpiScale = (float) (e.Info.Width / Width);

            Chart?.Draw(e.Surface.Canvas, (int) (Width * dpiScale), (int) (HeightRequest * dpiScale), dpiScale);
        }
    }
}
