/*
 * Simulates a battery management device on a DeviceConnection. Text that the app writes is parsed
 * by the write handler and answered by injecting ASCII replies back as received data. Connect
 * builds a BMS model with fixed settings, generated history and cells, then starts a 250 ms timer.
 * While streaming is on, at most once a second that timer advances a compressed simulated day and
 * pushes one burst of underscore-separated status lines. The handler, the timer and UpdateState
 * all share the _bms instance, so Connect must run before any command that reads it. Numbers go
 * out as fixed-width uppercase hex, and settings replies end with a DataService checksum.
 */
using _123Connection;
using _123Helpers;
using _lorvaVia.Service;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace _lorvaVia.Model
{
    public class BMSSimulator: SimulatedDevice
    {
        private static readonly SystemLog _log = new SystemLog(typeof(BMSSimulator));

        /// <summary>
        /// Cell voltage bounds for the simulation: the afternoon random walk is capped at the
        /// maximum and the evening walk is floored at the minimum.
        /// </summary>
        private static double _minSimVoltageCell = 3.3;
        private static double _maxSimVoltageCell = 3.5;
        /// <summary>
        /// Range within which the temperatures of the first two cells cycle, one climbing and one
        /// falling, so the reported min/max temperature cells keep changing.
        /// </summary>
        private static int _minSimTempCell = 20;
        private static int _maxSimTempCell = 24;
        /// <summary>
        /// Length in real seconds of one simulated day; once _currentTime passes it, UpdateState
        /// folds today's energy into the totals and restarts the day.
        /// </summary>
        private static int _durationDay = 30;
        /// <summary>
        /// Phase boundaries in seconds since the start of the day: morning ends at 8, the morning
        /// consumption cut lasts until 4, evening starts at 22, and the evening usage term starts
        /// at 20.
        /// </summary>
        private static int _endMorning = 8;
        private static int _endUsageMorning = 4;
        private static int _startEvening = 22;
        private static int _startUsageEvening = 20;

        private const int _stateOfChargeHistoryPerLine = 12;
        private const int _voltageExtremesHistoryPerLine = 7;

        /// <summary>
        /// Created on the first Connect, reused after that, and disposed and nulled in Disconnect.
        /// </summary>
        private Timer _simulatorTimer;
        /// <summary>
        /// Time of the last status burst. DateTime.MinValue marks a fresh connection, and
        /// UpdateState treats it as the start of a new day.
        /// </summary>
        private DateTime _lastSentData;
        private BMS _bms;
        /// <summary>
        /// Set by E! and cleared by D!. It starts false, so nothing is streamed until the app sends
        /// E!.
        /// </summary>
        private bool _sendData;
        /// <summary>
        /// Round-robin cursor for the C line. GetNextCell increments it before use, so the first
        /// burst reports the cell at index 1, not index 0.
        /// </summary>
        private int _lastSentCellIndex;
        private static readonly Random _random = new Random();

        /// <summary>
        /// Seconds elapsed since _startSimTime, clamped at zero; the phase properties and every
        /// ramp formula read it.
        /// </summary>
        private double _currentTime;
        private DateTime _startSimTime;
        /// <summary>
        /// Toggles between 0 and 1 on each UpdateState call, so consumption current is only
        /// adjusted on every other update.
        /// </summary>
        private int _updateConsumption;

        /// <summary>
        /// Fixed values reported as two-hex-digit fields in the firmware version reply.
        /// </summary>
        private readonly int _switch1 = 3;
        private readonly int _switch2 = 5;

        /// <summary>
        /// The device identity is fixed here. _bms stays null until Connect, so commands that read
        /// it need a prior Connect.
        /// </summary>
        public BMSSimulator(DeviceConnection connection) : base(connection, new ManufacturerData()
        {
            DeviceType = DeviceType._lorvaViaGen3Raytac,
            DeviceName = $"{App.Name} Simulator",
            SerialNumber = "123456"
        })
        {
            connection.DataWrittenEvent += OnConnectionDataWritten;
        }

        /// <summary>
        /// Decodes the written bytes as ASCII and tests the branches in order, and only the first
        /// match answers. The order matters because most tests are substring checks: E! is caught
        /// before the E-history branch, and L! never reaches the final catch-all. Input that
        /// matches nothing gets no reply.
        /// </summary>
        private void OnConnectionDataWritten(byte[] data)
        {
            //This function is for SmartBMS Simulator
            var dataStr = Encoding.ASCII.GetString(data);

            // An ENQ byte anywhere in the input is echoed back on its own.
            if (dataStr.Contains(AsciiTable.ENQ))
            {
                Write(AsciiTable.ENQ.ToString());
            }
            else if (dataStr.Contains("PW"))
            {
                // A PIN command needs PW plus four characters, and characters 2 to 5 are compared
                // with the PIN; with PIN 1234, "PW1234" is echoed and then answered OK. Shorter
                // input gets NA with no echo.
                if(dataStr.Length<6)
                {
                    Write("NA\r");
                }
                else
                {
                    Write(dataStr);

                    if (dataStr.Substring(2, 4).Equals(_bms.PIN))
                    {
                        Write("OK\r");
                    }
                    else
                    {
                        Write("NA\r");
                    }
                }
            }
            else if (dataStr.Contains("D!"))
            {
                // Only stops the status bursts; the timer keeps ticking and simply skips work
                // while the flag is false.
                _sendData = false;
                WriteOK(dataStr);
            }
            else if (dataStr.Contains("E!"))
            {
                _sendData = true;
                WriteOK(dataStr);
            }
            else if (dataStr.Contains("C!"))
            {
                // Clears the lifetime totals. The next day rollover in UpdateState adds the
                // current day's counters on top again.
                _bms.EnergyConsumedTotal = 0;
                _bms.SolarEnergyCollectedTotal = 0;
                WriteOK(dataStr);
            }
            else if (dataStr.Contains("T") && dataStr.Contains(":"))
            {
                // Time-set commands are acknowledged but change nothing, because UpdateState
                // overwrites bms.Time with the current clock.
                WriteOK(dataStr);
            }
            else if (dataStr.Contains("V@"))    //Firmware version
            {
                Write(dataStr);
                var version = _bms.FirmwareVersion;
                // Major and minor versions take one hex digit each and the build takes two, so a
                // version 3.3.3 would start "3303". The status byte and the balance voltage
                // follow.
                var response = Int1(version.Major) + Int1(version.Minor) + Int2(version.Build) + "_" +
                    Int2(_switch1) + "_" + Int2(_switch2) + "_" + StatusByte(_bms)  + "_" + Voltage3(_bms.BalanceVoltage);
                // The checksum is computed over the reply before the separator and checksum are
                // appended, so it never covers itself.
                response += "_" + Int2(DataService.GetChecksum(response));

                WriteLine(response);
            }
            else if (dataStr.Contains("S1@"))    //System
            {
                Write(dataStr);
                // Powers and capacity are sent as counts of BMS step units in four hex digits; the
                // trailing eight zeros are a fixed field.
                string response = 
                    Int4(_bms.SolarPeakPower/BMS.WattStep) + "_" +
                    Int4(_bms.InverterPeakPower / BMS.WattStep) + "_" +
                    Int4(_bms.BatteryFactoryCapacity / BMS.WattHourStep) + "_" +
                    "00000000";
                // Same checksum convention as every settings reply: a checksum of the text so far,
                // appended after an underscore.
                response += "_" + Int2(DataService.GetChecksum(response));

                WriteLine(response);
            }
            else if (dataStr.Contains("S2@"))    //Battery
            {
                Write(dataStr);
                // Battery limits go out as voltage and temperature step counts; the hysteresis
                // values are cast to int after division, so any fraction of a step is dropped.
                string response = 
                    Voltage4(_bms.CellVoltageLowerLimit) + "_" +
                    Voltage4(_bms.CellVoltageUpperLimit) + "_" +
                    Temp4(_bms.CellTemperatureCharge) + "_" +
                    Temp4(_bms.CellTemperatureUpperLimit) + "_" +
                    Int2(_bms.ChargeRestartPercentage) + "_" +
                    Int2(_bms.DischargeRestartPercentage) + "_" +
                    Temp4(_bms.CellTemperatureDischarge) + "_" +
                    Voltage4(_bms.CellVoltageLow) + "_" +
                    Voltage4(_bms.CellVoltageNominal) + "_" +
                    Int4((int)(_bms.CellVoltageLowerLimitHysteresis/BMS.VoltHysteresisStep)) + "_" +    
                    Int4((int)(_bms.CellVoltageUpperLimitHysteresis/BMS.VoltHysteresisStep));
                response += "_" + Int2(DataService.GetChecksum(response));

                WriteLine(response);
            }
            else if (dataStr.Contains("S3@"))
            {
                Write(dataStr);
                // Booleans are sent as 01 or 00, and enums as their underlying integer values in
                // two hex digits.
                string response = Int2((int)_bms.SensorType) + "_" +
                    Int2(_bms.CriticalMode != false ? 1 : 0) + "_" +
                    Int2(_bms.ChargeRelay.ForceOff != false ? 1 : 0) + "_" +
                    Int2(_bms.DischargeRelay.ForceOff != false ? 1 : 0) + "_" +
                    Int2(_bms.UseMeasuredCapacity != false ? 1 : 0) + "_" +
                    Int4(_bms.ChargeRestartDelay / BMS.RestartDelayStep) + "_" +
                    Int4(_bms.DischargeRestartDelay / BMS.RestartDelayStep) + "_" +
                    Int4(_bms.ChargePauseDelay / BMS.PauseDelayStep) + "_" +
                    Int4(_bms.DischargePauseDelay / BMS.PauseDelayStep) + "_" +
                    Int2(_bms.SocVoltageCorrection != false ? 1 : 0) + "_" +
                    Int2((int)_bms.BatteryChemistry) + "_" +
                    Int2((int)(_bms.SyncFullTailCurrent / BMS.SyncFullTailCurrentStep));
                response += "_" + Int2(DataService.GetChecksum(response));

                WriteLine(response);
            }
            else if (MatchesCommand(dataStr, "SRY.{1}@"))  //SRYx, x = relay nr
            {
                int relayNr = Convert.ToInt32(dataStr.Substring(dataStr.LastIndexOf("SRY") + 3, 1));

                // Relay number 0 selects the charge relay and any other number selects the
                // discharge relay.
                WriteRelaySettingsLine(dataStr, relayNr);
            }
            else if (dataStr[0] == 'H' && dataStr[2] == '@')
            {
                int line = int.Parse(dataStr.Substring(1,1), System.Globalization.NumberStyles.HexNumber);

                WriteStateOfChargeHistoryLine(dataStr, line);
            }
            else if (dataStr[0] == 'E' && dataStr[2] == '@')
            {
                // This branch only sees input without E!, because that command is matched earlier;
                // "E0@" returns the seven voltage-extreme entries.
                int line = int.Parse(dataStr.Substring(1, 1), System.Globalization.NumberStyles.HexNumber);

                WriteVoltageExtremeHistoryLine(dataStr, line);
            }
            else if (dataStr.Contains("TS@"))
            {
                Write(dataStr);

                // The second field of the timestamp reply is always zero.
                int timeStamp = 0;
                var response = Int2(_bms.LogTimeStamp) + "_" +  
                    Int2(timeStamp);
                
                WriteLine(response);
            }
            else if (MatchesCommand(dataStr, "L.{1}@"))     
            {
                // The single character after the last L is the log index, so "L3@" returns
                // CellLogItems[3].
                int index = Convert.ToInt32(dataStr.Substring(dataStr.LastIndexOf('L') + 1, 1));
                
                WriteCellLogLine(dataStr, index);
            }
            else if (dataStr.Contains("L!"))
            {
                // Resetting every log type to Unknown makes CellLog report "00" as the value field
                // for all entries.
                foreach (var cellLog in _bms.CellLogItems)
                {
                    cellLog.LogType = CellLogTypeEnum.Unknown;
                }

                WriteOK(dataStr);
            }
            else if (dataStr.Contains("-") && dataStr.Contains("!")) //SmartBMS cell setting
            {
                // Any remaining command that contains both - and ! is echoed and acknowledged with
                // a leading carriage return.
                Write(dataStr);
                WriteLine("\rOK");
            }
        }

        private bool MatchesCommand(string data, string expression)
        {
            // True when the pattern occurs anywhere in the input, since the pattern has no
            // anchors.
            return System.Text.RegularExpressions.Regex.Matches(data, expression).Count > 0;
        }

        /// <summary>
        /// Runs every 250 ms from the timer. The one-second guard means a burst goes out about
        /// every fourth tick, and because UpdateState runs only here, the simulation advances once
        /// per burst.
        /// </summary>
        private void OnTimerChanged(Object state)
        {
            if (_sendData)
            {
                if (_lastSentData < DateTime.Now.AddSeconds(-1))
                {
                    UpdateState(_bms);

                    // U line: pack voltage in six hex digits, then solar, battery and consumption
                    // current, each a signed count of PowerStep units.
                    var dataU = "U_" +
                        Voltage6(_bms.BatteryVoltage) + "_" +
                        Power3(_bms.SolarCurrent, _bms.PowerStep, true) + "_" +
                        Power3(_bms.BatteryCurrent, _bms.PowerStep, true) + "_" +
                        Power3(_bms.ConsumptionCurrent, _bms.PowerStep, true);
                    WriteLine(dataU);

                    // V line: the lowest and highest cell voltages with their cell numbers, then
                    // the balance voltage.
                    var dataV = "V_" +
                        Voltage3(_bms.MinVoltage) + "_" +
                        Int2(_bms.MinVoltageCellNr) + "_" +
                        Voltage3(_bms.MaxVoltage) + "_" +
                        Int2(_bms.MaxVoltageCellNr) + "_" +
                        Voltage3(_bms.BalanceVoltage);
                    WriteLine(dataV);

                    // T line: the lowest and highest cell temperatures with their cell numbers,
                    // plus a constant zero field.
                    var dataT = "T_" +
                        Temp3(_bms.MinTemperature) + "_" +
                        Int2(_bms.MinTemperatureCellNr) + "_" +
                        Temp3(_bms.MaxTemperature) + "_" +
                        Int2(_bms.MaxTemperatureCellNr) + "_" +
                        Int2(0);
                    WriteLine(dataT);

                    // Only one cell is reported per burst, so with 16 cells each cell comes round
                    // about every 16 seconds.
                    var cell = GetNextCell();
                    var dataC = "C_" +
                        Int2(cell.Nr) + "_" +
                        Int2(_bms.NrCells) + "_" +
                        Voltage3(cell.Voltage) + "_" +
                        Temp3(cell.Temperature) + "_" +
                        StatusByte(_bms);
                    WriteLine(dataC);

                    // E line: today's energies are sent in watt-hours, followed by the state of
                    // charge as a percentage.
                    var dataE = "E_" +
                        EnergyWh(_bms.SolarEnergyCollectedToday) + "_" +
                        EnergyWh(_bms.BatteryEnergyStored) + "_" +
                        EnergyWh(_bms.EnergyConsumedToday) + "_" +
                        Int2(_bms.BatteryStateOfCharge);
                    WriteLine(dataE);

                    // M line: lifetime totals in whole kilowatt-hours, then the clock as hex hour
                    // and minute.
                    var dataM = "M_" +
                        EnergykWh(_bms.SolarEnergyCollectedTotal) + "_" +
                        EnergykWh(_bms.EnergyConsumedTotal) + "_" +
                        Time(_bms.Time);
                    WriteLine(dataM);

                    // H line: health, measured capacities, efficiency and cycle counts in
                    // hundredths.
                    var dataH = "H_" +
                        Int2(_bms.BatteryStateOfHealth) + "_" +
                        Int4(_bms.BatteryMeasuredCapacity) + "_" +
                        Int4(_bms.BatteryMeasuredChargeCapacity) + "_" +
                        Int2(_bms.ChargeEfficiency) + "_" +
                        Cycles(_bms.ChargeCycles) + "_" +
                        Cycles(_bms.DischargeCycles);
                    WriteLine(dataH);

                    // B line: lifetime charged and discharged energy in whole kWh, then today's
                    // values in Wh.
                    var dataB = "B_" +
                        EnergykWh(_bms.ChargedEnergyTotal) + "_" +
                        EnergykWh(_bms.DischargedEnergyTotal) + "_" +
                        EnergyWh(_bms.ChargedEnergyToday) + "_" +
                        EnergyWh(_bms.DischargedEnergyToday);
                    WriteLine(dataB);

                    // Stamped only after a full burst, so the one-second spacing is measured from
                    // the end of the previous burst.
                    _lastSentData = DateTime.Now;
                }
            }
        }

        private void WriteRelaySettingsLine(string dataTxt, int relayNr)
        {
            Write(dataTxt);

            // Only index 0 maps to the charge relay; every other number reads the discharge relay.
            Relay relay = relayNr == 0 ? _bms.ChargeRelay : _bms.DischargeRelay;

            // Force position, function and invert flag, followed by a fixed run of F digits as a
            // filler field before the checksum.
            string response = Int2((int)relay.ForcePosition) + "_" +
                Int2((int)relay.Function) + "_" +
                Int2(relay.Invert != false ? 1 : 0) + "_" +
                "FFFFFFFFFFFFFFFFFFFFFFFF";
            response += "_" + Int2(DataService.GetChecksum(response));

            WriteLine(response);
        }

        private void WriteStateOfChargeHistoryLine(string dataTxt, int line)
        {
            Write(dataTxt);

            var response = StateOfChargeHistory(line);

            WriteLine(response);
        }

        private string StateOfChargeHistory(int line)
        {
            int lineOffset = line * _stateOfChargeHistoryPerLine;

            string response = Int2(0) + "_";    //RecordNr

            for (int index = 0; index < _stateOfChargeHistoryPerLine; index++)
            {
                // Indexes the flat history list; lineOffset plus index must stay below the 168
                // generated entries.
                response += Int2(_bms.StateOfChargeHistory[lineOffset + index].StateOfChargePercentage);
            }
            response += "_";
            response += Int2(DataService.GetChecksum(response));

            return response;
        }

        private void WriteVoltageExtremeHistoryLine(string dataTxt, int line)
        {
            Write(dataTxt);

            var response = WriteVoltageExtremesHistory(line);

            WriteLine(response);
        }

        /// <summary>
        /// Each entry adds a lowest and a highest voltage in VoltageExtremeStep units, each
        /// followed by "_". The reply therefore already ends in an underscore when the checksum is
        /// appended, and the checksum covers that underscore.
        /// </summary>
        private string WriteVoltageExtremesHistory(int line)
        {
            int lineOffset = line * _voltageExtremesHistoryPerLine;

            var response = Int2(0) + "_"; //RecordNr

            for (int index = 0; index<_voltageExtremesHistoryPerLine; index++) 
            {
                response += VoltageExtreme(_bms.VoltageExtremesHistory[lineOffset + index].LowestVoltage);
                response += "_";
                response += VoltageExtreme(_bms.VoltageExtremesHistory[lineOffset + index].HighestVoltage);
                response += "_";
            }
            response += Int2(DataService.GetChecksum(response));

            return response;
        }

        private void WriteCellLogLine(string dataTxt,int index)
        {
            Write(dataTxt);

            var response = CellLog(index);

            WriteLine(response);
        }

        /// <summary>
        /// The value field depends on the log type: temperature types use the Temp encoding,
        /// voltage types use Voltage2, and any other type keeps "00". Timestamp, type and cell
        /// number surround it.
        /// </summary>
        private string CellLog(int index)
        {
            var cellLogItem = _bms.CellLogItems[index];
            string value = "00";
            switch(cellLogItem.LogType)
            {
                case CellLogTypeEnum.TlowCharge:
                case CellLogTypeEnum.Thigh:
                case CellLogTypeEnum.TlowDischarge:
                    value = Temp(cellLogItem.Temperature);
                    break;
                case CellLogTypeEnum.Vlow:
                case CellLogTypeEnum.Vhigh:
                    value = Voltage2(cellLogItem.Voltage);
                    break;
            }

            var response = Int2(cellLogItem.TimeStamp) + "_" +
                Int2((int)cellLogItem.LogType) + "_" +
                value + "_" +
                Int2(cellLogItem.Nr);
            response += "_" + Int2(DataService.GetChecksum(response));

            return response;
        }

        /// <summary>
        /// Int1, Int2 and Int4 give a minimum width only; larger values print more digits, and a
        /// negative int prints as eight hex digits of its two's complement, for example -1 becomes
        /// "FFFFFFFF".
        /// </summary>
        private static string Int1(int value)
        {
            return value.ToString("X1");
        }

        private static string Int2(int value)
        {
            return value.ToString("X2");
        }
        private static string Int4(int value)
        {
            return value.ToString("X4");
        }
        private static string Temp(int celsius)
        {
            // Rounds (232.1 + °C) / 0.857. Because X2 is only a minimum width, 65 °C gives 297.1 /
            // 0.857 = 346.67, rounded to 347, which prints as three digits, "15B".
            return Int2((int)Math.Round((232.1+celsius)/0.857));
        }
        /// <summary>
        /// Hex.ToTemperature, the inverse of Hex.ParseTemperature. For example, 20 °C becomes
        /// 294, which is "126".
        /// </summary>
        private static string Temp3(int value)
        {
            return Hex.ToTemperature(value).ToString("X3");
        }
        private static string Temp4(int value)
        {
            return Hex.ToTemperature(value).ToString("X4");
        }
        private static string EnergyWh(double value)
        {
            // Takes kWh, multiplies by 1000 and truncates to whole Wh; 0.5 kWh becomes 500, sent
            // as "0001F4".
            return ((int)(value*1000)).ToString("X6");
        }
        private static string EnergykWh(double value)
        {
            // Truncates to whole kWh; 1507 becomes "0005E3".
            return ((int)value).ToString("X6");
        }

        private static string Cycles(double value)
        {
            // Sends cycles in hundredths, truncated; 2.5 cycles becomes 250, sent as "0000FA".
            return ((int)(value * 100)).ToString("X6");
        }
        private static string Voltage2(double value)
        {
            // The voltage helpers divide by BMS.VoltStep and truncate toward zero; they differ
            // only in minimum hex width.
            return ((int)(value/BMS.VoltStep)).ToString("X2");
        }
        private static string Voltage3(double value)
        {
            return ((int)(value/BMS.VoltStep)).ToString("X3");
        }
        private static string Voltage4(double value)
        {
            return ((int)(value/BMS.VoltStep)).ToString("X4");
        }
        private static string Voltage6(double value)
        {
            return ((int)(value/BMS.VoltStep)).ToString("X6");
        }
        private static string VoltageExtreme(double value)
        {
            // Uses the separate VoltageExtremeStep, so these fields are not on the same scale as
            // the other voltage fields.
            return ((int)(value/BMS.VoltageExtremeStep)).ToString("X4");
        }
        /// <summary>
        /// With includeSign the field is a sign and three hex digits, e.g. -20 gives "-014".
        /// </summary>
        private static string Power3(double value, double step, bool includeSign = false)
        {
            // The cast truncates toward zero before the sign is chosen, so a value just under one
            // step below zero gives "+000".
            var power = (int)(value / step);
            return includeSign ? (power < 0 ? "-" : "+") + Math.Abs(power).ToString("X3") : power.ToString("X3");
        }

        private static string Time(DateTime time)
        {
            // Hour and minute are each two hex digits; 14:30 becomes "0E:1E".
            return Int2(time.Hour) + ":" + Int2(time.Minute);
        }

        private static string StatusByte(BMS bms)
        {
            // Bit 0 is charge allowed and bit 7 is uncalibrated SoC. The initial state, with
            // charge and discharge allowed and every flag false, gives "03".
            return Int2(GetIntFromBitArray(new BitArray(8)
            {
                [0] = bms.AllowToCharge,
                [1] = bms.AllowToDischarge,
                [2] = bms.CommunicationError,
                [3] = bms.ExceedVmin,
                [4] = bms.ExceedVmax,
                [5] = bms.ExceedTmin,
                [6] = bms.ExceedTmax,
                [7] = bms.StateOfChargeNotCalibrated
            }));
        }
        /// <summary>
        /// BitArray.CopyTo into an int array packs element 0 into the least significant bit; the
        /// length check ensures every bit fits in the single int.
        /// </summary>
        private static int GetIntFromBitArray(BitArray bitArray)
        {

            if (bitArray.Length > 32)
                throw new ArgumentException("Argument length shall be at most 32 bits.");

            var array = new int[1];
            bitArray.CopyTo(array, 0);
            return array[0];
        }

        private Cell GetNextCell()
        {
            // Pre-increment followed by a wrap to 0 gives indices 1, 2, …, Count-1, 0, 1, and so
            // on.
            _lastSentCellIndex++;
            if (_lastSentCellIndex >= _bms.Cells.Count)
            {
                _lastSentCellIndex = 0;
            }
            return _bms.Cells[_lastSentCellIndex];
        }

        private void WriteOK(string data)
        {
            // Acknowledgements are the echoed command followed directly by OK and a carriage
            // return.
            Write(data + "OK\r");
        }

        private void WriteLine(string data)
        {
            // Status and settings lines are framed by a carriage return on both sides, so each
            // starts on a fresh line after the echo.
            Write("\r" + data + "\r");
        }

        private void Write(string data)
        {
            byte[] buffer = Encoding.ASCII.GetBytes(data);
            // Raises the connection's received event, so the app handles the bytes as if the
            // device had sent them.
            Connection.InvokeDataReceivedEvent(buffer);
        }

        public override void Connect()
        {
            base.Connect();

            // A fresh model is built on every Connect, which discards counters and logs from any
            // earlier session; _sendData keeps its previous value.
            _bms = InitSimulator();
            // MinValue makes the next UpdateState start a new simulated day and set _startSimTime,
            // which the time calculations need.
            _lastSentData = DateTime.MinValue;
            UpdateState(_bms);

            // Start asynchronous timer
            if (_simulatorTimer == null)
            {
                _simulatorTimer = new Timer(OnTimerChanged);
            }
            // A due time of 0 fires the first tick at once, then every 250 ms.
            _simulatorTimer.Change(0, 250);
        }

        public override void Disconnect()
        {
            base.Disconnect();

            // Only the timer is torn down; _bms stays, so commands handled after Disconnect still
            // read the old model.
            if (_simulatorTimer != null)
            {
                _simulatorTimer.Dispose();
                _simulatorTimer = null;
            }
        }

        /// <summary>
        /// Builds the model with fixed settings, two relays, NrCells cells with random starting
        /// values, generated hourly SoC and daily voltage history, and ten cell log entries. The
        /// status flags are set last.
        /// </summary>
        private BMS InitSimulator()
        {
            BMS bms = new BMS
            {
                FirmwareVersion = BMS.Firmware3_3_3,
                Generation = 3,
                PIN = "1234",

                SolarPeakPower = 1200,
                InverterPeakPower = 3600,
                BatteryFactoryCapacity = 2400,
                BatteryStateOfHealth = 95,
                BatteryMeasuredCapacity = 2280,
                BatteryMeasuredChargeCapacity = 2300,
                ChargeEfficiency = 99,

                SensorType = SensorTypeEnum.DualRange500A_20A,
                BatteryChemistry = BatteryChemistryEnum.LFP,
                CriticalMode = false,
                SocVoltageCorrection = true,
                UseMeasuredCapacity = true,

                LogTimeStamp = 0,

                ChargedEnergyToday = 2.1,
                DischargedEnergyToday = 0.5,
                ChargedEnergyTotal = 34.92,
                DischargedEnergyTotal = 34.15,
                ChargeCycles = 15.13,
                DischargeCycles = 15.02,

                CellVoltageLowerLimit = 2.9,
                CellVoltageLow = 3.0,
                CellVoltageNominal = 3.3,
                CellVoltageUpperLimit = 3.8,
                BalanceVoltage = 3.5,
                CellTemperatureCharge = 0,
                CellTemperatureDischarge = -20,
                CellTemperatureUpperLimit = 50,
                CellVoltageLowerLimitHysteresis = 0.05,
                CellVoltageUpperLimitHysteresis = 0.05,

                ChargeRestartPercentage = 95,
                DischargeRestartPercentage = 5,
                ChargePauseDelay = 8,
                DischargePauseDelay = 8,
                ChargeRestartDelay = 60,
                DischargeRestartDelay = 60,
                SyncFullTailCurrent = 5.0,

                SolarCurrent = 1.0,
                SolarEnergyCollectedToday = 0,
                SolarEnergyCollectedTotal = 1507,
                BatteryCurrent = 0.3,
                BatteryEnergyStored = 1.44,
                BatteryVoltage = 53.4,
                BatteryStateOfCharge = 60,
                ConsumptionCurrent = 0,
                EnergyConsumedToday = 0,
                EnergyConsumedTotal = 1505,
                NrCells = 16
            };

            bms.AddRelay(new Relay()
            {
                Name = "Charge",
                Nr = 1,
                Invert = false,
                Function = RelayFunctionEnum.AllowedToCharge,
                ForcePosition = RelayForcePositionEnum.Inactive
            });

            bms.AddRelay(new Relay()
            {
                Name = "Discharge",
                Nr = 2,
                Invert = false,
                Function = RelayFunctionEnum.AllowedToDischarge,
                ForcePosition = RelayForcePositionEnum.Inactive
            });

            // Cells are numbered 1 to NrCells; the min/max search in UpdateState filters on this
            // numbering.
            for (int index = 0; index < bms.NrCells; index++)
            {
                Cell cell = new Cell()
                {
                    Nr = index + 1
                };
                InitialValueCell(cell);

                bms.Cells.Add(cell);
            }

            //------------- History Data -----------
            const int stateOfChargeCount = 168;
            // Walks a piecewise curve from 85 and stores one value per index. Index 0 stores 83,
            // index 14 stores 59, index 15 jumps to 41, and the 48–95 block ramps by (index-48)/10
            // per step, capped at 4 per step, and saturates at 100. The last stored value is 62.
            int previousStateOfCharge = 85;

            for(int index = 0; index<stateOfChargeCount; index++)
            {
                if (index < 14)
                {
                    previousStateOfCharge -= 2;
                }
                else if(index == 15)
                {
                    previousStateOfCharge = 41;
                }
                else if (index < 24)
                {
                    previousStateOfCharge += 2;
                }
                else if (index < 39)
                {
                }
                else if (index < 48)
                {
                    previousStateOfCharge++;
                }
                else if (index < 96)
                {
                    // Integer division: indices 48 to 57 add 0, indices 58 to 67 add 1, and so on,
                    // up to 4 from index 88.
                    int percentagePerHour = (index - 48) / 10;
                    if (percentagePerHour > 4)
                    {
                        percentagePerHour = 4;
                    }
                    previousStateOfCharge += percentagePerHour;
                }
                else if (index < 111)
                {
                    previousStateOfCharge -= 2;
                }
                else if (index < 113)
                {
                    previousStateOfCharge += 1;
                }
                else if (index < 120)
                {
                    previousStateOfCharge += 3;
                }
                else if (index < 122)
                {
                    previousStateOfCharge -= 11;
                }

                else if (index < 138)
                {

                }
                else if (index < 141)
                {
                    previousStateOfCharge += 4;
                }
                else if (index < 144)
                {
                    previousStateOfCharge ++;
                }
                else if (index < 149)
                {
                    previousStateOfCharge -= 8;
                }

                else if (index < 160)
                {

                }
                else if (index < 162)
                {
                    previousStateOfCharge += 1;
                }
                else if (index < 166)
                {
                    previousStateOfCharge += 3;
                }
                else if (index < 168)
                {
                    previousStateOfCharge += 1;
                }
                // Each point is clamped to 0–100 before it is stored.
                if (previousStateOfCharge >= 100)
                {
                    previousStateOfCharge = 100;
                }
                if(previousStateOfCharge < 0)
                {
                    previousStateOfCharge = 0;
                }

                StateOfChargeHistoryItem historyItem = new StateOfChargeHistoryItem()
                {
                    HoursAgo = stateOfChargeCount-index,
                    StateOfChargePercentage = previousStateOfCharge
                };

                bms.StateOfChargeHistory.Add(historyItem);
            }

            for (int index = 0; index < 7; index++)
            {
                // The lowest voltage sits 0.5 to 3.999 V below the pack voltage, and the highest
                // is 0.2 to 2.999 V above the lowest; Random.Next excludes its upper bound.
                var lowestVoltage = bms.BatteryVoltage - new Random().Next(500, 4000)/1000d;
                var highestVoltage = lowestVoltage + new Random().Next(200, 3000)/1000d;

                VoltageExtremesHistoryItem historyItem = new VoltageExtremesHistoryItem()
                {
                    DaysAgo = index,
                    LowestVoltage = lowestVoltage,
                    HighestVoltage = highestVoltage
                };

                bms.VoltageExtremesHistory.Add(historyItem);
            }
            //--------------------------

            for (int index = 0; index < 10; index++)
            {
                CellLog log = new CellLog()
                {
                    LogType = CellLogTypeEnum.Unknown,
                    LogNr = index + 1,
                    Nr = index + 2,
                    Temperature = 65,
                    TimeStamp = 10,
                    Voltage = 3.75
                };

                bms.CellLogItems.Add(log);
            }
            bms.CellLogItems[0].LogType = CellLogTypeEnum.Thigh;
            bms.CellLogItems[1].LogType = CellLogTypeEnum.Vhigh;

            //Statusbyte
            bms.AllowToCharge = true;
            bms.AllowToDischarge = true;
            bms.CommunicationError = false;
            bms.ExceedVmin = false;
            bms.ExceedVmax = false;
            bms.ExceedTmin = false;
            bms.ExceedTmax = false;
            bms.StateOfChargeNotCalibrated = false;

            return bms;
        }

        /// <summary>
        /// IsMorning is tested first, so the afternoon covers 8 to 22 s and the evening covers 22 s
        /// up to the 30 s day length.
        /// </summary>
        private bool IsMorning { get => _currentTime < _endMorning; }
        private bool IsAfternoon { get => _currentTime < _startEvening; }
        private bool IsEvening { get => _currentTime >= _startEvening; }

        private void InitialValueCell(Cell cell)
        {
            // Next(0, 10) gives 0 to 9, so starting voltages range from 3.31 to 3.40 V.
            cell.Voltage = 3.3 + (0.1-(_random.Next(0, 10)/100d));
            // 22 minus 0 to 3.9 is truncated, so starting temperatures range from 18 to 22 °C.
            cell.Temperature = (int)(18 + (4 - (_random.Next(0, 40) / 10d)));
        }

        private void UpdateState(BMS bms)
        {
            bms.Time = DateTime.Now;
            // A new day starts on the first update after Connect or once more than 30 s have
            // passed. Today's solar and consumption energy is added to the totals, then the
            // currents, SoC and cells are reset.
            if (_lastSentData == DateTime.MinValue || (DateTime.Now-_startSimTime).TotalSeconds > _durationDay)
            {
                _startSimTime = DateTime.Now;
                bms.SolarEnergyCollectedTotal += bms.SolarEnergyCollectedToday;
                bms.EnergyConsumedTotal += bms.EnergyConsumedToday;

                bms.SolarCurrent = 1;
                bms.BatteryStateOfCharge = 70;
                bms.ConsumptionCurrent = 15.3;

                bms.SolarEnergyCollectedToday = 0;
                bms.EnergyConsumedToday = 0;
                foreach (Cell cell in bms.Cells)
                {
                    InitialValueCell(cell);
                }
            }

            _currentTime = (DateTime.Now - _startSimTime).TotalSeconds;
            if (_currentTime < 0) _currentTime = 0;

            // Alternates between 0 and 1, so the consumption ramps below change only on every
            // second burst.
            _updateConsumption = (_updateConsumption+1)%2;
            if(IsMorning)
            {
                // The morning cut is 4 minus t while t ≤ 4 and zero afterwards; at t = 1, 3 A is
                // taken off consumption.
                double endUsage = _currentTime > _endUsageMorning ? 0 : _endUsageMorning - _currentTime;
                // The increase compounds on every update and is capped at 22: from 1 A, t = 1
                // gives 3.5 and t = 2 then gives 8.5.
                double solarCurrent = bms.SolarCurrent + _currentTime*2.5;
                if(solarCurrent>22)
                {
                    solarCurrent = 22;
                }
                bms.SolarCurrent = solarCurrent;

                if (_updateConsumption == 0)
                {
                    var consumptionCurrent = bms.ConsumptionCurrent-endUsage;
                    if (consumptionCurrent < 0) consumptionCurrent = 0;

                    bms.ConsumptionCurrent = consumptionCurrent;
                }

                _log.Trace("Morning: " + _currentTime + " solar %:" + bms.SolarPercentage + " SoC: " + bms.BatteryStateOfCharge + " consumption %:" + bms.ConsumptionPowerPercentage);
            }
            else if (IsAfternoon)
            {
                // The solar decline grows through the afternoon; at t = 18 solar falls by 1 A per
                // update, clamped to 0–22.
                var solarCurrent = bms.SolarCurrent - (_currentTime - _endMorning)/10;
                if (solarCurrent >= 22)
                {
                    solarCurrent = 22;
                }
                else if (solarCurrent < 0)
                {
                    solarCurrent = 0;
                }
                bms.SolarCurrent = solarCurrent;

                // Before 20 s this term is zero, so only the linear ramp below applies.
                double endUsageEvening = _currentTime >= _startUsageEvening ? (1-(_currentTime-_startEvening/_startEvening-_startUsageEvening))*0.5 : 0;

                if(_updateConsumption==0)
                {
                    // Adds t/22 × 10 per adjustment, so t = 11 adds 5 A. The result is clamped
                    // between 0 and 53.8.
                    double consumptionCurrent = bms.ConsumptionCurrent + (_currentTime/_startEvening)*10 + endUsageEvening;

                    if (consumptionCurrent > 53.8) consumptionCurrent = 53.8;
                    if (consumptionCurrent < 0) consumptionCurrent = 0;

                    bms.ConsumptionCurrent = consumptionCurrent;
                }

                //charging voltage cells
                foreach (var cell in bms.Cells)
                {
                    // Each step changes a cell by -0.04 to +0.05 V and caps it at 3.5; there is no
                    // lower bound in this phase.
                    cell.Voltage += 0.05 - (_random.Next(0, 10) / 100d);
                    if (cell.Voltage > _maxSimVoltageCell)
                    {
                        cell.Voltage = _maxSimVoltageCell;
                    }
                }

                _log.Trace("Afternoon: " + _currentTime + " solar %: " + bms.SolarPercentage + " battery SoC: " + bms.BatteryStateOfCharge + " consumption %: " + bms.ConsumptionPowerPercentage);
            }
            else if (IsEvening)
            {
                // The evening decline is (t - 22)/4 × 20 per update, so t = 24 removes 10 A of
                // solar, floored at 0.
                var solarCurrent = bms.SolarCurrent - ((_currentTime - _startEvening)/4 * 20);
                if (solarCurrent < 0)
                {
                    solarCurrent = 0;
                }
                bms.SolarCurrent = solarCurrent;

                if(_updateConsumption==0)
                {
                    // The evening consumption drop is half the solar drop, (t - 22)/4 × 10,
                    // floored at 0.
                    double consumptionCurrent = bms.ConsumptionCurrent - (((_currentTime - _startEvening) / 4)*10);
                    if (consumptionCurrent < 0)
                    {
                        consumptionCurrent = 0;
                    }
                    bms.ConsumptionCurrent = consumptionCurrent;
                }

                //discharging voltage cells
                foreach (var cell in bms.Cells)
                {
                    // Each step lowers a cell by 0.05 to 0.14 V, floored at 3.3.
                    cell.Voltage -= 0.05 + (_random.Next(0, 10) / 100d);
                    if (cell.Voltage < _minSimVoltageCell)
                    {
                        cell.Voltage = _minSimVoltageCell;
                    }
                }

                _log.Trace("Evening: " + _currentTime + " solar %: " + bms.SolarPercentage + " battery SoC: " + bms.BatteryStateOfCharge + " consumption %: " + bms.ConsumptionPowerPercentage);
            }

            // A positive value means charging and a negative value means discharging, which the
            // SoC step below relies on.
            bms.BatteryCurrent = bms.SolarCurrent - bms.ConsumptionCurrent;

            // SoC percent × capacity in kWh / 100: 60% of 2400 gives 1.44 kWh, which matches the
            // initial value.
            bms.BatteryEnergyStored = bms.BatteryStateOfCharge * (bms.BatteryFactoryCapacity / 1000d) / 100d;
            bms.SolarEnergyCollectedToday += bms.SolarPower / 10000d;
            // Voltage times consumption current scaled by 1/10000 per update; 53.4 V × 15.3 A adds
            // about 0.0817.
            bms.EnergyConsumedToday += bms.BatteryVoltage * bms.ConsumptionCurrent / 10000d;

            // Discharge current is divided by 8 and charge current by 3, with truncation toward
            // zero: -7 A changes nothing, -16 A takes 2 points and +5 A adds 1. The result is
            // clamped to 12–100.
            int newSoC = bms.BatteryStateOfCharge;
            if(bms.BatteryCurrent<0)
            {
                newSoC += (int)(bms.BatteryCurrent /8);
            }
            else
            {
                newSoC += (int)(bms.BatteryCurrent/3);
            }
            if (newSoC<12) newSoC = 12;
            if (newSoC>100) newSoC = 100;


            //Adjust consumption temperature simulation
            bms.BatteryStateOfCharge = newSoC;

            // Cell 0 counts up and wraps from above 24 to 20, while cell 1 counts down and wraps
            // from below 20 to 24; at least two cells must exist.
            bms.Cells[0].Temperature++;
            if(bms.Cells[0].Temperature > _maxSimTempCell)
            {
                bms.Cells[0].Temperature = _minSimTempCell;
            }

            bms.Cells[1].Temperature--;
            if (bms.Cells[1].Temperature < _minSimTempCell)
            {
                bms.Cells[1].Temperature = _maxSimTempCell;
            }

            // Aggregate throws on an empty list. With the strict comparisons a tie selects the
            // later cell, so among equal values the highest-numbered cell is reported.
            List<Cell> cells = bms.Cells.Where(x => x.Nr <= bms.NrCells).ToList();
            Cell minTempCell = cells.Aggregate((minItem, nextItem) => minItem.Temperature < nextItem.Temperature ? minItem : nextItem);
            bms.MinTemperature = minTempCell.Temperature;
            bms.MinTemperatureCellNr = minTempCell.Nr;
            // The limit checks are inclusive: a minimum temperature equal to CellTemperatureCharge
            // (0 °C) already sets ExceedTmin.
            bms.ExceedTmin = bms.MinTemperature <= bms.CellTemperatureCharge;

            Cell maxTempCell = cells.Aggregate((maxItem, nextItem) => maxItem.Temperature > nextItem.Temperature ? maxItem : nextItem);
            bms.MaxTemperature = maxTempCell.Temperature;
            bms.MaxTemperatureCellNr = maxTempCell.Nr;
            bms.ExceedTmax = bms.MaxTemperature >= bms.CellTemperatureUpperLimit;

            Cell minVoltageCell = cells.Aggregate((minItem, nextItem) => minItem.Voltage < nextItem.Voltage ? minItem : nextItem);
            bms.MinVoltage = minVoltageCell.Voltage;
            bms.MinVoltageCellNr = minVoltageCell.Nr;
            // Inclusive like the temperature checks; a cell at exactly 2.9 V sets ExceedVmin, and
            // one at 3.8 V sets ExceedVmax.
            bms.ExceedVmin = bms.MinVoltage <= bms.CellVoltageLowerLimit;

            Cell maxVoltageCell = cells.Aggregate((maxItem, nextItem) => maxItem.Voltage > nextItem.Voltage ? maxItem : nextItem);
            bms.MaxVoltage = maxVoltageCell.Voltage;
            bms.MaxVoltageCellNr = maxVoltageCell.Nr;
            bms.ExceedVmax = bms.MaxVoltage >= bms.CellVoltageUpperLimit;
        }
    }
}
