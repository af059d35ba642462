/*
 * Holds the client-side picture of one battery management device: its settings, live electrical
 * readings, per-cell values, relays, status flags, cell logs and histories, each exposed as a
 * property that reports changes through the BaseObject helpers. Text lines from the device enter
 * through ProcessData, which picks a handler by the one-letter code before the first underscore
 * and writes the parsed fields into these properties. Setting the battery voltage or one of the
 * three currents recomputes the matching power values, and the per-cell message also decodes the
 * status bytes that drive the flags and relay states. Assigning a different Device, or moving
 * State from Running to Idle, calls ResetModel, which puts every value back to a placeholder,
 * mostly the MinValue of its type. Per-cell messages are ignored until a temperature message has
 * arrived since the last reset, and Generation and FirmwareVersion change how several messages are
 * read.
 */
using _123Connection;
using _123Helpers;
using _lorvaVia.Service;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace _lorvaVia.Model
{
    /// <summary>
    /// One instance mirrors one device. The constructor runs ResetModel, which leaves Authorized
    /// false, and then sets it back to true. As a result a fresh model starts authorized and stays
    /// so until the next reset triggered by Device or State.
    /// </summary>
    public class BMS : BaseObject, IBmsPresetProfile
    {
        public DataService Service { get; set; }
        /// <summary>
        /// Records state transitions and every ResetModel call at trace level.
        /// </summary>
        private readonly SystemLog _log = new SystemLog(typeof(BMS));
        /// <summary>
        /// Starts at 2. It decides PowerStep, FirmwareVersionLength, how many fields a T message
        /// must have, and whether the firmware-dependent fallbacks in the E and M handlers apply.
        /// </summary>
        public int Generation { get; set; } = 2;

        /// <summary>
        /// This is the resolution handed to Hex.ParsePower for the solar, battery and consumption
        /// currents of a U message. It is 0.05 when Generation is 3 or more and 0.125 otherwise, so
        /// Generation must be correct before U lines are processed.
        /// </summary>
        public double PowerStep => (IsGen3OrNewer) ? 0.05 : 0.125;

        public bool IsGen2OrNewer => (Generation >= 2);
        public bool IsGen3OrNewer => (Generation >= 3);

        // BMS Connection
        private Device _device;
        /// <summary>
        /// Assigning the same reference again does nothing. A different device, including null,
        /// first raises the Device notification and then calls ResetModel. Every reading, cell,
        /// relay, log and setting from the previous device is therefore dropped, and Authorized
        /// becomes false.
        /// </summary>
        public Device Device
        {
            get => _device;
            set
            {
                if (_device == value) return;
                _device = value;
                RaisePropertyChanged(() => Device);
                ResetModel();
            }
        }

        // Constants
        public static double VoltStep = 0.005;
        public static double VoltHysteresisStep = 0.01;
        public static double VoltageExtremeStep = 0.02;
        public static int WattStep = 10;
        public static int WattHourStep = 100;
        public static int PauseDelayStep = 2;
        public static int RestartDelayStep = 5;
        public static double SyncFullTailCurrentStep = 0.2;

        /// <summary>
        /// Of these versions, Firmware3_3_0 is compared against FirmwareVersion in the E and M
        /// handlers. It decides whether battery energy values are derived from the solar and
        /// consumption figures.
        /// </summary>
        public static readonly Version Firmware3_2_0 = new Version(3, 2, 0);
        public static readonly Version Firmware3_3_0 = new Version(3, 3, 0);
        public static readonly Version Firmware3_3_3 = new Version(3, 3, 3);

        /// <summary>
        /// The voltage and temperature bounds below are passed to the Hex cell-voltage and
        /// temperature parsers in the V, T and C handlers. The remaining pairs are bounds for
        /// settings of the same names.
        /// </summary>
        public const int MinBatteryFactoryCapacityLimit = 100;
        public const int MaxBatteryFactoryCapacityLimit = 1000000;
        public const double MinVoltageLimit = 0.0;
        public const double MaxVoltageLimit = 5.0;
        public const int MinTemperatureLimit = -40;
        public const int MaxTemperatureLimit = 80;
        public const double MinVoltageHysteresisLimit = 0.01;
        public const double MaxVoltageHysteresisLimit = 2.0;
        public const int MinPauseDelayLimit = 2;
        public const int MaxPauseDelayLimit = 300;
        public const int MinRestartDelayLimit = 10;
        public const int MaxRestartDelayLimit = 325000;
        public const double MinSyncFullTailCurrentLimit = 1.0;
        public const double MaxSyncFullTailCurrentLimit = 25.0;

        private bool _connected;
        public bool Connected
        {
            get => _connected;
            set => SetProperty(ref _connected, value);
        }

        // Device Info
        public string SerialNumber
        {
            // Returns an empty string while no Device is assigned, so callers never see null from
            // a missing device.
            get
            {
                if (Device == null) return "";
                return Device.SerialNumber;
            }
        }

        private Version _firmwareVersion;
        public Version FirmwareVersion
        {
            get => _firmwareVersion;
            set => SetProperty(ref _firmwareVersion, value);
        }

        /// <summary>
        /// Returns 3 when Generation is 3 or more and 2 otherwise.
        /// </summary>
        public int FirmwareVersionLength => IsGen3OrNewer ? 3 : 2;

        /// <summary>
        /// Both firmware file properties start as new instances rather than null, and ResetModel
        /// replaces them with fresh instances again.
        /// </summary>
        private FirmwareFile _releaseFirmwareFile = new FirmwareFile();
        public FirmwareFile ReleaseFirmwareFile
        {
            get => _releaseFirmwareFile;
            set => SetProperty(ref _releaseFirmwareFile, value);
        }
        private FirmwareFile _releaseCandidateFirmwareFile = new FirmwareFile();
        public FirmwareFile ReleaseCandidateFirmwareFile
        {
            get => _releaseCandidateFirmwareFile;
            set => SetProperty(ref _releaseCandidateFirmwareFile, value);
        }

        private FirmwareUpdateChannelEnum _firmwareUpdateChannel;
        public FirmwareUpdateChannelEnum FirmwareUpdateChannel
        {
            get => _firmwareUpdateChannel;
            set => SetProperty(ref _firmwareUpdateChannel, value);
        }

        // BMS State
        private BMSStateEnum _state;
        public BMSStateEnum State
        {
            get => _state;
            // The raw field is updated before the notification is raised. A move from Running to
            // Idle runs ResetModel first, so listeners reacting to the State change already see
            // the cleared model. All other transitions, including Unknown to Idle and Idle to
            // Running, leave the data untouched.
            set
            {
                if (_state == value) return;
                var oldState = _state;
                _state = value;
                _log.Trace("BMS state: " + value);
                switch (_state)
                {
                    case BMSStateEnum.Idle:
                        if (oldState == BMSStateEnum.Running)
                        {
                            ResetModel();
                        }
                        break;
                    case BMSStateEnum.Running:
                        break;
                }
                RaisePropertyChanged(() => State);
            }
        }

        private bool _timeSynced;
        public bool TimeSynced
        {
            get => _timeSynced;
            set => SetProperty(ref _timeSynced, value);
        }

        private bool _settingsRead;
        public bool SettingsRead
        {
            get => _settingsRead;
            set => SetProperty(ref _settingsRead, value);
        }

        private bool _authorized;
        public bool Authorized
        {
            get => _authorized;
            set => SetProperty(ref _authorized, value);
        }

        /// <summary>
        /// PIN is a plain auto-property and raises no change notification. ResetModel sets it to an
        /// empty string.
        /// </summary>
        public string PIN { get; set; }

        /// <summary>
        /// ResetModel runs before State is set. Because the default state already equals Unknown,
        /// that State assignment returns early and triggers no second reset.
        /// </summary>
        public BMS()
        {
            ResetModel();
            State = BMSStateEnum.Unknown;
            Authorized = true;
        }

        private bool _configuredByUser;
        public bool ConfiguredByUser
        {
            get => _configuredByUser;
            set => SetProperty(ref _configuredByUser, value);
        }

        private bool _criticalMode;
        public bool CriticalMode
        {
            get => _criticalMode;
            set => SetProperty(ref _criticalMode, value);
        }

        private bool _useMeasuredCapacity;
        public bool UseMeasuredCapacity
        {
            get => _useMeasuredCapacity;
            set => SetProperty(ref _useMeasuredCapacity, value);
        }

        private bool _socVoltageCorrection;
        public bool SocVoltageCorrection
        {
            get => _socVoltageCorrection;
            set => SetProperty(ref _socVoltageCorrection, value);
        }

        private SensorTypeEnum _sensorType = SensorTypeEnum.Unknown;
        public SensorTypeEnum SensorType
        {
            get => _sensorType;
            set => SetProperty(ref _sensorType, value);
        }
        private bool _chargeSensorInvert;
        public bool ChargeSensorInvert
        {
            get => _chargeSensorInvert;
            set => SetProperty(ref _chargeSensorInvert, value);
        }
        private bool _dischargeSensorInvert;
        public bool DischargeSensorInvert
        {
            get => _dischargeSensorInvert;
            set => SetProperty(ref _dischargeSensorInvert, value);
        }
        private BatteryChemistryEnum _batteryChemistry = BatteryChemistryEnum.Unknown;
        public BatteryChemistryEnum BatteryChemistry
        {
            get => _batteryChemistry;
            set => SetProperty(ref _batteryChemistry, value);
        }

        private bool _customCellParameters;
        public bool CustomCellParameters
        {
            get => _customCellParameters;
            set => SetProperty(ref _customCellParameters, value);
        }

        private bool _expertMode;
        public bool ExpertMode
        {
            get => _expertMode;
            set => SetProperty(ref _expertMode, value);
        }

        // Time and Full Widget
        private DateTime _time;
        public DateTime Time
        {
            get => _time;
            set => SetProperty(ref _time, value);
        }

        // Full Widget
        private bool _isSolarActive;
        public bool IsSolarActive
        {
            get => _isSolarActive;
            set => SetProperty(ref _isSolarActive, value);
        }

        private bool _isConsumptionActive;
        public bool IsConsumptionActive
        {
            get => _isConsumptionActive;
            set => SetProperty(ref _isConsumptionActive, value);
        }

        // Solar Only (2-Line) Widget
        public const int MinSolarPeakPower = 0;
        public const int MaxSolarPeakPower = 100000;

        private bool _canMeasureProductionConsumption;
        public bool CanMeasureProductionConsumption
        {
            get => _canMeasureProductionConsumption;
            set => SetProperty(ref _canMeasureProductionConsumption, value);
        }

        private int _solarPeakPower;
        public int SolarPeakPower
        {
            get => _solarPeakPower;
            set => SetProperty(ref _solarPeakPower, value);
        }

        // Icons Widget
        public const int MinInverterPeakPower = 0;
        public const int MaxInverterPeakPower = 100000;

        private int _inverterPeakPower;
        public int InverterPeakPower
        {
            get => _inverterPeakPower;
            set => SetProperty(ref _inverterPeakPower, value);
        }



        // Solar Icon

        private double _solarCurrent;
        public double SolarCurrent
        {
            get => _solarCurrent;
            // UpdateSolarPower runs on every assignment, even when the value did not change. A
            // repeated U line therefore still refreshes SolarPower and SolarPercentage against the
            // current voltage and peak power.
            set
            {
                RaiseAndSetIfChanged(() => SolarCurrent, ref _solarCurrent, value);
                UpdateSolarPower();
            }
        }

        private double _solarPower;
        public double SolarPower
        {
            get => _solarPower;
            set => SetProperty(ref _solarPower, value);
        }

        private double _solarEnergyCollectedToday;
        public double SolarEnergyCollectedToday
        {
            get => _solarEnergyCollectedToday;
            set => SetProperty(ref _solarEnergyCollectedToday, value);
        }

        private double _solarEnergyCollectedTotal;
        public double SolarEnergyCollectedTotal
        {
            get => _solarEnergyCollectedTotal;
            set => SetProperty(ref _solarEnergyCollectedTotal, value);
        }

        private int _solarPercentage;
        public int SolarPercentage
        {
            get => _solarPercentage;
            set => SetProperty(ref _solarPercentage, value);
        }

        // Battery Icon

        private int _batteryFactoryCapacity;
        public int BatteryFactoryCapacity
        {
            get => _batteryFactoryCapacity;
            set => SetProperty(ref _batteryFactoryCapacity, value);
        }

        private int _batteryMeasuredCapacity;
        public int BatteryMeasuredCapacity
        {
            get => _batteryMeasuredCapacity;
            set => SetProperty(ref _batteryMeasuredCapacity, value);
        }

        private int _batteryMeasuredChargeCapacity;
        public int BatteryMeasuredChargeCapacity
        {
            get => _batteryMeasuredChargeCapacity;
            set => SetProperty(ref _batteryMeasuredChargeCapacity, value);
        }

        private int _chargeEfficiency;
        public int ChargeEfficiency
        {
            get => _chargeEfficiency;
            set => SetProperty(ref _chargeEfficiency, value);
        }

        private double _batteryCurrent;
        public double BatteryCurrent
        {
            get => _batteryCurrent;
            // BatteryPower is recomputed on every assignment, using whatever BatteryVoltage is
            // current at that moment.
            set
            {
                SetProperty(ref _batteryCurrent, value);
                UpdateBatteryPower();
            }
        }

        private double _batteryEnergyStored;
        public double BatteryEnergyStored
        {
            get => _batteryEnergyStored;
            set => SetProperty(ref _batteryEnergyStored, value);
        }

        private double _batteryPower;
        public double BatteryPower
        {
            get => _batteryPower;
            set => SetProperty(ref _batteryPower, value);
        }

        private double _batteryVoltage;
        public double BatteryVoltage
        {
            get => _batteryVoltage;
            // All three power values are products of this voltage and one of the currents, so each
            // of them is refreshed here. This is why the U handler assigns the voltage before the
            // currents.
            set
            {
                SetProperty(ref _batteryVoltage, value);
                UpdateBatteryPower();
                UpdateConsumptionPower();
                UpdateSolarPower();
            }
        }

        private int _batteryStateOfCharge;
        public int BatteryStateOfCharge
        {
            get => _batteryStateOfCharge;
            set => SetProperty(ref _batteryStateOfCharge, value);
        }

        private int _batteryStateOfHealth;
        public int BatteryStateOfHealth
        {
            get => _batteryStateOfHealth;
            set => SetProperty(ref _batteryStateOfHealth, value);
        }

        private double _chargedEnergyTotal;
        public double ChargedEnergyTotal
        {
            get => _chargedEnergyTotal;
            set => SetProperty(ref _chargedEnergyTotal, value);
        }

        private bool _hasBatteryEnergyTotals;
        public bool HasBatteryEnergyTotals
        {
            get => _hasBatteryEnergyTotals;
            set => SetProperty(ref _hasBatteryEnergyTotals, value);
        }

        private double _dischargedEnergyTotal;
        public double DischargedEnergyTotal
        {
            get => _dischargedEnergyTotal;
            set => SetProperty(ref _dischargedEnergyTotal, value);
        }

        private double _chargedEnergyToday;
        public double ChargedEnergyToday
        {
            get => _chargedEnergyToday;
            set => SetProperty(ref _chargedEnergyToday, value);
        }

        private bool _hasChargedEnergyToday;
        public bool HasChargedEnergyToday
        {
            get => _hasChargedEnergyToday;
            set => SetProperty(ref _hasChargedEnergyToday, value);
        }

        private double _dischargedEnergyToday;
        public double DischargedEnergyToday
        {
            get => _dischargedEnergyToday;
            set => SetProperty(ref _dischargedEnergyToday, value);
        }

        private bool _hasDischargedEnergyToday;
        public bool HasDischargedEnergyToday
        {
            get => _hasDischargedEnergyToday;
            set => SetProperty(ref _hasDischargedEnergyToday, value);
        }

        private double _chargeCycles;
        public double ChargeCycles
        {
            get => _chargeCycles;
            set => SetProperty(ref _chargeCycles, value);
        }

        private double _dischargeCycles;
        public double DischargeCycles
        {
            get => _dischargeCycles;
            set => SetProperty(ref _dischargeCycles, value);
        }

        // Relays

        private int _chargeRestartPercentage;
        public int ChargeRestartPercentage
        {
            get => _chargeRestartPercentage;
            set => SetProperty(ref _chargeRestartPercentage, value);
        }

        private int _chargePauseDelay;
        public int ChargePauseDelay
        {
            get => _chargePauseDelay;
            set => SetProperty(ref _chargePauseDelay, value);
        }

        private int _chargeRestartDelay;
        public int ChargeRestartDelay
        {
            get => _chargeRestartDelay;
            set => SetProperty(ref _chargeRestartDelay, value);
        }

        private int _dischargeRestartPercentage;
        public int DischargeRestartPercentage
        {
            get => _dischargeRestartPercentage;
            set => SetProperty(ref _dischargeRestartPercentage, value);
        }

        private int _dischargePauseDelay;
        public int DischargePauseDelay
        {
            get => _dischargePauseDelay;
            set => SetProperty(ref _dischargePauseDelay, value);
        }

        private int _dischargeRestartDelay;
        public int DischargeRestartDelay
        {
            get => _dischargeRestartDelay;
            set => SetProperty(ref _dischargeRestartDelay, value);
        }

        private double _syncFullTailCurrent;
        public double SyncFullTailCurrent
        {
            get => _syncFullTailCurrent;
            set => SetProperty(ref _syncFullTailCurrent, value);
        }

        /// <summary>
        /// These properties read keys 1 and 2 of Relays, not positions in the collection. The
        /// ConcurrentDictionary indexer throws KeyNotFoundException when that key has not been
        /// added.
        /// </summary>
        public Relay ChargeRelay => this.Relays[1];
        public Relay DischargeRelay => this.Relays[2];
        /// <summary>
        /// Relays are keyed by Relay.Nr, which is the same number used by ParseStatusByte2 to map
        /// status bits 4 to 7 onto relays 1 to 4.
        /// </summary>
        private ConcurrentDictionary<int, Relay> _relays = new ConcurrentDictionary<int, Relay>();
        public ConcurrentDictionary<int, Relay> Relays
        {
            get => _relays;
            set => SetProperty(ref _relays, value);
        }

        /// <summary>
        /// TryAdd keeps the relay already stored under the same Nr and discards the new one. The
        /// Relays notification is raised either way.
        /// </summary>
        public void AddRelay(Relay relay)
        {
            _relays.TryAdd(relay.Nr, relay);
            OnPropertyChanged("Relays");
        }

        /// <summary>
        /// Clearing in place keeps the dictionary instance, so the change is announced explicitly
        /// instead of through the Relays setter.
        /// </summary>
        public void ClearRelays()
        {
            _relays.Clear();
            OnPropertyChanged("Relays");
        }

        // Power Monitor

        private double _standbyPowerUse;
        public double StandByPowerUse
        {
            get => _standbyPowerUse;
            set => SetProperty(ref _standbyPowerUse, value);
        }

        private double _consumptionCurrent;
        public double ConsumptionCurrent
        {
            get => _consumptionCurrent;
            set
            {
                SetProperty(ref _consumptionCurrent, value);
                UpdateConsumptionPower();
            }
        }

        private double _consumptionPower;
        public double ConsumptionPower
        {
            get => _consumptionPower;
            set => SetProperty(ref _consumptionPower, value);
        }

        private double _energyConsumedToday;
        public double EnergyConsumedToday
        {
            get => _energyConsumedToday;
            set => SetProperty(ref _energyConsumedToday, value);
        }

        private double _energyConsumedTotal;
        public double EnergyConsumedTotal
        {
            get => _energyConsumedTotal;
            set => SetProperty(ref _energyConsumedTotal, value);
        }

        private int _consumptionPowerPercentage;
        public int ConsumptionPowerPercentage
        {
            get => _consumptionPowerPercentage;
            set => SetProperty(ref _consumptionPowerPercentage, value);
        }

        // Cells

        private int _nrCells;
        public int NrCells
        {
            get => _nrCells;
            set => SetProperty(ref _nrCells, value);
        }

        private int _nrCellsWithErrors;
        public int NrCellsWithErrors
        {
            get => _nrCellsWithErrors;
            set => SetProperty(ref _nrCellsWithErrors, value);
        }

        private double _cellVoltageLowerLimit;
        public double CellVoltageLowerLimit
        {
            get => _cellVoltageLowerLimit;
            set => SetProperty(ref _cellVoltageLowerLimit, value);
        }

        private double _cellVoltageUpperLimit;
        public double CellVoltageUpperLimit
        {
            get => _cellVoltageUpperLimit;
            set => SetProperty(ref _cellVoltageUpperLimit, value);
        }

        private double _cellVoltageLowerLimitHysteresis;
        public double CellVoltageLowerLimitHysteresis
        {
            get => _cellVoltageLowerLimitHysteresis;
            set => SetProperty(ref _cellVoltageLowerLimitHysteresis, value);
        }

        private double _cellVoltageUpperLimitHysteresis;
        public double CellVoltageUpperLimitHysteresis
        {
            get => _cellVoltageUpperLimitHysteresis;
            set => SetProperty(ref _cellVoltageUpperLimitHysteresis, value);
        }

        private double _cellVoltageLow;
        public double CellVoltageLow
        {
            get => _cellVoltageLow;
            set => SetProperty(ref _cellVoltageLow, value);
        }

        private double _cellVoltageNominal;
        public double CellVoltageNominal
        {
            get => _cellVoltageNominal;
            set => SetProperty(ref _cellVoltageNominal, value);
        }

        private int _cellTemperatureCharge;
        public int CellTemperatureCharge
        {
            get => _cellTemperatureCharge;
            set => SetProperty(ref _cellTemperatureCharge, value);
        }

        private int _cellTemperatureDischarge;
        public int CellTemperatureDischarge
        {
            get => _cellTemperatureDischarge;
            set => SetProperty(ref _cellTemperatureDischarge, value);
        }

        private int _cellTemperatureUpperLimit;
        public int CellTemperatureUpperLimit
        {
            get => _cellTemperatureUpperLimit;
            set => SetProperty(ref _cellTemperatureUpperLimit, value);
        }

        private double _minVoltage;
        public double MinVoltage
        {
            get => _minVoltage;
            set => SetProperty(ref _minVoltage, value);
        }

        private int _minVoltageCellNr;
        public int MinVoltageCellNr
        {
            get => _minVoltageCellNr;
            set => SetProperty(ref _minVoltageCellNr, value);
        }

        private double _balanceVoltage;
        public double BalanceVoltage
        {
            get => _balanceVoltage;
            set => SetProperty(ref _balanceVoltage, value);
        }

        private double _maxVoltage;
        public double MaxVoltage
        {
            get => _maxVoltage;
            set => SetProperty(ref _maxVoltage, value);
        }

        private int _maxVoltageCellNr;
        public int MaxVoltageCellNr
        {
            get => _maxVoltageCellNr;
            set => SetProperty(ref _maxVoltageCellNr, value);
        }

        private int _minTemperature;
        public int MinTemperature
        {
            get => _minTemperature;
            set => SetProperty(ref _minTemperature, value);
        }

        private int _minTemperatureCellNr;
        public int MinTemperatureCellNr
        {
            get => _minTemperatureCellNr;
            set => SetProperty(ref _minTemperatureCellNr, value);
        }

        private int _maxTemperature;
        public int MaxTemperature
        {
            get => _maxTemperature;
            set => SetProperty(ref _maxTemperature, value);
        }

        private int _maxTemperatureCellNr;
        public int MaxTemperatureCellNr
        {
            get => _maxTemperatureCellNr;
            set => SetProperty(ref _maxTemperatureCellNr, value);
        }

        public bool MinMaxTemperaturesReceived { get; private set; }

        /// <summary>
        /// AddCell and RemoveCell keep this list ordered by Nr. Other code in this file mutates the
        /// list in place.
        /// </summary>
        private List<Cell> _cells = new List<Cell>();
        public List<Cell> Cells
        {
            get => _cells;
            set => SetProperty(ref _cells, value);
        }

        /// <summary>
        /// The cell is appended, then the list is replaced by a new instance sorted by Nr. For
        /// example, adding cell 2 to cells 1 and 3 yields 1, 2, 3. Afterwards the error count is
        /// refreshed and Cells is announced again.
        /// </summary>
        private void AddCell(Cell cell)
        {
            Cells.Add(cell);
            Cells = Cells.OrderBy(x => x.Nr).ToList();
            UpdateNrCellsWithErrors();
            OnPropertyChanged("Cells");
        }

        /// <summary>
        /// This is used only by the C handler to drop cells numbered above the reported cell count.
        /// It re-sorts and recounts errors the same way AddCell does.
        /// </summary>
        private void RemoveCell(Cell cell)
        {
            Cells.Remove(cell);
            Cells = Cells.OrderBy(x => x.Nr).ToList();
            UpdateNrCellsWithErrors();
            OnPropertyChanged("Cells");
        }

        /// <summary>
        /// A cell counts once even when it has both a voltage and a temperature error.
        /// </summary>
        private void UpdateNrCellsWithErrors()
        {
            NrCellsWithErrors = Cells.Count(x => x.TemperatureError || x.VoltageError);
        }

        /// <summary>
        /// The same list instance is emptied, so the change is announced explicitly. The error
        /// count is set straight to zero instead of being recounted.
        /// </summary>
        private void ClearCells()
        {
            Cells.Clear();
            NrCellsWithErrors = 0;
            OnPropertyChanged("Cells");
        }

        /// <summary>
        /// The list is kept newest first by AddCellLog, so the first element is the most recent log
        /// entry.
        /// </summary>
        public List<CellLog> CellLogItems { get; set; } = new List<CellLog>();
        /// <summary>
        /// A value of -1 means no log index is known. The T handler on Gen3 or newer sets it, also
        /// to -1 when that field starts with 'X'.
        /// </summary>
        private int _latestCellLogIndex = -1;
        public int LogTimeStamp { get; set; }
        public int LatestCellLogIndex
        {
            get { return _latestCellLogIndex; }
            set => SetProperty(ref _latestCellLogIndex, value);
        }
        public int LastReadCellLogIndex { get; set; }

        /// <summary>
        /// Each add re-sorts the whole list by TimeStamp, descending, and assigns a new list
        /// instance. No notification is raised; NotifyCellLogChanged does that separately, so
        /// several entries can be added before listeners are told.
        /// </summary>
        public void AddCellLog(CellLog cell)
        {
            CellLogItems.Add(cell);
            CellLogItems = CellLogItems.OrderByDescending(x => x.TimeStamp).ToList();
        }

        public void NotifyCellLogChanged()
        {
            OnPropertyChanged("CellLogItems");
        }

        public void ClearCellLogs()
        {
            CellLogItems.Clear();
            NotifyCellLogChanged();
        }

        /// <summary>
        /// Because the list is sorted newest first, this returns the newest entry, or null when
        /// there are no logs.
        /// </summary>
        public CellLog GetLatestLogCell()
        {
            return CellLogItems.FirstOrDefault();
        }

        /// <summary>
        /// The comparison is strictly greater than. For example, with timestamps 30, 20 and 10 and
        /// lastSeenTimeStamp 20, only the entry at 30 is returned. The result keeps the
        /// newest-first order.
        /// </summary>
        public List<CellLog> GetCellLogsNewerThan(int lastSeenTimeStamp)
        {
            return CellLogItems.Where(x => x.TimeStamp > lastSeenTimeStamp).ToList();
        }

        // SoC History
        public List<StateOfChargeHistoryItem> StateOfChargeHistory { get; set; } = new List<StateOfChargeHistoryItem>();
        public DateTime LastReadStateOfChargeHistory { get; set; }

        /// <summary>
        /// The caller's list becomes the stored history as-is, replacing the previous one, and a
        /// notification follows.
        /// </summary>
        public void UpdateStateOfChargeHistory(List<StateOfChargeHistoryItem> items)
        {
            StateOfChargeHistory = items;
            NotifyStateOfChargeHistoryChanged();
        }

        public void NotifyStateOfChargeHistoryChanged()
        {
            OnPropertyChanged("StateOfChargeHistory");
        }

        /// <summary>
        /// Clears the current list in place and then notifies. ResetModel calls this and also sets
        /// LastReadStateOfChargeHistory back to DateTime.MinValue.
        /// </summary>
        public void ClearStateOfChargeHistory()
        {
            StateOfChargeHistory.Clear();
            NotifyStateOfChargeHistoryChanged();
        }

        // Voltage Extremes History
        public List<VoltageExtremesHistoryItem> VoltageExtremesHistory { get; set; } = new List<VoltageExtremesHistoryItem>();
        public DateTime LastReadVoltageExtremesHistory { get; set; }

        /// <summary>
        /// Works the same way as UpdateStateOfChargeHistory. ResetModel does not clear this history
        /// or its last-read time.
        /// </summary>
        public void UpdateVoltageExtremesHistory(List<VoltageExtremesHistoryItem> items)
        {
            VoltageExtremesHistory = items;
            NotifyVoltageExtremesHistoryChanged();
        }

        public void NotifyVoltageExtremesHistoryChanged()
        {
            OnPropertyChanged("VoltageExtremesHistory");
        }

        public void ClearVoltageExtremesHistory()
        {
            VoltageExtremesHistory.Clear();
            NotifyVoltageExtremesHistoryChanged();
        }

        // State Bits
        private bool _allowToCharge;
        public bool AllowToCharge
        {
            get => _allowToCharge;
            set => SetProperty(ref _allowToCharge, value);
        }

        private bool _allowToDischarge;
        public bool AllowToDischarge
        {
            get => _allowToDischarge;
            set => SetProperty(ref _allowToDischarge, value);
        }

        private bool _communicationError;
        public bool CommunicationError
        {
            get => _communicationError;
            set => SetProperty(ref _communicationError, value);
        }

        private bool _exceedVmin;
        public bool ExceedVmin
        {
            get => _exceedVmin;
            set => SetProperty(ref _exceedVmin, value);
        }

        private bool _exceedVmax;
        public bool ExceedVmax
        {
            get => _exceedVmax;
            set => SetProperty(ref _exceedVmax, value);
        }

        private bool _exceedTmin;
        public bool ExceedTmin
        {
            get => _exceedTmin;
            set => SetProperty(ref _exceedTmin, value);
        }

        private bool _exceedTminCharge;
        public bool ExceedTminCharge
        {
            get => _exceedTminCharge;
            set => SetProperty(ref _exceedTminCharge, value);
        }

        private bool _exceedTminDischarge;
        public bool ExceedTminDischarge
        {
            get => _exceedTminDischarge;
            set => SetProperty(ref _exceedTminDischarge, value);
        }

        private bool _exceedTmax;
        public bool ExceedTmax
        {
            get => _exceedTmax;
            set => SetProperty(ref _exceedTmax, value);
        }

        private bool _stateOfChargeNotCalibrated;
        public bool StateOfChargeNotCalibrated
        {
            get => _stateOfChargeNotCalibrated;
            set => SetProperty(ref _stateOfChargeNotCalibrated, value);
        }

        private bool _earlyWarning;
        public bool EarlyWarning
        {
            get => _earlyWarning;
            set => SetProperty(ref _earlyWarning, value);
        }

        private bool _errorState;
        public bool ErrorState
        {
            get => _errorState;
            set => SetProperty(ref _errorState, value);
        }

        /// <summary>
        /// Lists the eight status-byte-1 flags in bit order 0 to 7, each written as " 1 " or " 0 ".
        /// For example, with only the two allow flags set it yields "State: 1  1  0  0  0  0  0  0
        /// ".
        /// </summary>
        public string StateString => "State:" +
                                     (AllowToCharge ? " 1 " : " 0 ") +
                                     (AllowToDischarge ? " 1 " : " 0 ") +
                                     (CommunicationError ? " 1 " : " 0 ") +
                                     (ExceedVmin ? " 1 " : " 0 ") +
                                     (ExceedVmax ? " 1 " : " 0 ") +
                                     (ExceedTmin ? " 1 " : " 0 ") +
                                     (ExceedTmax ? " 1 " : " 0 ") +
                                     (StateOfChargeNotCalibrated ? " 1 " : " 0 ");

        /// <summary>
        /// Writes to the bms argument rather than to this instance. Only the first byte of
        /// BitConverter.GetBytes is used, which is the least significant byte on little-endian
        /// machines. BitArray index 0 is that byte's lowest bit. For example, state 0x13 (binary
        /// 00010011) sets AllowToCharge, AllowToDischarge and ExceedVmax.
        /// </summary>
        public void ParseStatusByte1(BMS bms, int state)
        {
            var lowByte = BitConverter.GetBytes(state).ToList()[0];
            var bits = new BitArray(new byte[] { lowByte });
            bms.AllowToCharge = bits[0];               // AllowToCharge
            bms.AllowToDischarge = bits[1];            // AllowToDischarge
            bms.CommunicationError = bits[2];          // CommunicationError
            bms.ExceedVmin = bits[3];                  // ExceedVmin
            bms.ExceedVmax = bits[4];                  // ExceedVmax
            bms.ExceedTmin = bits[5];                  // ExceedTmin
            bms.ExceedTmax = bits[6];                  // ExceedTmax
            bms.StateOfChargeNotCalibrated = bits[7];  // StateOfChargeNotCalibrated
            // ErrorState combines the four limit flags and the communication flag. Neither the two
            // allow bits nor the calibration bit affect it.
            bms.ErrorState = bms.CommunicationError || bms.ExceedVmin || bms.ExceedVmax || bms.ExceedTmin || bms.ExceedTmax;

            // A communication error empties the cell list. The C handler later stops before
            // re-adding the current cell.
            if (bms.CommunicationError)
            {
                bms.ClearCells();
            }
        }

        /// <summary>
        /// Bit 0 is not read. Bits 1 to 3 set the warning and charge/discharge temperature flags,
        /// and bits 4 to 7 set IsClosed on relays 1 to 4 where that key exists. For example, 0x52
        /// (binary 01010010) sets EarlyWarning and closes relays 1 and 3.
        /// </summary>
        public void ParseStatusByte2(BMS bms, int state)
        {
            var lowByte = BitConverter.GetBytes(state).ToList()[0];
            var bits = new BitArray(new byte[] { lowByte });
            bms.EarlyWarning = bits[1];                // EarlyWarning
            bms.ExceedTminCharge = bits[2];            // ExceedTminCharge
            bms.ExceedTminDischarge = bits[3];         // ExceedTminDischarge
            for (int i = 1; i <= 4; i++)
            {
                if (bms.Relays.ContainsKey(i))
                {
                    bms.Relays[i].IsClosed = bits[4 + (i - 1)]; // Relay1, Relay2, Relay3, Relay4
                }
            }
        }

        // Update values

        private void UpdateSolarPower()
        {
            // When the current or the voltage is invalid, power gets the sentinel
            // double.MinValue and SolarPercentage keeps its previous value.
            if (!SolarCurrent.IsValid() || !BatteryVoltage.IsValid())
            {
                IsSolarActive = false;
                SolarPower = double.MinValue;

                return;
            }

            // Power is current multiplied by battery voltage. For example, 10 A at 12.8 V gives
            // 128 W.
            SolarPower = SolarCurrent * BatteryVoltage;
            // The result is rounded to a whole percent of SolarPeakPower. For example, 128 W with
            // a 400 W peak gives 32. While the peak still holds its reset value int.MinValue, the
            // ratio is a tiny negative number and rounds to 0.
            SolarPercentage = (int)Math.Round((SolarPower / SolarPeakPower) * 100);
            // Solar counts as active only for strictly positive power, so 0 W or negative power
            // shows inactive.
            IsSolarActive = SolarPower > 0;
        }

        private void UpdateBatteryPower()
        {
            // Only the voltage is checked here. Otherwise the sign of BatteryPower follows the
            // current; for example, 13.2 V and -5 A give -66 W.
            BatteryPower = (BatteryVoltage.IsValid()) ? BatteryVoltage * BatteryCurrent : double.MinValue;
        }

        private void UpdateConsumptionPower()
        {
            // With an invalid voltage, ConsumptionPowerPercentage keeps its previous value; only
            // the power and the active flag are reset.
            if (!BatteryVoltage.IsValid())
            {
                ConsumptionPower = double.MinValue;
                IsConsumptionActive = false;

                return;
            }

            ConsumptionPower = !ConsumptionCurrent.IsValid() ? double.MinValue : BatteryVoltage * ConsumptionCurrent;
            // The result is a rounded percentage of InverterPeakPower, or int.MinValue when the
            // power is invalid. For example, 13 V and 20 A give 260 W, which against a 1000 W
            // inverter is 26.
            ConsumptionPowerPercentage = !ConsumptionPower.IsValid() ? int.MinValue : (int)Math.Round(ConsumptionPower / InverterPeakPower * 100);
            // Consumption is active only when the current is valid and the resulting power is
            // above zero.
            IsConsumptionActive = ConsumptionCurrent.IsValid() && ConsumptionPower > 0;
        }

        /// <summary>
        /// Re-evaluates every cell against the current limits using the same rules as the C
        /// handler. Limits are inclusive at both ends: for example, a cell exactly at
        /// CellVoltageUpperLimit is flagged, and one exactly at BalanceVoltage counts as balancing.
        /// CellTemperatureCharge is used as the lower temperature bound.
        /// </summary>
        public void UpdateCellStatuses()
        {
            foreach (var cell in Cells)
            {
                cell.VoltageBalance = cell.Voltage >= BalanceVoltage;
                cell.VoltageError = cell.Voltage <= CellVoltageLowerLimit || cell.Voltage >= CellVoltageUpperLimit;
                cell.TemperatureError = cell.Temperature <= CellTemperatureCharge || cell.Temperature >= CellTemperatureUpperLimit;
            }
        }

        // Model

        public void ResetModel()
        {
            // Returns the model to its not-yet-read state. Numeric settings and readings get their
            // type's MinValue, collections are emptied, and status flags become false. The
            // assignments run through the normal setters, so the current and voltage setters near
            // the end recompute the derived power values as they go.
            _log.Trace("ResetModel");

            SettingsRead = false;
            TimeSynced = false;
            // Unlike the other flags, ConfiguredByUser is reset to true rather than false.
            ConfiguredByUser = true;
            CriticalMode = false;
            UseMeasuredCapacity = false;
            SocVoltageCorrection = false;
            SensorType = SensorTypeEnum.Unknown;
            // Peak powers and capacities get int.MinValue, a value outside their Min/Max constant
            // ranges, rather than zero.
            SolarPeakPower = int.MinValue;
            BatteryFactoryCapacity = int.MinValue;
            BatteryMeasuredCapacity = int.MinValue;
            InverterPeakPower = int.MinValue;
            SyncFullTailCurrent = double.MinValue;

            ClearRelays();

            MinVoltage = double.MinValue;
            MaxVoltage = double.MinValue;

            MinTemperature = int.MinValue;
            MaxTemperature = int.MinValue;

            BalanceVoltage = double.MinValue;

            // From here on, C messages are rejected until the next T message arrives.
            MinMaxTemperaturesReceived = false;

            ChargeRestartPercentage = int.MinValue;
            DischargeRestartPercentage = int.MinValue;

            ChargePauseDelay = int.MinValue;
            DischargePauseDelay = int.MinValue;

            ChargeRestartDelay = int.MinValue;
            DischargeRestartDelay = int.MinValue;

            BatteryChemistry = BatteryChemistryEnum.Unknown;
            MinTemperatureCellNr = 0;
            MaxTemperatureCellNr = 0;
            MinVoltageCellNr = 0;
            MaxVoltageCellNr = 0;

            NrCells = 0;
            UpdateNrCellsWithErrors();

            CellTemperatureCharge = int.MinValue;
            CellTemperatureDischarge = int.MinValue;
            CellTemperatureUpperLimit = int.MinValue;

            CellVoltageLowerLimit = double.MinValue;
            CellVoltageUpperLimit = double.MinValue;
            CellVoltageLowerLimitHysteresis = double.MinValue;
            CellVoltageUpperLimitHysteresis = double.MinValue;
            CellVoltageLow = double.MinValue;
            CellVoltageNominal = double.MinValue;

            ChargeRestartPercentage = int.MinValue;
            DischargeRestartPercentage = int.MinValue;

            // Cells, cell logs and SoC history are emptied in place, each with its own
            // notification.
            ClearCells();
            ClearCellLogs();
            ClearStateOfChargeHistory();

            LastReadStateOfChargeHistory = DateTime.MinValue;

            // This matches the field initializer, so a reset model reports no known log index.
            LatestCellLogIndex = -1;
            LogTimeStamp = 0;

            CanMeasureProductionConsumption = false;
            // Each current and voltage setter reruns its power update with the values assigned so
            // far. BatteryVoltage is assigned last, so its update is the one that leaves the final
            // solar, battery and consumption power values.
            SolarCurrent = double.MinValue;
            SolarEnergyCollectedToday = double.MinValue;
            SolarEnergyCollectedTotal = double.MinValue;
            SolarPercentage = int.MinValue;
            BatteryEnergyStored = double.MinValue;
            BatteryCurrent = double.MinValue;
            BatteryVoltage = double.MinValue;
            BatteryStateOfCharge = int.MinValue;
            BatteryStateOfHealth = int.MinValue;
            ChargedEnergyTotal = double.MinValue;
            HasBatteryEnergyTotals = false;
            DischargedEnergyTotal = double.MinValue;
            ChargedEnergyToday = double.MinValue;
            HasChargedEnergyToday = false;
            DischargedEnergyToday = double.MinValue;
            HasDischargedEnergyToday = false;
            ChargeCycles = double.MinValue;
            DischargeCycles = double.MinValue;
            ConsumptionCurrent = double.MinValue;
            EnergyConsumedToday = double.MinValue;
            EnergyConsumedTotal = double.MinValue;
            ConsumptionPowerPercentage = int.MinValue;

            AllowToCharge = false;
            AllowToDischarge = false;
            CommunicationError = false;
            ExceedVmin = false;
            ExceedVmax = false;
            ExceedTmax = false;
            ExceedTmin = false;
            StateOfChargeNotCalibrated = false;
            ErrorState = false;
            UpdateNrCellsWithErrors();

            PIN = string.Empty;
            // new Version() is 0.0. It therefore compares below Firmware3_3_0 until a real version
            // is stored, which matters for the Gen3 checks in the E and M handlers.
            FirmwareVersion = new Version();
            FirmwareUpdateChannel = FirmwareUpdateChannelEnum.Release;
            ReleaseFirmwareFile = new FirmwareFile();
            ReleaseCandidateFirmwareFile = new FirmwareFile();

            // After a Device change or a Running to Idle transition, Authorized stays false. Only
            // the constructor sets it back to true after its own reset.
            Authorized = false;
        }


        // Messages
        public void ProcessData(string data)
        {
            // The line is split on underscores. The first field, trimmed and stripped of carriage
            // returns, must be exactly one character. For example, "UV_..." or an empty line is
            // ignored, as are unknown letters. Most handlers return before assigning anything when
            // the field count is wrong, so a malformed line leaves the model unchanged.
            var splitted = data.Split('_');
            var message = splitted[0].Trim().Replace("\r", "");
            if (string.IsNullOrEmpty(message) || message.Length != 1) return;
            int fieldCount = 0;
            switch (message)
            {
                case "U":
                    if (splitted.Length != 5)
                    {
                        return;
                    }
                    // The voltage is set before the currents so that the current setters compute
                    // power with this line's voltage.
                    BatteryVoltage = Hex.ParseBatteryVolt(splitted[1]);
                    // The three currents share PowerStep. Each setter immediately recomputes its
                    // own power value with the voltage just assigned above.
                    SolarCurrent = Hex.ParsePower(splitted[2], PowerStep);
                    BatteryCurrent = Hex.ParsePower(splitted[3], PowerStep);
                    ConsumptionCurrent = Hex.ParsePower(splitted[4], PowerStep);
                    // CanMeasureProductionConsumption is set after the currents, based only on
                    // whether the solar field begins with 'X'. The E and M handlers read this
                    // flag.
                    CanMeasureProductionConsumption = splitted[2][0] != 'X';
                    break;
                case "V":
                    if (splitted.Length != 6)
                    {
                        return;
                    }
                    // Fields 1 to 5 are minimum voltage, its cell number, maximum voltage, its
                    // cell number and balance voltage. The extremes are bounded by the 0 to 5
                    // limits passed to the parser.
                    MinVoltage = Hex.ParseCellVoltage(splitted[1], MinVoltageLimit, MaxVoltageLimit);
                    MinVoltageCellNr = Hex.ParseInt(splitted[2]);
                    MaxVoltage = Hex.ParseCellVoltage(splitted[3], MinVoltageLimit, MaxVoltageLimit);
                    MaxVoltageCellNr = Hex.ParseInt(splitted[4]);
                    BalanceVoltage = Hex.ParseCellVoltage(splitted[5], MinVoltageLimit, MaxVoltageLimit);
                    // BalanceVoltage may have just changed, so every cell's balance and error
                    // flags are refreshed right away rather than on that cell's next C line.
                    UpdateCellStatuses();
                    break;
                case "T":
                    // Gen3 or newer adds a sixth field carrying the latest cell log index. A line
                    // with the other generation's field count is dropped whole.
                    fieldCount = IsGen3OrNewer ? 6 : 5;
                    if (splitted.Length != fieldCount)
                    {
                        return;
                    }
                    MinTemperature = Hex.ParseTemperature(splitted[1], MinTemperatureLimit, MaxTemperatureLimit);
                    MinTemperatureCellNr = Hex.ParseInt(splitted[2]);
                    MaxTemperature = Hex.ParseTemperature(splitted[3], MinTemperatureLimit, MaxTemperatureLimit);
                    MaxTemperatureCellNr = Hex.ParseInt(splitted[4]);
                    // A log index field starting with 'X' stores -1, the same value used for "no
                    // index known".
                    if (IsGen3OrNewer)
                    {
                        //  Log Data (Gen 3+)
                        // __TTTT_NN_XXXXXX_NN_XXXXXX_LL<CR><LF>
                        LatestCellLogIndex = (splitted[5][0] != 'X') ? Hex.ParseInt(splitted[5]) : -1;
                    }
                    // This flag is set even on Gen2, and it is what lets C lines through, because
                    // they adjust each cell temperature against these minimum and maximum values.
                    MinMaxTemperaturesReceived = true;
                    break;
                case "C":
                    // At least six fields are required, and a T line must have arrived since the
                    // last reset. Otherwise the line is dropped before anything is assigned.
                    if (splitted.Length < 6 || !MinMaxTemperaturesReceived)
                    {
                        return;
                    }
                    int cellNr = Hex.ParseInt(splitted[1]);
                    // Cell number 0 ends processing at once, so even NrCells and the status bytes
                    // are left as they were.
                    if (cellNr == 0) break;
                    NrCells = Hex.ParseInt(splitted[2]);
                    double voltage = Hex.ParseCellVoltage(splitted[3], MinVoltageLimit, MaxVoltageLimit);
                    int temperature = Hex.ParseTemperature(splitted[4], MinTemperatureLimit, MaxTemperatureLimit);
                    // The cell temperature is nudged one degree toward the midpoint of the
                    // reported minimum and maximum. With a minimum of 20 and a maximum of 25 the
                    // midpoint is 22.5: 20 becomes 21 and 25 becomes 24. A value of 22 is raised
                    // to 23 and then lowered back to 22 by the second check.
                    var avgTemperature = (MaxTemperature + MinTemperature) / 2.0;
                    if (temperature < avgTemperature)
                    {
                        temperature++;
                    }
                    if (temperature > avgTemperature)
                    {
                        temperature--;
                    }
                    // Status byte 1 is field 5. It may clear Cells when it reports a communication
                    // error.
                    ParseStatusByte1(this, Hex.ParseInt(splitted[5]));
                    // When field 6 carries status byte 2, it sets the relays directly. Without it,
                    // once at least two relays exist, relays 1 and 2 mirror the two allow flags
                    // instead.
                    if (splitted.Length >= 7)
                    {
                        ParseStatusByte2(this, Hex.ParseInt(splitted[6]));
                    }
                    else if (Relays.Count >= 2)
                    {
                        // Legacy
                        ChargeRelay.IsClosed = AllowToCharge;
                        DischargeRelay.IsClosed = AllowToDischarge;
                    }
                    // The error count is refreshed before the removal loop below. The loop
                    // iterates over a copy because RemoveCell replaces Cells while it runs.
                    UpdateNrCellsWithErrors();
                    var cells = Cells.ToList();
                    foreach (var cell in cells)
                    {
                        // Any cell numbered above the newly reported NrCells is removed. For
                        // example, if NrCells drops from 8 to 6, cells 7 and 8 go.
                        if (cell.Nr > NrCells)
                        {
                            RemoveCell(cell);
                        }
                    }
                    // Here Cells has already been emptied by ParseStatusByte1, and the current
                    // cell is not re-added.
                    if (CommunicationError)
                    {
                        break;
                    }
                    // A cell number above the reported count is ignored, so a cell is never stored
                    // past NrCells.
                    if (cellNr > NrCells)
                    {
                        break;
                    }
                    // SingleOrDefault throws if two cells share a number. AddCell is only reached
                    // when no cell with this number exists, which keeps numbers unique.
                    var cellToUpdate = Cells.SingleOrDefault(x => x.Nr == cellNr);
                    var newCell = false;
                    if (cellToUpdate == null)
                    {
                        cellToUpdate = new Cell { Nr = cellNr };
                        newCell = true;
                    }
                    // The flags follow the same inclusive rules as UpdateCellStatuses, using the
                    // temperature already nudged toward the midpoint above.
                    cellToUpdate.Voltage = voltage;
                    cellToUpdate.VoltageBalance = voltage >= BalanceVoltage;
                    cellToUpdate.VoltageError = voltage <= CellVoltageLowerLimit || voltage >= CellVoltageUpperLimit;
                    cellToUpdate.Temperature = temperature;
                    cellToUpdate.TemperatureError = temperature <= CellTemperatureCharge || temperature >= CellTemperatureUpperLimit;
                    // Exactly one cell ends up marked as last updated. For a new cell, the reset
                    // runs before AddCell, so the new cell keeps its true value.
                    Cells.ForEach(x => x.IsLastUpdated = false);
                    cellToUpdate.IsLastUpdated = true;
                    if (newCell)
                    {
                        AddCell(cellToUpdate);
                    }
                    break;
                case "E":
                    // E_<Esc (0.01 kWh)>_<Eb (0.01 kWh)>_<Ec (0.01 kWh)>_<SOC %><CR><LF>

                    if (splitted.Length != 5)
                    {
                        return;
                    }

                    // Each raw value is divided by 1000. For example, a raw 1500 becomes 1.5. The
                    // state of charge in field 4 is stored unscaled.
                    SolarEnergyCollectedToday = Hex.ParseInt(splitted[1]) / 1000.0;
                    BatteryEnergyStored = Hex.ParseInt(splitted[2]) / 1000.0;
                    EnergyConsumedToday = Hex.ParseInt(splitted[3]) / 1000.0;
                    BatteryStateOfCharge = Hex.ParseInt(splitted[4]);

                    // On Gen3 firmware below 3.3.0 without production measurement, today's charged
                    // and discharged energy are copied from the solar and consumption figures. The
                    // has-flags turn true at 0.001 or more, which means a raw value of at least 1.
                    if (IsGen3OrNewer && FirmwareVersion < Firmware3_3_0 && !CanMeasureProductionConsumption)
                    {
                        ChargedEnergyToday = SolarEnergyCollectedToday;
                        DischargedEnergyToday = EnergyConsumedToday;
                        HasChargedEnergyToday = SolarEnergyCollectedToday >= 0.001;
                        HasDischargedEnergyToday = EnergyConsumedToday >= 0.001;
                    }
                    break;
                case "M":
                    // M_<Esct (kWh)>_<Ect (kWh)>_<time>_<CR><LF>
                    if (splitted.Length != 4)
                    {
                        return;
                    }
                    // Unlike the E message, these totals are stored without scaling.
                    SolarEnergyCollectedTotal = Hex.ParseInt(splitted[1]);
                    EnergyConsumedTotal = Hex.ParseInt(splitted[2]);
                    // The time field is split on a colon, and each part goes through Hex.ParseInt.
                    // The result uses today's local date with seconds set to 0. The DateTime
                    // constructor throws for hours outside 0 to 23 or minutes outside 0 to 59.
                    var time = splitted[3].Split(':');
                    var hours = Hex.ParseInt(time[0]);
                    var minutes = Hex.ParseInt(time[1]);
                    var now = DateTime.Now;
                    Time = new DateTime(now.Year, now.Month, now.Day, hours, minutes, 0);

                    // On the same older Gen3 firmware, both battery totals take the larger of the
                    // two figures. For example, 120 solar and 95 consumed give 120 for each. With
                    // production measurement available, HasBatteryEnergyTotals is set false and
                    // the totals are left untouched.
                    if (IsGen3OrNewer && FirmwareVersion < Firmware3_3_0)
                    {
                        HasBatteryEnergyTotals = !CanMeasureProductionConsumption;
                        if (!CanMeasureProductionConsumption)
                        {
                            var e = SolarEnergyCollectedTotal > EnergyConsumedTotal ? SolarEnergyCollectedTotal : EnergyConsumedTotal;
                            ChargedEnergyTotal = e;
                            DischargedEnergyTotal = e;
                        }
                    }
                    break;
                case "H":
                    // H_<SOH %>_<CapacityD (Ah)>_<CapacityC (Ah)>_<EffAh (% coulombs @ 25 C)>_<OC (Times)>_<OD (Times)><CR><LF
                    // H_SOH_Dischargecap_Chargecap_Chargeeff_Chargethroughput (x 100)_Dischargethrougput (x100)
                    if (splitted.Length != 7)
                    {
                        return;
                    }
                    // Health, both capacities and efficiency are stored unscaled. The two cycle
                    // counts are divided by 100, so a raw 1234 becomes 12.34.
                    BatteryStateOfHealth = Hex.ParseInt(splitted[1]);
                    BatteryMeasuredCapacity = Hex.ParseInt(splitted[2]);
                    BatteryMeasuredChargeCapacity = Hex.ParseInt(splitted[3]);
                    ChargeEfficiency = Hex.ParseInt(splitted[4]);
                    ChargeCycles = Hex.ParseInt(splitted[5]) / 100.0;
                    DischargeCycles = Hex.ParseInt(splitted[6]) / 100.0;
                    break;
                case "B":
                    // B_<Chargedtotal (kWh)>_<total discharged>_<charged>_<discharged today (kWh)>_<CR><LF>
                    if (splitted.Length != 5)
                    {
                        return;
                    }
                    // A B message reports battery energy directly, so all three has-flags become
                    // true regardless of Generation or firmware. Totals are stored unscaled, while
                    // today's values are divided by 1000.
                    HasBatteryEnergyTotals = true;
                    ChargedEnergyTotal = Hex.ParseInt(splitted[1]);
                    DischargedEnergyTotal = Hex.ParseInt(splitted[2]);
                    ChargedEnergyToday = Hex.ParseInt(splitted[3]) / 1000.0;
                    DischargedEnergyToday = Hex.ParseInt(splitted[4]) / 1000.0;
                    HasChargedEnergyToday = true;
                    HasDischargedEnergyToday = true;
                    break;
            }
        }
    }
}
