/*
 * Drives one BMS over a DeviceConnection, routing incoming bytes to the bootloader service, to the
 * running service command, or into a token parser that feeds the BMS model. Each public operation
 * builds a command and passes it to RunCommand, which keeps one current command and one
 * TaskCompletionSource that the command completes through OnFinishedCommand. Setters convert a
 * user value into device steps and write it to a fixed address. Two timers live with the service:
 * one forwards timeout checks to the current command, the other restarts a quiet data stream.
 * Connection must be set first, since the handlers and BootLoaderService attach there.
 */
using _123Connection;
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using _velreRia.Helpers;
using _123Helpers;
using _lorvaVia.Model;

namespace _lorvaVia.Service
{
    public class DataService
    {
        private readonly SystemLog _log = new SystemLog(typeof(DataService));
        private readonly BMS _bms;
        /// <summary>
        /// Characters of the token being built; a space or CR ends the token once it holds at least
        /// three characters.
        /// </summary>
        private StringBuilder _receivedData = new StringBuilder();
        /// <summary>
        /// Every character ProcessData keeps, separators included; emptied by Connected and on each
        /// CR while the BMS is Running.
        /// </summary>
        private StringBuilder _dataSinceLastEnter = new StringBuilder();
        /// <summary>
        /// Command that receives incoming data and bell events while the state is ServiceCommand;
        /// null between commands and after a cancel.
        /// </summary>
        private BMSServiceCommand _currentCommand;
        /// <summary>
        /// Last value given to EnableData; the restart timer does nothing while it is false, so
        /// StopData keeps the stream off.
        /// </summary>
        private bool _isDataEnabled = true;
        /// <summary>
        /// Stamped on every packet from a connected device, bootloader and command replies
        /// included, so any traffic delays the data restart.
        /// </summary>
        private DateTime _lastTimeDataReceived;
        /// <summary>
        /// Result slot of the awaited command; OnFinishedCommand, CancelCommand and the next
        /// RunCommand all use TrySetResult, so the first result set on a source wins.
        /// </summary>
        private TaskCompletionSource<Exception> _tcs;
        /// <summary>
        /// Spacing between the EEPROM blocks of consecutive relays; RelayFunction, RelayInvert and
        /// RelayForcePosition add it once per relay.
        /// </summary>
        private const int RelayEepromInstanceOffset = 0x20;
        private DeviceConnection _connection;
        private readonly Timer _timer;
        private readonly Timer _timerEnableData;

        public DataService(BMS bms)
        {
            _bms = bms;
            // Polls the running command for its timeout every 250 ms; the timers are stored, so
            // they live as long as the service.
            _timer = new Timer(CheckTimeOutCommand);
            _timer.Change(250, 250);
            _timerEnableData = new Timer(OnEnableDataTimer);
            // The restart check first runs after 1.5 s and then every 3 s.
            _timerEnableData.Change(1500, 3000);
        }

        public DeviceConnection Connection
        {
            get => _connection;
            set
            {
                // Reassigning the same connection returns early, so the handlers are not
                // subscribed twice.
                if (_connection == value)
                    return;
                if (_connection != null)
                {
                    // Detaching from the old connection keeps its events from reaching this
                    // service after a swap.
                    _connection.DataReceivedEvent -= OnDataReceivedEvent;
                    _connection.BellEvent -= OnBellReceivedEvent;
                }
                _connection = value;
                if (_connection != null)
                {
                    _connection.DataReceivedEvent += OnDataReceivedEvent;
                    _connection.BellEvent += OnBellReceivedEvent;
                    // A new BootLoaderService is built for each non-null connection; setting null
                    // detaches the handlers but keeps the previous one.
                    BootLoaderService = new BootLoaderService(_connection);
                }
            }
        }

        /// <summary>
        /// Drops partly received tokens from an earlier link so they are not joined to the first
        /// bytes of the new one.
        /// </summary>
        public void Connected()
        {
            _receivedData = new StringBuilder();
            _dataSinceLastEnter = new StringBuilder();
        }

        public BootLoaderService BootLoaderService { get; private set; }

