// Stand-in for the Android host (Mono.Android): text measuring, done by SkiaSharp; the phone's
// native HTTP handler, done by .NET's, with the download server stand-in for its host.
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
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
	/// <summary>
	/// The phone's network: while the download server's setting names a folder, requests for its
	/// host go to it.
	/// </summary>
	public class AndroidMessageHandler : HttpClientHandler
	{
		protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
		{
			var folder = Environment.GetEnvironmentVariable(DownloadServer.DownloadServer.FolderSetting);
			if (string.IsNullOrEmpty(folder) || request.RequestUri.Host != DownloadServer.DownloadServer.Host)
				return base.SendAsync(request, cancellationToken);
			using (var server = new HttpMessageInvoker(new DownloadServer.DownloadServer(folder)))
				return server.SendAsync(request, cancellationToken);
		}
	}
}
