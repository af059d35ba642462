/*
 * Downloads a URL into a byte array for callers that resolve this class through the Xamarin.Forms
 * DependencyService, where the assembly attribute registers it. A single HttpClient is created on
 * the first call and then reused. It uses the platform message handler when a provider is
 * registered and sends a no-cache header on every request.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using _velreRia.Services;
using Xamarin.Forms;

[assembly: Dependency(typeof(DownloadService))]

namespace _velreRia.Services
{
	public class DownloadService : IDownloadService
	{
		private HttpClient _client;

		public async Task<byte[]> DownloadFileAsync(string url, IProgress<double> progress, CancellationToken token)
		{
			try
			{
				// Lazy creation means the handler provider is only consulted once, on the first
				// download.
				if (_client == null)
				{
					var httpMessageHandler = DependencyService.Get<INativeHttpMessageHandlerProvider>()?.Get();
					_client = httpMessageHandler != null ? new HttpClient(httpMessageHandler) : new HttpClient();
					_client.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
				}

				var response = await _client.GetAsync(url, token);
				// A non-success status becomes an exception whose message carries the status code.
				if (!response.IsSuccessStatusCode)
				{
					throw new Exception(
						$"The request returned with HTTP status code {response.StatusCode}");
				}

				return await response.Content.ReadAsByteArrayAsync();
			}
			catch (Exception exception)
			{
				throw exception;
			}
		}
	}
}