        private void CheckTimeOutCommand(object state)
        {
            _currentCommand?.CheckTimeOutCommand(state);
        }

        /// <summary>
        /// async void because a timer calls it. Data is restarted only when the BMS is connected,
        /// has read its settings and is authorized, nothing arrived for 2.5 s, it is not in the
        /// bootloader, and data was not stopped on purpose.
        /// </summary>
        private async void OnEnableDataTimer(object state)
        {
            if (!_bms.Connected || !_bms.SettingsRead || !_bms.Authorized)
                return;
            if ((DateTime.Now - _lastTimeDataReceived).TotalSeconds < 2.5)
                return;
            if (_bms.State == BMSStateEnum.Bootloader)
                return;
            if (!_isDataEnabled)
                return;
            await EnableData(true);

        }

        /// <summary>
        /// Adds the character codes, skipping '_', and keeps the low byte: "AB" gives 65 + 66 =
        /// 131, returned as 0x83. A character above U+00FF makes Convert.ToByte throw
        /// OverflowException.
        /// </summary>
        public static int GetChecksum(string data)
        {
            var checksum = 0;
            foreach (var c in data)
            {
                if (c != '_')
                    checksum += Convert.ToByte(c);
            }
            return checksum & 0xff;
        }

        public bool ValidateData(string data)
        {
            // Split always yields at least one part, so fewer than two means there was no '_'.
            // Example: "AB_83" splits into "AB" and "83", and 0x83 = 131 matches
            // GetChecksum("AB"), so the data is valid.
            var split = data.Split(new[] { '_' });
            var original = split[split.Length - 1];
            if (original.Length != 2 || split.Length < 2)
                return false;
            var orgCheck = Hex.ParseInt(original);
            var dataStripChecksum = data.Substring(0, data.LastIndexOf('_'));
            var calcChecksum = GetChecksum(dataStripChecksum);
            // For firmware from 3.2.0 up to but not including 3.3.0 the format is still checked
            // above, but the checksum comparison is skipped.
            if (_bms.FirmwareVersion >= BMS.Firmware3_2_0 && _bms.FirmwareVersion < BMS.Firmware3_3_0)
                return true; //ignore checksum
            return orgCheck == calcChecksum;
        }

        /// <summary>
        /// True only when connected, authorized, out of the bootloader, and no command other than a
        /// data start or stop is running.
        /// </summary>
        public bool CanRunCommand
        {
            get
            {
                if (!_bms.Connected || !_bms.Authorized || _bms.State == BMSStateEnum.Bootloader)
                    return false;
                if (IsRunningCommand)
                    return false;
                return true;
            }
        }

        public bool IsRunningCommand
        {
            get
            {
                if (_currentCommand is null)
                    return false;
                // Data start and stop commands do not count as running, so they never block
                // CanRunCommand and RunCommand does not call their OnCancel.
                if (_currentCommand?.CommandEnum == BMSCommandEnum.StartData || _currentCommand?.CommandEnum == BMSCommandEnum.StopData)
                    return false;
                return true;
            }
        }

        /// <summary>
        /// Timeout value given to every command built here.
        /// </summary>
        private int TimeOut => 3000;

        /// <summary>
        /// Message of the Exception a cancelled command returns; callers can compare
        /// Exception.Message with it.
        /// </summary>
        public const string CommandCancelled = "Command cancelled";

        /// <summary>
        /// Leaves _bms.State as it is; the awaiting RunCommand then skips its own restore because
        /// _currentCommand no longer matches.
        /// </summary>
        public void CancelCommand()
        {
            if (_currentCommand is null)
                return;
            // Cancel is told to the command before it is dropped, so it can stop its own timers;
            // its caller is told it was cancelled.
            _currentCommand.OnCancel();
            _currentCommand = null;
            _tcs?.TrySetResult(new Exception(CommandCancelled));
        }

        /// <summary>
        /// Each wrapper returns RunCommand's task, which yields null on success or the Exception
        /// the command reported.
        /// </summary>
        public Task<Exception> AuthorizePIN(string pin)
        {
            return RunCommand(new AuthorizeCommand(_bms, Connection, TimeOut, pin));
        }

