/*
 * Reports whether location is enabled and GPS is available, starts and stops listening
 * asynchronously, and raises LocationChanged.
 */
using System;
using System.Threading.Tasks;

namespace _velreRia.Services
{
    public interface ILocationService
    {
        bool IsEnabled();

        bool IsListening { get; }

        bool GpsAvailable();

        Task Start();

        Task Stop();

        event EventHandler<LocationChangeEventArgs> LocationChanged;
    }
}
