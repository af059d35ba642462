/*
 * Requests Bluetooth asynchronously, returning whether the request succeeded.
 */
using System.Threading.Tasks;

namespace _velreRia.Services
{
    public interface IBluetoothService
    {
        Task<bool> RequestBluetooth();
    }
}
