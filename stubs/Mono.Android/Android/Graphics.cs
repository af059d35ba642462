// Stand-in for the Android host (Mono.Android): text measuring, done by SkiaSharp; the phone's
// native HTTP handler, done by .NET's.
using System.Net.Http;
using SkiaSharp;

namespace Android.Graphics
{
	public class Paint : Java.Lang.Object
	{
		public float TextSize { get; set; }

		public float MeasureText(string text)
		{
			using (var paint = new SKPaint { TextSize = TextSize })
				return paint.MeasureText(text);
		}
	}
}

namespace Xamarin.Android.Net
{
	public class AndroidMessageHandler : HttpClientHandler
	{
	}
}
