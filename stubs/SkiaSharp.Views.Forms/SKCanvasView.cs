// Stand-in for the SkiaSharp.Views.Forms package (not served): a Forms view whose
// InvalidateSurface draws into an offscreen surface of the view's size and raises PaintSurface.
using System;
using Xamarin.Forms;

namespace SkiaSharp.Views.Forms
{
	public class SKPaintSurfaceEventArgs : EventArgs
	{
		public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
		{
			Surface = surface;
			Info = info;
		}

		public SKSurface Surface { get; }
		public SKImageInfo Info { get; }
	}

	public class SKCanvasView : View
	{
		public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;

		public void InvalidateSurface()
		{
			var info = new SKImageInfo((int)Width, (int)Height);
			if (info.Width <= 0 || info.Height <= 0)
				return;

			using (var surface = SKSurface.Create(info))
				PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(surface, info));
		}
	}
}
