using System;

namespace _lorvaVia.Model
{
    /// <summary>
    /// One entry of the device's cell log. TimeStamp is in the device's log clock (seconds).
    /// </summary>
    public class CellLog
    {
        public CellLogTypeEnum LogType { get; set; }
        public int LogNr { get; set; }
        public int Nr { get; set; }
        public int Temperature { get; set; }
        public double Voltage { get; set; }
        public int TimeStamp { get; set; }
        public DateTime TimeOfOccurence { get; set; }
    }

    public class StateOfChargeHistoryItem
    {
        public int HoursAgo { get; set; }
        public int StateOfChargePercentage { get; set; }
    }

    public class VoltageExtremesHistoryItem
    {
        public int DaysAgo { get; set; }
        public double LowestVoltage { get; set; }
        public double HighestVoltage { get; set; }
    }

    /// <summary>
    /// A firmware image offered for download; version 0.0 while none is known.
    /// </summary>
    public class FirmwareFile
    {
        public string Url { get; set; }
        public Version FirmwareVersion { get; set; } = new Version();
    }

    /// <summary>
    /// The cell limits a battery chemistry preset is matched on.
    /// </summary>
    public interface IBmsPresetProfile
    {
        double CellVoltageLowerLimit { get; }
        double CellVoltageLow { get; }
        double CellVoltageNominal { get; }
        double CellVoltageUpperLimit { get; }
        double BalanceVoltage { get; }
        int CellTemperatureCharge { get; }
        int CellTemperatureDischarge { get; }
        int CellTemperatureUpperLimit { get; }
    }
}