        public Task<Exception> DetectBootLoaderState()
        {
            return RunCommand(new DetectBootLoaderCommand(_bms, Connection, TimeOut));
        }

        public Task<Exception> SwitchToBootLoader()
        {
            return RunCommand(new SwitchToBootLoaderCommand(_bms, Connection, TimeOut));
        }

        public Task<Exception> ReadSettings()
        {
            return RunCommand(new SettingsReaderCommand(_bms, Connection, TimeOut));
        }

        public Task<Exception> ReadCellLog()
        {
            return RunCommand(new CellLogReaderCommand(_bms, Connection, TimeOut));
        }

        public Task<Exception> ReadStateOfChargeHistory()
        {
            return RunCommand(new StateOfChargeHistoryCommand(_bms, Connection, TimeOut));
        }

        public Task<Exception> SetName(string name)
        {
            return RunCommand(new SetNameCommand(_bms, Connection, TimeOut, name));
        }

        public Task<Exception> ReadPIN()
        {
            return RunCommand(new ReadPINServiceCommand(_bms, Connection, TimeOut));
        }

        public Task<Exception> StoreNewPIN(string pin)
        {
            return RunCommand(new WritePINServiceCommand(_bms, Connection, TimeOut, pin));
        }

        public Task<Exception> SetTime(DateTime time)
        {
            return RunCommand(new SetTimeCommand(_bms, Connection, TimeOut, time));
        }

        public Task<Exception> WriteTwoBytes(int value, string address1, string address2)
        {
            return RunCommand(new WriteTwoBytesCommand(_bms, _connection, TimeOut, address1, address2, value));
        }

        public Task<Exception> WriteByte(int value, string address)
        {
            return RunCommand(new WriteByteCommand(_bms, _connection, TimeOut, address, value));
        }

        /// <summary>
        /// The enum's numeric value is written as one byte to address "015".
        /// </summary>
        public Task<Exception> BatteryChemistry(BatteryChemistryEnum chemistry)
        {
            return RunCommand(new WriteByteCommand(_bms, _connection, TimeOut, "015", (int)chemistry));
        }

        /// <summary>
        /// The delay is divided by its step and rounded with Math.Round, which rounds halves to
        /// even: 2.5 steps become 2 and 3.5 become 4. The result spans the two bytes "082" and
        /// "083".
        /// </summary>
        public Task<Exception> ChargeRestartDelay(int value)
        {
            return RunCommand(new WriteTwoBytesCommand(_bms, _connection, TimeOut, "082", "083", (int)Math.Round(value / (double)BMS.RestartDelayStep)));
        }

        public Task<Exception> DischargeRestartDelay(int value)
        {
            return RunCommand(new WriteTwoBytesCommand(_bms, _connection, TimeOut, "084", "085", (int)Math.Round(value / (double)BMS.RestartDelayStep)));
        }

        public Task<Exception> ChargePauseDelay(int value)
        {
            return RunCommand(new WriteByteCommand(_bms, _connection, TimeOut, "086", (int)Math.Round(value / (double)BMS.PauseDelayStep)));
        }

        public Task<Exception> DischargePauseDelay(int value)
        {
            return RunCommand(new WriteByteCommand(_bms, _connection, TimeOut, "087", (int)Math.Round(value / (double)BMS.PauseDelayStep)));
        }

        public Task<Exception> SyncFullTailCurrent(double value)
        {
            return RunCommand(new WriteByteCommand(_bms, _connection, TimeOut, "092", (int)Math.Round(value / BMS.SyncFullTailCurrentStep)));
        }

        /// <summary>
        /// Volts become VoltStep counts spread over two bytes; Hex.ParseCellVoltage turns such a
        /// count back into volts.
        /// </summary>
        public Task<Exception> CellVoltageLowerLimit(double value)
        {
            return RunCommand(new WriteTwoBytesCommand(_bms, _connection, TimeOut, "040", "041", (int)Math.Round(value / BMS.VoltStep)));
        }

