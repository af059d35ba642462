/*
 * Returns the platform's native HttpMessageHandler for building HttpClient instances.
 */
using System.Net.Http;

namespace _velreRia.Services
{
    public interface INativeHttpMessageHandlerProvider
    {
        HttpMessageHandler Get();
    }
}
