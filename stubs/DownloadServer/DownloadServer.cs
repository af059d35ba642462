// Stand-in for the firmware download server (vendor.example), which cannot be had here: it answers
// GET requests with the files of a folder that serves as its document root; a missing file is 404.
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace DownloadServer
{
	public class DownloadServer : HttpMessageHandler
	{
		/// <summary>
		/// The host the app downloads from.
		/// </summary>
		public const string Host = "vendor.example";

		/// <summary>
		/// The setting (an environment variable) that names the folder; without it there is no server.
		/// </summary>
		public const string FolderSetting = "LORVAVIA_DOWNLOADS";

		readonly string _folder;

		public DownloadServer(string folder)
		{
			_folder = folder;
		}

		protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
		{
			var path = Path.Combine(_folder, request.RequestUri.AbsolutePath.TrimStart('/'));
			if (request.Method != HttpMethod.Get || !File.Exists(path))
				return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound) { RequestMessage = request });
			return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { RequestMessage = request, Content = new ByteArrayContent(File.ReadAllBytes(path)) });
		}
	}
}