        public Task<Exception> CellVoltageUpperLimit(double value)
        {
            return RunCommand(new WriteTwoBytesCommand(_bms, _connection, TimeOut, "050", "051", (int)Math.Round(value / BMS.VoltStep)));
        }

        public Task<Exception> CellVoltageLowerLimitHysteresis(double value)
        {
            // Hysteresis fits in one byte and uses its own step, VoltHysteresisStep.
            return RunCommand(new WriteByteCommand(_bms, _connection, TimeOut, "042", (int)Math.Round(value / BMS.VoltHysteresisStep)));
        }

        public Task<Exception> CellVoltageUpperLimitHysteresis(double value)
        {
            return RunCommand(new WriteByteCommand(_bms, _connection, TimeOut, "052", (int)Math.Round(value / BMS.VoltHysteresisStep)));
        }

        public Task<Exception> CellVoltageLow(double value)
        {
            return RunCommand(new WriteTwoBytesCommand(_bms, _connection, TimeOut, "044", "045", (int)Math.Round(value / BMS.VoltStep)));
        }

        public Task<Exception> CellVoltageNominal(double value)
        {
            return RunCommand(new WriteTwoBytesCommand(_bms, _connection, TimeOut, "046", "047", (int)Math.Round(value / BMS.VoltStep)));
        }

        /// <summary>
        /// Degrees are turned into the raw sensor value by Hex.ToTemperature, so 25 becomes 300.
        /// </summary>
        public Task<Exception> CellTemperatureChargeLimit(int value)
        {
            return RunCommand(new WriteTwoBytesCommand(_bms, _connection, TimeOut, "060", "061", Hex.ToTemperature(value)));
        }

        public Task<Exception> CellTemperatureDischargeLimit(int value)
        {
            return RunCommand(new WriteTwoBytesCommand(_bms, _connection, TimeOut, "062", "063", Hex.ToTemperature(value)));
        }

        public Task<Exception> CellTemperatureUpperLimit(int value)
        {
            return RunCommand(new WriteTwoBytesCommand(_bms, _connection, TimeOut, "070", "071", Hex.ToTemperature(value)));
        }

        public Task<Exception> SensorType(SensorTypeEnum sensorType)
        {
            return RunCommand(new WriteByteCommand(_bms, _connection, TimeOut, "016", (int)sensorType));
        }

        public Task<Exception> ChargeSensorInvert(bool enable)
        {
            return RunCommand(new WriteByteCommand(_bms, _connection, TimeOut, "08E", enable ? 1 : 0));
        }

        public Task<Exception> DischargeSensorInvert(bool enable)
        {
            return RunCommand(new WriteByteCommand(_bms, _connection, TimeOut, "08F", enable ? 1 : 0));
        }

        public Task<Exception> CriticalMode(bool enable)
        {
            return RunCommand(new WriteByteCommand(_bms, _connection, TimeOut, "017", enable ? 1 : 0));
        }

        public Task<Exception> UseMeasuredCapacity(bool enable)
        {
            return RunCommand(new WriteByteCommand(_bms, _connection, TimeOut, "08B", enable ? 1 : 0));
        }

        public Task<Exception> SocVoltageCorrection(bool enable)
        {
            return RunCommand(new WriteByteCommand(_bms, _connection, TimeOut, "08D", enable ? 1 : 0));
        }

        public Task<Exception> ClearCellLog()
        {
            return RunCommand(new ClearCellLogCommand(_bms, _connection, TimeOut));
        }

        public Task<Exception> ClearEnergyCounters()
        {
            return RunCommand(new ResetTotalCountersCommand(_bms, _connection, TimeOut));
        }

        /// <summary>
        /// Only relays 1 and 2 have a force-off address; any other number returns a completed task
        /// with null, which reads as success although nothing is written.
        /// </summary>
        public Task<Exception> RelayForceOff(int nr, bool enable)
        {
            if (nr != 1 && nr != 2)
                return Task.FromResult<Exception>(null);
            if (nr == 1)
                return ChargeRelayForceOff(enable);
            if (nr == 2)
                return DischargeRelayForceOff(enable);
            return Task.FromResult<Exception>(null);
        }

