namespace _lanbeTor
{
    public enum BluetoothRequestEnum
    {
        ConnectDevice = 1,
        Enable = 2
    }

    public enum ConnectionThread
    {
        Default = 0,
        MainThread = 1,
        ScanThread = 2
    }

    /// <summary>
    /// Values are the bit masks of the advertising Flags byte. For example, BREDRNotSupported
    /// is mask 0x04.
    /// </summary>
    [System.Flags]
    public enum AdvertisementFlag
    {
        LimitedDiscoverableMode = 0x01,
        GeneralDiscoverableMode = 0x02,
        BREDRNotSupported = 0x04,
        SimultaneousController = 0x08,
        SimultaneousHost = 0x10,
        Reserved1 = 0x20,
        Reserved2 = 0x40,
        Reserved3 = 0x80
    }
}
