/*
 * Declares device handling: connecting to a Device, starting an async search, and holding the
 * current connection.
 */
using _123Connection;
using System.Threading.Tasks;

namespace _velreRia
{
    public interface IDeviceHandler
    {
        void ConnectDevice(Device device);
        Task StartFindingDevice();

        bool IsNetworkActivityIndicatorVisible { get; set; }
        DeviceConnection Connection { get; set; }
    }
}
