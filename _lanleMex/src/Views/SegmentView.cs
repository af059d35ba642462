/*
 * Xamarin.Forms canvas view that draws a bound SegmentModel through a SegmentRenderer. Binding a
 * segment creates a fresh renderer and points the segment's ShouldRenderEvent at this view, so
 * changes redraw it. With FixedSizeAllocation on, each size change requests a width or height that
 * keeps DesiredAspectRatio. Unlike GaugeView, its measure overrides only call the base and clear
 * no cache.
 */
using System.Drawing;
using _lanleMex.Charts;
using _lanleMex.Model;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;

namespace _lanleMex.Views
{
    public class SegmentView : SKCanvasView
    {
        public SegmentView()
        {
            BackgroundColor = System.Drawing.Color.Transparent;
            this.PaintSurface += OnPaintCanvas;
            this.SizeChanged += OnSizeChanged;
        }

        public SegmentRenderer Renderer { get; set; }
        public bool FixedSizeAllocation { get; set; } = true;
        public float DesiredAspectRatio { get; set; } = 1f;

        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            return base.OnMeasure(widthConstraint, heightConstraint);
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
        }

        protected override void InvalidateMeasure()
        {
            base.InvalidateMeasure();
        }

        private void OnSizeChanged(object sender, System.EventArgs e)
        {
            if (!FixedSizeAllocation)
            {
                return;
            }

            // The negated comparisons also return early on a NaN width or ratio.
            if (!(Width > 0) || !(DesiredAspectRatio > 0))
            {
                return;
            }

            // The shorter side drives: the width on a portrait view, the height on a landscape one.
            double width = Width <= Height ? Width : Height;

            // The height request is set on portrait or square views, the width request on
            // landscape ones, so that width over height becomes the ratio.
            if (Width <= Height)
            {
                // Height-driver rendering
                double newHeight = width / DesiredAspectRatio;
                // Example: a 200x400 view at ratio 2 requests height 100; the request is skipped
                // once the truncated height matches.
                if (((int) newHeight != (int) Height))
                {
                    HeightRequest = (int) newHeight;
                    InvalidateMeasure();
                }
            }
            else
            {
                // Width-driven rendering
                double newWidth = width * DesiredAspectRatio;
                if ((int) newWidth != (int) Width)
                {
                    // Example: a 400x200 view at ratio 1.5 takes 200 as the short side and
                    // requests width 300.
                    WidthRequest = (int) newWidth;
                    InvalidateMeasure();
                }
            }
        }

        public RenderPosition HorizontalRenderPosition { get; set; }
        public RenderPosition VerticalRenderPosition { get; set; }

        public static readonly BindableProperty SegmentProperty = BindableProperty.Create("Segment", typeof(SegmentModel),
            typeof(SegmentView), null, BindingMode.TwoWay, propertyChanged: OnSegmentChanged);

        public SegmentModel Segment
        {
            get => (SegmentModel) GetValue(SegmentProperty);
            set => SetValue(SegmentProperty, value);
        }

        private static void OnSegmentChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var segmentView = (SegmentView) bindable;
            var segment = (SegmentModel) newValue;
            // A null segment leaves no renderer, so OnPaintCanvas draws nothing.
            segmentView.Renderer = segment != null ? new SegmentRenderer {Segment = segment} : null;

            if (segment != null)
                segment.ShouldRenderEvent = () => { Device.BeginInvokeOnMainThread(() => { segmentView.InvalidateSurface(); }); };
            // Runs whether or not a segment was bound, so unbinding also repaints the view.
            Device.BeginInvokeOnMainThread(() => { segmentView.InvalidateSurface(); });
        }

        private void OnPaintCanvas(object sender, SKPaintSurfaceEventArgs e)
        {
            // Surface pixels per layout unit; the renderer gets the size in pixels plus the two
            // render positions.
            float dpiScale = (float) (e.Info.Width / this.Width);

            Renderer?.Draw(e.Surface, (int) (Width * dpiScale), (int)(Height * dpiScale), dpiScale, HorizontalRenderPosition, VerticalRenderPosition);
        }
    }
}
