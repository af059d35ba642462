/*
 * Reads the cell event log from the BMS through a series of request and response exchanges on one
 * command. It first requests the device's current timestamp, then requests log slots 0 to 9 in
 * turn. Each request is sent only after the previous reply contains a carriage return and has been
 * parsed. Parsed entries go into the BMS model, each dated from the gap between its timestamp and
 * the device's current one. A reply that cannot be parsed fails the command.
 */
using System;
using System.Linq;
using _123Connection;
using _123Helpers;
using _lorvaVia.Model;

namespace _lorvaVia.Service
{
    public class CellLogReaderCommand : BMSServiceCommand
    {
        BMSSettings _bmsSettings;

        const string _timeStampAddress = "TS@";
        const string _logAddress = "L{0}@";
        readonly SystemLog _log = new SystemLog(typeof(CellLogReaderCommand));
        /// <summary>
        /// -1 means the timestamp reply is still awaited; 0 to 9 is the slot whose reply is
        /// pending, and reaching 10 ends the command.
        /// </summary>
        int _logNr = -1;

        public CellLogReaderCommand(BMS bms, DeviceConnection connection, int timeOut) : base(bms, connection, BMSCommandEnum.ReadCellLog, timeOut)
        {
        }

        public override void OnStart(Action<Exception> callback)
        {
            base.OnStart(callback);
            // Clears earlier entries so that the model holds only what this read returns.
            BMS.ClearCellLogs();
            WriteCommand(_timeStampAddress);
        }

        public override void OnCurrentDataChanged(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                return;
            }

            // A reply is acted on only once it contains a carriage return; data without one is
            // ignored here.
            if (data.Any(fChar => fChar == '\r'))
            {
                if (_logNr == -1)
                {
                    // Records when the last complete reply arrived.
                    _lastTimeDataReceived = DateTime.Now;
                    if (!ParseTimeStamp(data.Trim()))
                    {
                        _log.Trace($"Timestamp could not be parsed: {data}");
                        OnFailure("Failure executing command");
                        return;
                    }

                    _logNr++;
                    WriteCommand(string.Format(_logAddress, _logNr));
                    return;
                }
                _lastTimeDataReceived = DateTime.Now;
                _log.Trace("CellLogReader: nr " + _logNr + " '" + data + "'");
                if (!ParseCellLog(data.Trim()))
                {
                    _log.Trace($"Cell log could not be parsed: {data}");
                    OnFailure("Failure executing command");
                    return;
                }
                _logNr++;
                // Ten slots, 0 to 9, are read. Afterwards the model records the log number of the
                // latest entry, or -1 when GetLatestLogCell returns null.
                if (_logNr == 10)
                {
                    var cellLog = BMS.GetLatestLogCell();
                    BMS.LastReadCellLogIndex = cellLog?.LogNr ?? -1;
                    BMS.NotifyCellLogChanged();
                    OnSuccess();
                    return;
                }
                WriteCommand(string.Format(_logAddress, _logNr));
            }
        }

        /// <summary>
        /// Expects exactly two '_'-separated fields; the first becomes the device's current
        /// timestamp and the second is not read. Parse errors are caught and returned as false.
        /// </summary>
        bool ParseTimeStamp(string data)
        {
            var split = data.Split('_');
            if (split.Length != 2)
            {
                return false;
            }

            try
            {
                BMS.LogTimeStamp = Hex.ParseInt(split[0], 0);
                _log.Trace($"TimeStamp: {BMS.LogTimeStamp}");
            }
            catch (Exception e)
            {
                _log.Error($"Error parsing timestamp: {data}", e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Expects five '_'-separated fields: timestamp, log type, value, entry number, and one
        /// that is not read. An Empty type returns true without adding an entry, yet still uses up
        /// one of the ten slots.
        /// </summary>
        bool ParseCellLog(string data)
        {
            var split = data.Split('_');
            if (split.Length != 5)
            {
                return false;
            }

            var timeStamp = Hex.ParseInt(split[0], 0);
            var logType = (CellLogTypeEnum)Hex.ParseInt(split[1], 0);
            Hex.ParseInt(split[2], 0);
            var nr = Hex.ParseInt(split[3], 0);

            if (logType == CellLogTypeEnum.Empty)
            {
                return true;
            }

            var cellLog = new CellLog();
            cellLog.LogType = logType;
            // The value field is read as a temperature for the three temperature types and as a
            // cell voltage for the two voltage types; any other type leaves both unset.
            switch (logType)
            {
                case CellLogTypeEnum.TlowCharge:
                case CellLogTypeEnum.Thigh:
                case CellLogTypeEnum.TlowDischarge:
                    {
                        cellLog.Temperature = Hex.ParseTemperature(split[2], BMS.MinTemperatureLimit, BMS.MaxTemperatureLimit);
                        break;
                    }
                case CellLogTypeEnum.Vlow:
                case CellLogTypeEnum.Vhigh:
                    cellLog.Voltage = Hex.ParseCellVoltage(split[2], BMS.MinVoltageLimit, BMS.MaxVoltageLimit);
                    break;
            }
            cellLog.LogNr = _logNr;
            cellLog.Nr = nr;
            cellLog.TimeStamp = timeStamp;
            // Ages are counted in seconds: e.g. a device timestamp of 5000 and an entry timestamp
            // of 3200 put the event 1800 s, or 30 minutes, before now.
            cellLog.TimeOfOccurence = DateTime.Now - TimeSpan.FromSeconds(BMS.LogTimeStamp - timeStamp);
            BMS.AddCellLog(cellLog);

            _log.Trace(
                $"CellLog: nr: {cellLog.Nr} type: {logType} timestamp: {cellLog.TimeStamp} voltage: {cellLog.Voltage} temperature: {cellLog.Temperature} time: {cellLog.TimeOfOccurence}");
            return true;
        }
    }
}
