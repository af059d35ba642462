/*
 * Xamarin.Forms canvas view that draws a bound Gauge through a GaugeRenderer. Binding a gauge
 * creates a fresh renderer and points the gauge's ShouldRenderEvent at this view, so model updates
 * redraw it. Measuring, or invalidating the measure, clears the renderer's cache so it is rebuilt
 * at the new size. With FixedSizeAllocation on, each size change requests a width or height that
 * keeps DesiredAspectRatio.
 */
using System;
using System.Drawing;
using _lanleMex.Charts;
using _lanleMex.Model;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;

namespace _lanleMex.Views
{
    public class GaugeView : SKCanvasView
    {
        public GaugeView()
        {
            BackgroundColor = System.Drawing.Color.Transparent;
            PaintSurface += OnPaintCanvas;
            SizeChanged += OnSizeChanged;
        }

        public GaugeRenderer Renderer { get; set; }
        public bool FixedSizeAllocation { get; set; } = true;
        public float DesiredAspectRatio { get; set; } = 1f;

        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            var request = base.OnMeasure(widthConstraint, heightConstraint);
            // The cache is cleared on every measure pass, not only when the size changes.
            Renderer?.ClearCache();
            return request;
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
        }

        protected override void InvalidateMeasure()
        {
            base.InvalidateMeasure();
            // Invalidates cached state so that everything will have a chance to resize correctly
            Renderer?.ClearCache();
        }

        private void OnSizeChanged(object sender, EventArgs e)
        {
            if (!FixedSizeAllocation)
            {
                return;
            }

            // Written as negated comparisons so that a NaN width or ratio also returns early.
            if (!(Width > 0) || !(DesiredAspectRatio > 0))
            {
                return;
            }

            // The shorter side drives: the width on a portrait view, the height on a landscape one.
            double width = Width <= Height ? Width : Height;

            // On a portrait or square view the height is requested, the width divided by the
            // ratio. Otherwise the width request becomes the height times the ratio.
            if (Width <= Height)
            {
                // Height-driver rendering
                double newHeight = width / DesiredAspectRatio;
                // Example: a 300x500 view at ratio 1 requests height 300; a 500x300 view requests
                // width 300 in the branch below.
                if ((int) newHeight != (int) Height)
                {
                    HeightRequest = (int) newHeight;
                    // InvalidateMeasure is overridden above, so this also clears the renderer's
                    // cache.
                    InvalidateMeasure();
                }
            }
            else
            {
                // Width-driven rendering
                double newWidth = width * DesiredAspectRatio;
                // Comparing truncated values stops the request from repeating once the width
                // matches.
                if ((int) newWidth != (int) Width)
                {
                    WidthRequest = (int) newWidth;
                    InvalidateMeasure();
                }
            }
        }

        public RenderPosition HorizontalRenderPosition { get; set; }
        public RenderPosition VerticalRenderPosition { get; set; }

        public static readonly BindableProperty GaugeProperty = BindableProperty.Create("Gauge", typeof(Gauge),
            typeof(GaugeView), null, BindingMode.TwoWay, propertyChanged: OnGaugeChanged);

        public Gauge Gauge
        {
            get => (Gauge) GetValue(GaugeProperty);
            set => SetValue(GaugeProperty, value);
        }

        private static void OnGaugeChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var gaugeView = (GaugeView) bindable;
            var gauge = (Gauge) newValue;
            // A null gauge leaves no renderer, and OnPaintCanvas then draws nothing.
            gaugeView.Renderer = gauge != null ? new GaugeRenderer {Gauge = gauge} : null;

            if (gauge != null)
                gauge.ShouldRenderEvent = () => { Device.BeginInvokeOnMainThread(() => { gaugeView.InvalidateSurface(); }); };
            Device.BeginInvokeOnMainThread(() => { gaugeView.InvalidateSurface(); });
        }

        private void OnPaintCanvas(object sender, SKPaintSurfaceEventArgs e)
        {
            // Surface pixels per layout unit; the renderer gets the size in pixels plus the two
            // render positions.
            float dpiScale = (float) (e.Info.Width / Width);

            Renderer?.Draw(e.Surface, (int) (Width * dpiScale), (int) (Height * dpiScale), dpiScale, HorizontalRenderPosition, VerticalRenderPosition);
        }
    }
}