        private Task<Exception> ChargeRelayForceOff(bool enable)
        {
            return RunCommand(new WriteByteCommand(_bms, _connection, TimeOut, "019", enable ? 1 : 0));
        }

        private Task<Exception> DischargeRelayForceOff(bool enable)
        {
            return RunCommand(new WriteByteCommand(_bms, _connection, TimeOut, "01A", enable ? 1 : 0));
        }

        /// <summary>
        /// relayNr is 1-based; the address is 832 + (relayNr - 1) * 0x20 written as three hex
        /// digits, so relay 1 writes "340" and relay 2 writes "360".
        /// </summary>
        public Task<Exception> RelayFunction(int relayNr, RelayFunctionEnum function)
        {
            relayNr--;
            return RunCommand(new WriteByteCommand(_bms, _connection, TimeOut, (832 + relayNr * RelayEepromInstanceOffset).ToString("X3"), (int)function));
        }

        public Task<Exception> RelayInvert(int relayNr, bool enable)
        {
            relayNr--;
            // Same layout one byte further on: relay 1 is "341" and relay 2 is "361".
            return RunCommand(new WriteByteCommand(_bms, _connection, TimeOut, (833 + relayNr * RelayEepromInstanceOffset).ToString("X3"), enable ? 1 : 0));
        }

        public Task<Exception> RelayForcePosition(int relayNr, RelayForcePositionEnum position)
        {
            relayNr--;
            // Two bytes into the block: relay 1 is "342" and relay 2 is "362".
            return RunCommand(new WriteByteCommand(_bms, _connection, TimeOut, (834 + relayNr * RelayEepromInstanceOffset).ToString("X3"), (int)position));
        }

        public Task<Exception> StartData()
        {
            return EnableData(true);
        }

        public Task<Exception> StopData()
        {
            return EnableData(false);
        }

        /// <summary>
        /// Records the request in _isDataEnabled before sending, so the restart timer follows it
        /// even if the send fails.
        /// </summary>
        public Task<Exception> EnableData(bool enable)
        {
            try
            {
                // RunCommand sets ServiceCommand while any command is awaited, so a start or stop
                // asked for during one returns null at once without sending.
                if (_bms == null || !_bms.Connected || _bms.State == BMSStateEnum.ServiceCommand || _bms.State == BMSStateEnum.Unknown)
                    return Task.FromResult<Exception>(null);
                _log.Trace("EnableData: " + enable);
                _isDataEnabled = enable;
                // Enabling without authorization sends a stop instead, while _isDataEnabled stays
                // true.
                if (enable && _bms.Authorized)
                    return RunCommand(new StartDataCommand(_bms, _connection, TimeOut));
                return RunCommand(new StopDataCommand(_bms, _connection, TimeOut));
            }
            catch (Exception e)
            {
                _log.Error("Error enabling data: " + enable, e);
            }
            return null;
        }

        private async Task<Exception> RunCommand(BMSServiceCommand command, BMSStateEnum state = BMSStateEnum.ServiceCommand)
        {
            // A newer command cancels a running one; only one TaskCompletionSource is kept, so the
            // old awaiter is told the command was cancelled.
            if (IsRunningCommand)
                _currentCommand?.OnCancel();
            _tcs?.TrySetResult(new Exception(CommandCancelled));
            // Without a BMS, the previous awaiter has already been released and null is returned.
            if (_bms is null)
                return null;
            // The state is set before OnStart so that replies already reach the command through
            // OnDataReceivedEvent.
            _bms.State = state;
            _currentCommand = command;
            if(command is null)
                return null;
            _tcs = new TaskCompletionSource<Exception>();
            // The command reports its end through OnFinishedCommand, which completes _tcs.
            _currentCommand.OnStart(OnFinishedCommand);
            var exception = await _tcs.Task;

            // On a not-authorized reply, a device with a saved PIN is authorized again, but the
            // failed command is not repeated and its exception is still returned. AuthorizePIN
            // goes through RunCommand and replaces _currentCommand, so the state restore below is
            // left to that run.
            if (!(command is AuthorizeCommand) && exception != null && exception.Message == BaseServiceCommand.CommandNotAuthorized)
            {
                _log.Trace("Not authorized, authorize again");
                if (AuthorizedDevices.IsDeviceShallowAuthorized(_bms.SerialNumber))
                {
                    var pin = AuthorizedDevices.GetSavedPin(_bms.SerialNumber);
                    await AuthorizePIN(pin);
                }
            }

            // The command may name the state to go to, e.g. Bootloader; otherwise the BMS returns
            // to Running. A cancelled command leaves both to the command that replaced it.
            if (_currentCommand == command)
            {
                _bms.State = _currentCommand?.ResultState ?? BMSStateEnum.Running;
                _currentCommand = null;
            }
            return exception;
        }

