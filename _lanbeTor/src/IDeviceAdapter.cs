/*
 * Operations an adapter offers: connect on a chosen thread, start disconnecting, and write bytes.
 */
namespace _lanbeTor
{
    public interface IDeviceAdapter
    {
        bool Connect(DeviceBLEAndroid device, ConnectionThread connectionThread);
        void StartDisconnect();
        bool Write(byte[] data);
    }
}
