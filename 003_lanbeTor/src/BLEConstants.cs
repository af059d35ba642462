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
    /// Values are bit positions in the advertising Flags byte, not masks. For example,
    /// BREDRNotSupported is mask 0x04.
    /// </summary>
    public enum AdvertisementFlag
    {
        LimitedDiscoverableMode = 0,
        GeneralDiscoverableMode = 1,
        BREDRNotSupported = 2,
        SimultaneousController = 3,
        SimultaneousHost = 4,
        Reserved1 = 5,
        Reserved2 = 6,
        Reserved3 = 7
    }
}