        /// <summary>
        /// Uses TrySetResult, so a second report for an already completed source is ignored.
        /// </summary>
        private void OnFinishedCommand(Exception e)
        {
            _tcs?.TrySetResult(e);
        }

        private void OnDataReceivedEvent(byte[] data)
        {
            // Packets are ignored while no device is connected and do not update the receive time.
            if (_connection.ConnectedDevice == null)
                return;
            _lastTimeDataReceived = DateTime.Now;
            // While in the bootloader, all bytes go to BootLoaderService unparsed.
            if (_bms.State == BMSStateEnum.Bootloader)
            {
                BootLoaderService.OnDataReceivedEvent(data);
                return;
            }
            // During a service command, the raw bytes belong to the command and skip the token
            // parser.
            if (_bms.State == BMSStateEnum.ServiceCommand && _currentCommand != null)
            {
                _currentCommand?.OnDataReceived(data);
                return;
            }

            // Any data outside a command shows the BMS is streaming, so Idle or Unknown becomes
            // Running.
            if (_bms.State == BMSStateEnum.Idle || _bms.State == BMSStateEnum.Unknown)
            {
                _bms.State = BMSStateEnum.Running;
            }
            ProcessData(data);
        }

        private void OnBellReceivedEvent(Device device)
        {
            if (_connection.ConnectedDevice == null)
                return;
            // Bells matter only to a running service command; otherwise they are dropped here.
            if (_bms.State == BMSStateEnum.ServiceCommand && _currentCommand != null)
            {
                _currentCommand.OnConnectionBellEvent();
            }
        }

        private void ProcessData(byte[] data)
        {
            // Splits the ASCII stream into tokens for BMS.ProcessData. With "V1 ABC\r", the space
            // arrives when only "V1" is held, so it is appended; the CR then passes the whole "V1
            // ABC" on.
            var dataStr = Encoding.ASCII.GetString(data);
            if (string.IsNullOrEmpty(dataStr))
                return;
            foreach (var c in dataStr)
            {
                switch (c)
                {
                    // Bell, backspace and form feed are skipped by continue, so they reach neither
                    // buffer.
                    case AsciiTable.BELL:
                        Console.WriteLine("\a");
                        continue;
                    case '\x08':
                        continue;
                    case '\x20':
                    case '\x0D':
                        // Tokens under three characters keep the separator and go on growing
                        // instead of being sent.
                        if (_receivedData.Length >= 3)
                        {
                            try
                            {
                                _bms.ProcessData(_receivedData.ToString());
                            }
                            catch (Exception e)
                            {
                                // A token that BMS.ProcessData rejects is logged and then dropped
                                // like a parsed one.
                                _log.Trace("Could not parse data: " + _receivedData + " " + e.Message);
                            }

                            _receivedData = new StringBuilder();
                            break;
                        }
                        _receivedData.Append(c);
                        break;
                    case '\x0c':
                        continue;
                    default:
                        _receivedData.Append(c);
                        break;
                }
                _dataSinceLastEnter.Append(c);

                // The buffer is reset after each CR only in the Running state; in other states it
                // keeps growing.
                if (_bms.State == BMSStateEnum.Running && c == '\r')
                {
                    _dataSinceLastEnter = new StringBuilder();
                }
            }
        }
    }
}
