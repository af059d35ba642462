/*
 * Enumerations for the battery management model: device and bootloader states, commands, sensor
 * ranges, chemistry, relay settings, cell log entry kinds and firmware channels. Most of them
 * reserve -1 for Unknown, so their first named member is zero.
 */
namespace _lorvaVia.Model
{
    /// <summary>
    /// Unknown is zero here, so an unset value reads as Unknown.
    /// </summary>
    public enum BMSStateEnum
    {
        Unknown,
        Idle,
        Running,
        ServiceCommand,
        Bootloader
    }

    /// <summary>
    /// Values run implicitly from zero in this order, so inserting a member renumbers every later
    /// command.
    /// </summary>
    public enum BMSCommandEnum
    {
        Authorize,
        ReadConfiguration,
        SetTime,
        StartData,
        StopData,
        ReadCellLog,
        ClearCellLog,
        ReadStateOfChargeHistory,
        ReadVoltageExtremesHistory,
        ResetTotalCounters,
        SetPIN,
        WriteByte,
        WriteTwoBytes,
        SwitchToBootLoader
    }

    /// <summary>
    /// Unknown, and every other negative value, is left out of the option pickers.
    /// </summary>
    public enum SensorTypeEnum
    {
        Unknown = -1,
        DualRange125A_5A,
        DualRange250A_10A,
        DualRange500A_20A,
        DualRange1000A_40A
    }

    /// <summary>
    /// Zero is Other, the chemistry without a preset.
    /// </summary>
    public enum BatteryChemistryEnum
    {
        Unknown = -1,
        Other,
        LFP,
        LTO,
        NMC,
        NCA
    }

    public enum RelayFunctionEnum
    {
        Unknown = -1,
        AllowedToCharge,
        AllowedToDischarge,
        MainRelay,
        Prealarm
    }

    /// <summary>
    /// Inactive is zero and so the default; KeepOff and KeepOn are 1 and 2.
    /// </summary>
    public enum RelayForcePositionEnum
    {
        Unknown = -1,
        Inactive,
        KeepOff,
        KeepOn
    }

    /// <summary>
    /// Empty marks an unused log slot.
    /// </summary>
    public enum CellLogTypeEnum
    {
        Unknown = -1,
        Empty,
        Vlow,
        Vhigh,
        Thigh,
        TlowCharge,
        TlowDischarge,
        Communication
    }

    public enum FirmwareUpdateChannelEnum
    {
        Unknown = -1,
        Release,
        ReleaseCandidate
    }

    /// <summary>
    /// Idle is zero and thus the default of an unset field.
    /// </summary>
    public enum BootLoaderStateEnum
    {
        Idle,
        WriteAddress,
        WritePage,
        Rebooting
    }
}
