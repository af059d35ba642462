/*
 * Downloads a URL into memory as bytes, reporting progress as a double and honouring a
 * cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace _velreRia.Services
{
    public interface IDownloadService
    {
        Task<byte[]> DownloadFileAsync(string url, IProgress<double> progress, CancellationToken token);
    }
}
