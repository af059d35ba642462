/*
 * Backs the settings screen for a connected BMS. It builds one entry view model per setting, keeps
 * those entries in step with the BMS model, and sends user edits to the device. Values flow both
 * ways. OnBMSPropertyChanged pushes model changes into the entries. In the other direction, each
 * entry's edited event or command runs a handler that validates the input, pauses streaming with
 * StopData, writes through BMS.Service, updates the BMS model only on success and resumes with
 * StartData. UpdateState works out what is enabled and visible from connection, authorization,
 * device state, expert mode, custom-parameter mode and firmware version. IsEnabled is a shared
 * busy flag that handlers clear for the length of each device round trip. The class also runs name
 * and PIN changes with retries, battery chemistry presets, the firmware download and bootloader
 * update, and a few app-level preferences.
 */
using _123Connection;
using _velreRia.Helpers;
using _velreRia.Services;
using _velreRia.ViewModels;
using _velreRia.Views;
using _123Helpers;
using _lorvaVia.Model;
using _lorvaVia.Service;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Essentials;
using System.Collections.ObjectModel;

namespace _lorvaVia.ViewModels
{
    /// <summary>
    /// Relies on BmsViewModel for BMS, AppViewModel, SetProperty and the OnBMSPropertyChanged hook
    /// it overrides. The constructor creates the entry view models exposed as properties once, and
    /// they are reused for the life of the instance. Only the Relays collection is rebuilt later.
    /// </summary>
    public class SettingsViewModel : BmsViewModel
    {
        #region Components
        /// <summary>
        /// Shows toasts, overlays and the firmware progress bar. The constructor resolves it once
        /// through DependencyService, and the handlers below share it.
        /// </summary>
        private readonly IInAppNotificationService _notificationService;
        /// <summary>
        /// Only the firmware update uses it, to fetch the image from the selected channel's URL.
        /// </summary>
        private readonly IDownloadService _downloadService;

        private bool _hasForceRelayOffSetting = false;


        /// <summary>
        /// Backing fields for the lazily created command properties further down. Each is filled on
        /// the first read of its property and then reused, so an entry and its handler always see
        /// the same Command instance.
        /// </summary>
        private Command<_123Connection.Device> _selectDeviceCommand;
        /// <summary>
        /// Attempt counter shared by SetName and WritePIN. Each command resets it to 0 before its
        /// first write, and the helper gives up once it passes 4. Name and PIN changes therefore
        /// must not overlap.
        /// </summary>
        private int _nrCommandAttempts;
        private Command _restartDiscovering;

        private Command<bool> _expertModeCommand;
        private Command<UpdateSettingEventArgs<double>> _solarPeakPowerCommand;
        private Command<UpdateSettingEventArgs<double>> _inverterPeakPowerCommand;
        private Command<UpdateSettingEventArgs<double>> _batteryFactoryCapacity;
        private Command<SensorTypeEnum> _sensorTypeCommand;
        private Command<bool> _chargeSensorInvertCommand;
        private Command<bool> _dischargeSensorInvertCommand;
        private Command<bool> _criticalModeCommand;
        private Command<bool> _useMeasuredCapacityCommand;
        private Command<bool> _socVoltageCorrectionCommand;
        private Command _changeNameCommand;
        private Command _changePinCommand;
        private Command _clearEnergyCountersCommand;

        private Command<BatteryChemistryEnum> _batteryChemistryCommand;
        private Command<bool> _customCellParametersCommand;
        private Command<UpdateSettingEventArgs<double>> _setMinVoltage;
        private Command<UpdateSettingEventArgs<double>> _setLowVoltage;
        private Command<UpdateSettingEventArgs<double>> _setNominalVoltage;
        private Command<UpdateSettingEventArgs<double>> _setMaxVoltage;
        private Command<UpdateSettingEventArgs<double>> _setMinVoltageHysteresis;
        private Command<UpdateSettingEventArgs<double>> _setMaxVoltageHysteresis;
        private Command _setBalanceVoltage;
        private Command<UpdateSettingEventArgs<double>> _setBalanceVoltage2;
        private Command<UpdateSettingEventArgs<int>> _cellTemperatureChargeLimitCommand;
        private Command<UpdateSettingEventArgs<int>> _cellTemperatureDischargeLimitCommand;
        private Command<UpdateSettingEventArgs<int>> _cellTemperatureUpperLimitCommand;
        private Command<UpdateSettingEventArgs<int>> _chargeRestartCommand;
        private Command<UpdateSettingEventArgs<int>> _chargePauseDelayCommand;
        private Command<UpdateSettingEventArgs<int>> _chargeRestartDelayCommand;
        private Command<UpdateSettingEventArgs<int>> _dischargeRestartCommand;
        private Command<UpdateSettingEventArgs<int>> _dischargePauseDelayCommand;
        private Command<UpdateSettingEventArgs<int>> _dischargeRestartDelayCommand;
        private Command<UpdateSettingEventArgs<double>> _syncFullTailCurrentCommand;

        private Command<FirmwareUpdateChannelEnum> _firmwareUpdateChannelCommand;
        private Command _firmwareUpdateCommand;
        private Command<bool> _switchPreventLockCommand;
        private Command<bool> _disconnectInBackgroundCommand;
        private Command<bool> _switchShowSimulatorCommand;
        private Command _feedbackCommand;

        /// <summary>
        /// Write failures are logged here before the user sees an alert, and toggle and firmware
        /// handlers trace their calls here.
        /// </summary>
        private readonly SystemLog _log = new SystemLog(typeof(SettingsViewModel));
        #endregion

        #region Properties
        /// <summary>
        /// Owns the device discovery list. Start and Stop start and stop it together with this view
        /// model.
        /// </summary>
        public DeviceListViewModel DeviceListViewModel { get; private set; }
        /// <summary>
        /// Rebuilt from scratch by UpdateRelays whenever the BMS relay set changes. It holds only
        /// relays that report HasSettings, in ascending Nr order.
        /// </summary>
        public ObservableCollection<RelaySettingsViewModel> Relays { get; set; } = new ObservableCollection<RelaySettingsViewModel>();

        /// <summary>
        /// App-level preferences such as PreventLock, DisconnectInBackground, ShowSimulator and the
        /// pending NewPIN. These are separate from the values read from the device through BMS.
        /// </summary>
        private BMSSettings Settings => AppViewModel.Settings;

        private bool _isEnabled = true;
        /// <summary>
        /// Shared busy gate. Handlers set it false while a device round trip or dialog is in
        /// progress and true afterwards. UpdateState derives it from authorization, connection and
        /// bootloader state unless told not to.
        /// </summary>
        public bool IsEnabled
        {
            get => _isEnabled;
            set => SetProperty(ref _isEnabled, value);
        }

        private bool _isConfigurable = true;
        /// <summary>
        /// True only when IsEnabled holds and BMS.Service reports it can run a command. UpdateState
        /// copies it into the IsEnabled of nearly every entry, so it is the usual switch for
        /// whether settings can be changed.
        /// </summary>
        public bool IsConfigurable
        {
            get => _isConfigurable;
            set => SetProperty(ref _isConfigurable, value);
        }

        private bool _gen3SettingsVisible = true;
        /// <summary>
        /// Mirrors the local visible flag from UpdateState: true when disconnected, or when the
        /// connected device is Gen3 or newer.
        /// </summary>
        public bool Gen3SettingsVisible
        {
            get => _gen3SettingsVisible;
            set => SetProperty(ref _gen3SettingsVisible, value);
        }

        public bool HasForceRelayOffSetting
        {
            get => _hasForceRelayOffSetting;
            set => SetProperty(ref _hasForceRelayOffSetting, value);
        }

        private bool _isInExpertMode = true;
        /// <summary>
        /// Starts true and is replaced by BMS.ExpertMode on every UpdateState.
        /// </summary>
        public bool IsInExpertMode
        {
            get => _isInExpertMode;
            set => SetProperty(ref _isInExpertMode, value);
        }

        private bool _hasCustomCellParameters = true;
        /// <summary>
        /// Starts true and is replaced by BMS.CustomCellParameters on every UpdateState.
        /// </summary>
        public bool HasCustomCellParameters
        {
            get => _hasCustomCellParameters;
            set => SetProperty(ref _hasCustomCellParameters, value);
        }
        #endregion

        #region Constructor & start/stop

        /// <summary>
        /// Builds every entry view model and wires each one to its handler. Toggles and option
        /// lists get a command property; numeric entries get a subscription to their edited event.
        /// Reading a command property here creates the command lazily. No device values are read:
        /// they arrive later through OnBMSPropertyChanged, and Start runs the first UpdateState.
        /// </summary>
        public SettingsViewModel(AppViewModel appViewModel) : base(appViewModel)
        {
            _notificationService = DependencyService.Get<IInAppNotificationService>();
            _downloadService = DependencyService.Get<IDownloadService>();
            // Used only in this constructor, to size the unit labels of the numeric entries.
            var measureTextService = DependencyService.Get<IMeasureTextService>();

            IsEnabled = true;
            DeviceListViewModel = new DeviceListViewModel(appViewModel) { };

            // Expert mode and the three app preferences further down take their first Toggled from
            // Settings. The device-backed toggles start unset and are filled in by
            // OnBMSPropertyChanged once the model reports them.
            ExpertMode = new BooleanEntryViewModel
            {
                Title = "Show expert settings",
                Icon = AppIcons.Barrier,
                Toggled = Settings.ExpertMode,
                ToggledCommand = ExpertModeCommand
            };

            // Width of the sample text at the default label font size. It becomes the minimum unit
            // label width of the power and capacity entries, so their unit columns take equal
            // space.
            var labelSize = measureTextService.MeasureTextSize("kWhk", Xamarin.Forms.Device.GetNamedSize(NamedSize.Default, typeof(Label)));
            var entryWidth = 120;


            // DivideBy 1000 means the entry works in kW while the BMS value is 1000 times larger.
            // OnSolarPeakPowerCommand multiplies by args.DivideBy to get back to model units, so
            // 2.5 kW is compared and stored as 2500.
            SolarPeakPower = new DoubleEntryViewModel()
            {
                Title = "Solar peak power",
                Minimum = BMS.MinSolarPeakPower, // 0 kW
                Maximum = BMS.MaxSolarPeakPower, // 100 kW
                FormatString = "#0.00",
                PlaceHolderFormatString = "0",
                Unit = "kW",
                UnitLabelMinimumWidth = labelSize,
                EntryMinimumWidth = entryWidth,
                DivideBy = 1000.0,
                Icon = AppIcons.SolarPanel
            };
            // Edits reach the device only through this event, which forwards to
            // SolarPeakPowerCommand. Numeric entries get no command property.
            SolarPeakPower.DoubleValueEditedEvent += OnSolarPeakPowerEditedEvent;

            InverterPeakPower = new DoubleEntryViewModel()
            {
                Title = "Inverter peak power",
                Minimum = BMS.MinInverterPeakPower, // 0 kW
                Maximum = BMS.MaxInverterPeakPower, // 100 kW
                FormatString = "#0.00",
                PlaceHolderFormatString = "0",
                Unit = "kW",
                UnitLabelMinimumWidth = labelSize,
                EntryMinimumWidth = entryWidth,
                DivideBy = 1000.0,
                Icon = AppIcons.Electrical
            };
            InverterPeakPower.DoubleValueEditedEvent += OnInverterPeakPowerEditedEvent;

            // Uses the same scaling as the power entries: 12.5 kWh in the entry is 12500 in
            // BMS.BatteryFactoryCapacity, which is later divided by BMS.WattHourStep for the
            // write.
            BatteryFactoryCapacity = new DoubleEntryViewModel()
            {
                Title = "Battery capacity",
                Minimum = BMS.MinBatteryFactoryCapacityLimit, // 0.1 kWh
                Maximum = BMS.MaxBatteryFactoryCapacityLimit, // 1000 kWh
                FormatString = "#0.0",
                PlaceHolderFormatString = "0",
                Unit = "kWh",
                UnitLabelMinimumWidth = labelSize,
                EntryMinimumWidth = entryWidth,
                DivideBy = 1000.0,
                Icon = AppIcons.CarBattery
            };
            BatteryFactoryCapacity.DoubleValueEditedEvent += OnBatteryCapacityEditedEvent;

            // Option entries pass the chosen enum straight to their command through
            // SelectedOptionCommand. The handler therefore receives a SensorTypeEnum, not event
            // args.
            SensorType = new SensorTypeEntryViewModel(appViewModel)
            {
                Title = "Current sensor",
                Icon = AppIcons.ManometerSensor,
                SelectedOptionCommand = SensorTypeCommand
            };

            // Boolean entries report through ToggledCommand with the new state. Their handlers
            // return early when the BMS already holds that state.
            ChargeSensorInvert = new BooleanEntryViewModel()
            {
                Title = "Invert charge sensor",
                Icon = AppIcons.ManometerSensor,
                ToggledCommand = ChargeSensorInvertCommand
            };

            DischargeSensorInvert = new BooleanEntryViewModel()
            {
                Title = "Invert discharge sensor",
                Icon = AppIcons.ManometerSensor,
                ToggledCommand = DischargeSensorInvertCommand
            };

            CriticalMode = new BooleanEntryViewModel()
            {
                Title = "Critical mode",
                Icon = AppIcons.Barrier,
                ToggledCommand = CriticalModeCommand
            };

            UseMeasuredCapacity = new BooleanEntryViewModel()
            {
                Title = "Use measured capacity for SoC",
                Icon = AppIcons.ManometerSensor,
                ToggledCommand = UseMeasuredCapacityCommand
            };

            SocVoltageCorrection = new BooleanEntryViewModel()
            {
                Title = "Correct SoC based on cell voltage",
                Icon = AppIcons.Barrier,
                ToggledCommand = SocVoltageCorrectionCommand
            };

            ChangeName = new ActionEntryViewModel()
            {
                Title = "Change name",
                Icon = "\uF12E",
                Command = ChangeNameCommand
            };

            ChangePin = new ActionEntryViewModel()
            {
                Title = "Change PIN",
                Icon = AppIcons.WarningShield,
                Command = ChangePinCommand
            };

            ClearEnergyCounters = new ActionEntryViewModel()
            {
                Title = "Clear energy counters",
                Icon = AppIcons.Broom,
                Command = ClearEnergyCountersCommand
            };

            // Measured again with different sample text for the remaining numeric entries. All of
            // them share this label width and the 120 entry width.
            labelSize = measureTextService.MeasureTextSize("Volt2", Xamarin.Forms.Device.GetNamedSize(NamedSize.Default, typeof(Label)));
            entryWidth = 120;

            // Minimum and Maximum bound the entry to 0–100. OnChargeRestartCommand adds the rule
            // that charge restart must stay above discharge restart.
            ChargeRestart = new IntegerEntryViewModel()
            {
                Title = "Charge restart",
                Minimum = 0,
                Maximum = 100,
                FormatString = "0",
                PlaceHolderFormatString = "0",
                Unit = "%",
                UnitLabelMinimumWidth = labelSize,
                EntryMinimumWidth = entryWidth,
                Icon = AppIcons.HighBattery
            };
            ChargeRestart.IntegerValueEditedEvent += OnChargeRestartEditedEvent;

            // The pause and restart delays take their bounds from BMS limits. Unlike the restart
            // percentages, their handlers do no cross-field check.
            ChargePauseDelay = new IntegerEntryViewModel()
            {
                Title = "Charge pause delay",
                Minimum = BMS.MinPauseDelayLimit, // 2 sec
                Maximum = BMS.MaxPauseDelayLimit, // 5 min
                FormatString = "0",
                PlaceHolderFormatString = "0",
                Unit = "s",
                UnitLabelMinimumWidth = labelSize,
                EntryMinimumWidth = entryWidth,
                Icon = AppIcons.HighBattery
            };
            ChargePauseDelay.IntegerValueEditedEvent += OnChargePauseDelayEditedEvent;

            ChargeRestartDelay = new IntegerEntryViewModel()
            {
                Title = "Charge restart delay",
                Minimum = BMS.MinRestartDelayLimit, // 10 sec
                Maximum = BMS.MaxRestartDelayLimit, // 90h
                FormatString = "0",
                PlaceHolderFormatString = "0",
                Unit = "s",
                UnitLabelMinimumWidth = labelSize,
                EntryMinimumWidth = entryWidth,
                Icon = AppIcons.HighBattery
            };
            ChargeRestartDelay.IntegerValueEditedEvent += OnChargeRestartDelayEditedEvent;

            DischargeRestart = new IntegerEntryViewModel()
            {
                Title = "Discharge restart",
                Minimum = 0,
                Maximum = 100,
                FormatString = "0",
                PlaceHolderFormatString = "0",
                Unit = "%",
                UnitLabelMinimumWidth = labelSize,
                EntryMinimumWidth = entryWidth,
                Icon = AppIcons.LowBattery
            };
            DischargeRestart.IntegerValueEditedEvent += OnDischargeRestartEditedEvent;

            DischargePauseDelay = new IntegerEntryViewModel()
            {
                Title = "Discharge pause delay",
                Minimum = BMS.MinPauseDelayLimit, // 2 sec
                Maximum = BMS.MaxPauseDelayLimit, // 5 min
                FormatString = "0",
                PlaceHolderFormatString = "0",
                Unit = "s",
                UnitLabelMinimumWidth = labelSize,
                EntryMinimumWidth = entryWidth,
                Icon = AppIcons.LowBattery
            };
            DischargePauseDelay.IntegerValueEditedEvent += OnDischargePauseDelayEditedEvent;

            DischargeRestartDelay = new IntegerEntryViewModel()
            {
                Title = "Discharge restart delay",
                Minimum = BMS.MinRestartDelayLimit, // 10 sec restart delay
                Maximum = BMS.MaxRestartDelayLimit, // 90h restart delay
                FormatString = "0",
                PlaceHolderFormatString = "0",
                Unit = "s",
                UnitLabelMinimumWidth = labelSize,
                EntryMinimumWidth = entryWidth,
                Icon = AppIcons.LowBattery
            };
            DischargeRestartDelay.IntegerValueEditedEvent += OnDischargeRestartDelayEditedEvent;

            // No DivideBy is set here, so the percentage is compared and written as entered.
            SyncFullTailCurrent = new DoubleEntryViewModel()
            {
                Title = "Sync SoC to full below charge rate",
                Minimum = BMS.MinSyncFullTailCurrentLimit, // 1%
                Maximum = BMS.MaxSyncFullTailCurrentLimit, // 25 %
                FormatString = "#0.0",
                PlaceHolderFormatString = "0",
                Unit = "%",
                UnitLabelMinimumWidth = labelSize,
                EntryMinimumWidth = entryWidth,
                Icon = AppIcons.HighBattery
            };
            SyncFullTailCurrent.DoubleValueEditedEvent += OnSyncFullTailCurrentEditedEvent;

            // Choosing Other only marks custom parameters locally. Any other chemistry, once
            // confirmed, writes its preset through SetChemistryDefaultParameters.
            BatteryChemistry = new BatteryChemistryEntryViewModel(appViewModel)
            {
                Title = "Battery chemistry",
                Icon = AppIcons.BatteryParameters,
                SelectedOptionCommand = BatteryChemistryCommand
            };

            CustomCellParameters = new BooleanEntryViewModel()
            {
                Title = "Custom parameters",
                Icon = AppIcons.Barrier,
                ToggledCommand = CustomCellParametersCommand
            };

            // The four cell voltage thresholds share the same BMS bounds. Their handlers add
            // ordering rules among them and against the balance voltage.
            CellVoltageLowerLimit = new DoubleEntryViewModel()
            {
                Title = "V min",
                Minimum = BMS.MinVoltageLimit,
                Maximum = BMS.MaxVoltageLimit, // 0 ... 5 V
                FormatString = "0.00",
                PlaceHolderFormatString = "0.00",
                Unit = "volt",
                UnitLabelMinimumWidth = labelSize,
                EntryMinimumWidth = entryWidth,
                Icon = AppIcons.Electricity
            };
            CellVoltageLowerLimit.DoubleValueEditedEvent += OnCellVoltageLowerLimitEditedEvent;

            CellVoltageLow = new DoubleEntryViewModel()
            {
                Title = "V low",
                Minimum = BMS.MinVoltageLimit,
                Maximum = BMS.MaxVoltageLimit, // 0 ... 5 V
                FormatString = "0.00",
                PlaceHolderFormatString = "0.00",
                Unit = "volt",
                UnitLabelMinimumWidth = labelSize,
                EntryMinimumWidth = entryWidth,
                Icon = AppIcons.Electricity
            };
            CellVoltageLow.DoubleValueEditedEvent += OnCellVoltageLowEditedEvent;

            CellVoltageNominal = new DoubleEntryViewModel()
            {
                Title = "V nominal",
                Minimum = BMS.MinVoltageLimit,
                Maximum = BMS.MaxVoltageLimit, // 0 ... 5 V
                FormatString = "0.00",
                PlaceHolderFormatString = "0.00",
                Unit = "volt",
                UnitLabelMinimumWidth = labelSize,
                EntryMinimumWidth = entryWidth,
                Icon = AppIcons.Electricity
            };
            CellVoltageNominal.DoubleValueEditedEvent += OnCellVoltageNominalEditedEvent;

            CellVoltageUpperLimit = new DoubleEntryViewModel()
            {
                Title = "V max",
                Minimum = BMS.MinVoltageLimit,
                Maximum = BMS.MaxVoltageLimit, // 0 ... 5 V
                FormatString = "0.00",
                PlaceHolderFormatString = "0.00",
                Unit = "volt",
                UnitLabelMinimumWidth = labelSize,
                EntryMinimumWidth = entryWidth,
                Icon = AppIcons.Electricity
            };
            CellVoltageUpperLimit.DoubleValueEditedEvent += OnCellVoltageUpperLimitEditedEvent;

            // The two hysteresis entries have their own bounds, and their handlers do no ordering
            // check against the thresholds.
            CellVoltageLowerLimitHysteresis = new DoubleEntryViewModel()
            {
                Title = "V min hysteresis",
                Minimum = BMS.MinVoltageHysteresisLimit,
                Maximum = BMS.MaxVoltageHysteresisLimit,
                FormatString = "0.00",
                PlaceHolderFormatString = "0.00",
                Unit = "volt",
                UnitLabelMinimumWidth = labelSize,
                EntryMinimumWidth = entryWidth,
                Icon = AppIcons.Electricity
            };
            CellVoltageLowerLimitHysteresis.DoubleValueEditedEvent += OnCellVoltageLowerLimitHysteresisEditedEvent;

            CellVoltageUpperLimitHysteresis = new DoubleEntryViewModel()
            {
                Title = "V max hysteresis",
                Minimum = BMS.MinVoltageHysteresisLimit,
                Maximum = BMS.MaxVoltageHysteresisLimit,
                FormatString = "0.00",
                PlaceHolderFormatString = "0.00",
                Unit = "volt",
                UnitLabelMinimumWidth = labelSize,
                EntryMinimumWidth = entryWidth,
                Icon = AppIcons.Electricity
            };
            CellVoltageUpperLimitHysteresis.DoubleValueEditedEvent += OnCellVoltageUpperLimitHysteresisEditedEvent;

            // Not editable. TappedEvent takes the place of editing and explains how the balance
            // voltage is set on the hardware; the edited handler is empty.
            CellVoltageBalance = new DoubleEntryViewModel()
            {
                Title = "V balance",
                Minimum = BMS.MinVoltageLimit,
                Maximum = BMS.MaxVoltageLimit, // 0 ... 5 V
                IsEditable = false,
                FormatString = "0.00",
                PlaceHolderFormatString = "0.00",
                Unit = "volt",
                UnitLabelMinimumWidth = labelSize,
                EntryMinimumWidth = entryWidth,
                Icon = AppIcons.Electricity
            };
            CellVoltageBalance.DoubleValueEditedEvent += OnCellVoltageBalanceEditedEvent;
            CellVoltageBalance.TappedEvent += OnCellVoltageBalanceTappedEvent;


            // The charge and discharge limits must stay below T max, and T max must stay above the
            // charge limit.
            CellTemperatureChargeLimit = new IntegerEntryViewModel()
            {
                Title = "T min charge",
                Minimum = BMS.MinTemperatureLimit, // -40 °C
                Maximum = BMS.MaxTemperatureLimit, // 80 °C
                FormatString = "0",
                PlaceHolderFormatString = "0",
                Unit = "°C",
                UnitLabelMinimumWidth = labelSize,
                EntryMinimumWidth = entryWidth,
                Icon = AppIcons.TemperatureSensitive
            };
            CellTemperatureChargeLimit.IntegerValueEditedEvent += OnCellTemperatureChargeLimitEditedEvent;

            CellTemperatureDischargeLimit = new IntegerEntryViewModel()
            {
                Title = "T min discharge",
                Minimum = BMS.MinTemperatureLimit, // -40 °C
                Maximum = BMS.MaxTemperatureLimit, // 80 °C
                FormatString = "0",
                PlaceHolderFormatString = "0",
                Unit = "°C",
                UnitLabelMinimumWidth = labelSize,
                EntryMinimumWidth = entryWidth,
                Icon = AppIcons.TemperatureSensitive
            };
            CellTemperatureDischargeLimit.IntegerValueEditedEvent += OnCellTemperatureDischargeLimitEditedEvent;

            CellTemperatureUpperLimit = new IntegerEntryViewModel()
            {
                Title = "T max",
                Minimum = BMS.MinTemperatureLimit, // -40 °C
                Maximum = BMS.MaxTemperatureLimit, // 80°C
                FormatString = "0",
                PlaceHolderFormatString = "0",
                Unit = "°C",
                UnitLabelMinimumWidth = labelSize,
                EntryMinimumWidth = entryWidth,
                Icon = AppIcons.TemperatureSensitive
            };
            CellTemperatureUpperLimit.IntegerValueEditedEvent += OnCellTemperatureUpperLimitEditedEvent;

            // Selecting a channel only changes BMS.FirmwareUpdateChannel, after a confirmation for
            // release candidate. The update entry then follows through OnBMSPropertyChanged.
            FirmwareUpdateChannel = new FirmwareUpdateChannelViewModel(appViewModel)
            {
                Title = "Firmware update channel",
                Icon = AppIcons.WarningShield,
                SelectedOptionCommand = FirmwareUpdateChannelCommand
            };

            // The Title and SubTitle shown here are placeholders until a firmware-related property
            // change fills them in OnBMSPropertyChanged.
            FirmwareUpdate = new ButtonEntryViewModel()
            {
                Title = "Current version: -",
                SubTitle = "",
                ButtonTitle = "Update",
                Icon = AppIcons.WarningShield,
                Command = FirmwareUpdateCommand
            };

            // App preference. Its handler goes through AppViewModel.PreventLock, and UpdateState
            // re-reads it from Settings.
            PreventLock = new BooleanEntryViewModel()
            {
                Title = "Prevent auto-lock",
                Icon = AppIcons.TouchscreenSmartphone,
                ToggledCommand = PreventLockCommand,
                Toggled = Settings.PreventLock
            };

            // Stored only in Settings. Nothing is written to the device for this toggle.
            DisconnectInBackground = new BooleanEntryViewModel()
            {
                Title = "Disconnect when in background",
                UnToggledTitle = "",
                ToggledTitle = "",
                Icon = AppIcons.DisconnectInBackground,
                ToggledCommand = DisconnectInBackgroundCommand,
                Toggled = Settings.DisconnectInBackground
            };


            // Resynced from Settings in UpdateState, and switched through
            // AppViewModel.EnableSimulator.
            ShowSimulator = new BooleanEntryViewModel()
            {
                Title = "Simulator mode",
                Icon = AppIcons.VirtualMachine,
                ToggledCommand = ShowSimulatorCommand,
                Toggled = Settings.ShowSimulator
            };

            // The version is read once here for the title. OnFeedbackCommand fetches the service
            // again for the email body.
            var versionProvider = DependencyService.Get<IVersionService>();
            // The subtitle is blank on iOS and a short prompt on other platforms.
            Feedback = new ActionEntryViewModel()
            {
                Title = "Feedback (v" + versionProvider.Version + ")",
                SubTitle = Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS ? "" : "Let us know what you think",
                Icon = AppIcons.Feedback,
                Command = FeedbackCommand
            };
        }

        /// <summary>
        /// UpdateState runs before the device list starts, so enabled and visible flags match the
        /// current BMS state from the first moment.
        /// </summary>
        public override void Start()
        {
            base.Start();

            UpdateState();
            DeviceListViewModel.Start();
        }

        /// <summary>
        /// Stops the device list together with the base view model. The entries keep their last
        /// values until the next Start.
        /// </summary>
        public override void Stop()
        {
            base.Stop();
            DeviceListViewModel.Stop();
        }

        /// <summary>
        /// Copies one changed BMS property into its entry, chosen by property name. Numeric entries
        /// get UpdateValue, toggles get Toggled, and option lists get the option translated from
        /// the enum. Authorization, connection and state changes rerun UpdateState instead.
        /// Property names not listed are ignored.
        /// </summary>
        protected override void OnBMSPropertyChanged(string propertyName)
        {
            switch (propertyName)
            {
                case nameof(BMS.ExpertMode):
                    ExpertMode.Toggled = BMS.ExpertMode;
                    break;
                case nameof(BMS.SolarPeakPower):
                    SolarPeakPower.UpdateValue(BMS.SolarPeakPower);
                    break;
                case nameof(BMS.InverterPeakPower):
                    InverterPeakPower.UpdateValue(BMS.InverterPeakPower);
                    break;
                case nameof(BMS.BatteryFactoryCapacity):
                    BatteryFactoryCapacity.UpdateValue(BMS.BatteryFactoryCapacity);
                    break;
                case nameof(BMS.SensorType):
                    // TranslateToOption maps the enum to the option the entry displays. The same
                    // mapping is used for chemistry and update channel and in the toast texts.
                    SensorType.SelectedOption = SensorType.TranslateToOption(BMS.SensorType);
                    break;
                case nameof(BMS.ChargeSensorInvert):
                    ChargeSensorInvert.Toggled = BMS.ChargeSensorInvert;
                    break;
                case nameof(BMS.DischargeSensorInvert):
                    DischargeSensorInvert.Toggled = BMS.DischargeSensorInvert;
                    break;
                case nameof(BMS.CriticalMode):
                    CriticalMode.Toggled = BMS.CriticalMode;
                    break;
                case nameof(BMS.UseMeasuredCapacity):
                    UseMeasuredCapacity.Toggled = BMS.UseMeasuredCapacity;
                    break;
                case nameof(BMS.SocVoltageCorrection):
                    SocVoltageCorrection.Toggled = BMS.SocVoltageCorrection;
                    break;
                case nameof(BMS.ChargeRestartPercentage):
                    ChargeRestart.UpdateValue(BMS.ChargeRestartPercentage);
                    break;
                case nameof(BMS.ChargePauseDelay):
                    ChargePauseDelay.UpdateValue(BMS.ChargePauseDelay);
                    break;
                case nameof(BMS.ChargeRestartDelay):
                    ChargeRestartDelay.UpdateValue(BMS.ChargeRestartDelay);
                    break;
                case nameof(BMS.DischargeRestartPercentage):
                    DischargeRestart.UpdateValue(BMS.DischargeRestartPercentage);
                    break;
                case nameof(BMS.DischargePauseDelay):
                    DischargePauseDelay.UpdateValue(BMS.DischargePauseDelay);
                    break;
                case nameof(BMS.DischargeRestartDelay):
                    DischargeRestartDelay.UpdateValue(BMS.DischargeRestartDelay);
                    break;
                case nameof(BMS.SyncFullTailCurrent):
                    SyncFullTailCurrent.UpdateValue(BMS.SyncFullTailCurrent);
                    break;
                case nameof(BMS.BatteryChemistry):
                    BatteryChemistry.SelectedOption = BatteryChemistry.TranslateToOption(BMS.BatteryChemistry);
                    break;
                case nameof(BMS.CustomCellParameters):
                    CustomCellParameters.Toggled = BMS.CustomCellParameters;
                    break;
                case nameof(BMS.CellVoltageLowerLimit):
                    CellVoltageLowerLimit.UpdateValue(BMS.CellVoltageLowerLimit);
                    break;
                case nameof(BMS.CellVoltageLow):
                    CellVoltageLow.UpdateValue(BMS.CellVoltageLow);
                    break;
                case nameof(BMS.CellVoltageNominal):
                    CellVoltageNominal.UpdateValue(BMS.CellVoltageNominal);
                    break;
                case nameof(BMS.BalanceVoltage):
                    CellVoltageBalance.UpdateValue(BMS.BalanceVoltage);
                    break;
                case nameof(BMS.CellVoltageUpperLimit):
                    CellVoltageUpperLimit.UpdateValue(BMS.CellVoltageUpperLimit);
                    break;
                case nameof(BMS.CellVoltageLowerLimitHysteresis):
                    CellVoltageLowerLimitHysteresis.UpdateValue(BMS.CellVoltageLowerLimitHysteresis);
                    break;
                case nameof(BMS.CellVoltageUpperLimitHysteresis):
                    CellVoltageUpperLimitHysteresis.UpdateValue(BMS.CellVoltageUpperLimitHysteresis);
                    break;
                case nameof(BMS.CellTemperatureCharge):
                    CellTemperatureChargeLimit.UpdateValue(BMS.CellTemperatureCharge);
                    break;
                case nameof(BMS.CellTemperatureDischarge):
                    CellTemperatureDischargeLimit.UpdateValue(BMS.CellTemperatureDischarge);
                    break;
                case nameof(BMS.CellTemperatureUpperLimit):
                    CellTemperatureUpperLimit.UpdateValue(BMS.CellTemperatureUpperLimit);
                    break;
                // A change to the relay set rebuilds all relay view models rather than updating
                // them one by one.
                case nameof(BMS.Relays):
                    UpdateRelays();
                    break;
                // Any of these four can change how the installed firmware compares with the
                // channel's file, so they share one recomputation of the selected channel and the
                // update entry.
                case nameof(BMS.FirmwareUpdateChannel):
                case nameof(BMS.ReleaseFirmwareFile):
                case nameof(BMS.FirmwareVersion):
                case nameof(BMS.ReleaseCandidateFirmwareFile):
                    FirmwareUpdateChannel.SelectedOption = FirmwareUpdateChannel.TranslateToOption(BMS.FirmwareUpdateChannel);
                    FirmwareFile firmwareFile;
                    // Release is also the fallback for any channel value not listed.
                    // OnFirmwareUpdateCommand picks the file the same way, so the shown status and
                    // the downloaded image agree.
                    switch (BMS.FirmwareUpdateChannel)
                    {
                        case FirmwareUpdateChannelEnum.Release:
                        default:
                            firmwareFile = BMS.ReleaseFirmwareFile;
                            break;
                        case FirmwareUpdateChannelEnum.ReleaseCandidate:
                            firmwareFile = BMS.ReleaseCandidateFirmwareFile;
                            break;
                    }
                    // Shows the update button only when the file's version is known (Major above
                    // 0) and newer than the installed one. For example, installed 3.3.0 with file
                    // 3.3.1 gives true; a file version with Major 0 gives false whatever is
                    // installed.
                    FirmwareUpdate.IsVisibleCommand = firmwareFile.FirmwareVersion.Major > 0 && firmwareFile.FirmwareVersion > BMS.FirmwareVersion;
                    FirmwareUpdate.Title = "Current version: " + (BMS.FirmwareVersion.Major > 0 ? "v" + BMS.FirmwareVersion.ToString(BMS.FirmwareVersionLength) : "-");
                    // A Major below 1 is taken to mean there is no file information. When the file
                    // is known, the two else-if branches cover installed-at-or-above and
                    // update-available, so exactly one subtitle is set.
                    if (firmwareFile.FirmwareVersion.Major < 1)
                    {
                        FirmwareUpdate.SubTitle = "Unable to check firmware update";
                    }
                    else if (BMS.FirmwareVersion >= firmwareFile.FirmwareVersion)
                    {
                        FirmwareUpdate.SubTitle = "Latest version installed.";
                    }
                    else if (firmwareFile.FirmwareVersion > BMS.FirmwareVersion)
                    {
                        FirmwareUpdate.SubTitle = "Update available: v" + firmwareFile.FirmwareVersion.ToString(BMS.FirmwareVersionLength);
                    }
                    break;

                // These three decide IsEnabled, so the whole enabled and visibility state is
                // recomputed.
                case nameof(BMS.Authorized):
                case nameof(BMS.Connected):
                case nameof(BMS.State):
                    UpdateState();
                    break;
            }
        }

        /// <summary>
        /// Gates a setting by firmware version, and only while connected. Without toVersion, the
        /// setting shows from fromVersion upward. With toVersion, it shows below toVersion and
        /// fromVersion is not compared. Example: installed 3.2.5 with fromVersion 3.3.0 gives
        /// false; installed 3.3.0 or later gives true.
        /// </summary>
        public bool IsSettingVisible(Version fromVersion, Version toVersion = null)
        {
            if (!BMS.Connected) return false;

            if (toVersion != null && BMS.FirmwareVersion >= toVersion) return false;
            if (toVersion == null && BMS.FirmwareVersion < fromVersion) return false;

            return true;
        }

        /// <summary>
        /// Recomputes IsEnabled, IsConfigurable and each entry's IsEnabled and IsVisible from BMS
        /// and Settings, then mirrors the expert and custom-parameter flags and the app toggles.
        /// Passing false for checkIsEnabled keeps the caller's IsEnabled, as the firmware update
        /// does while it holds the view busy. The same flag is handed to each relay view model.
        /// </summary>
        private void UpdateState(bool checkIsEnabled = true)
        {
            if (checkIsEnabled)
            {
                // Enabled only for an authorized, connected device that is not in the bootloader.
                IsEnabled = BMS.Authorized && BMS.Connected && BMS.State != BMSStateEnum.Bootloader;
            }
            IsConfigurable = IsEnabled && BMS.Service.CanRunCommand;


            // Equals !Connected || IsGen3OrNewer. With no connection the Gen3 layout is shown;
            // with a connection it depends on the device generation.
            bool visible = !BMS.Connected || BMS.Connected && BMS.IsGen3OrNewer;
            ExpertMode.IsEnabled = IsConfigurable;

            SolarPeakPower.IsEnabled = IsConfigurable;
            InverterPeakPower.IsEnabled = IsConfigurable;
            BatteryFactoryCapacity.IsEnabled = IsConfigurable;
            // The title follows the firmware: from Firmware3_3_0 on the value is called factory
            // capacity. The stored value and its handler are the same either way.
            BatteryFactoryCapacity.Title = BMS.FirmwareVersion >= BMS.Firmware3_3_0 ? "Battery factory capacity" : "Battery capacity";

            // Gen3 or newer devices call this value V balance, older ones V bypass. The validation
            // messages and balance alerts reuse this title, so they change with it.
            CellVoltageBalance.Title = BMS.IsGen3OrNewer ? "V balance" : "V bypass";


            // Expert-only entries combine BMS.ExpertMode with a generation check through visible,
            // or with a firmware check through IsSettingVisible.
            SensorType.IsVisible = BMS.ExpertMode && visible;
            SensorType.IsEnabled = IsConfigurable;
            // Needs expert mode and a connected device at or above Firmware3_3_0. The same gate is
            // used for several SoC, hysteresis and delay settings below.
            ChargeSensorInvert.IsVisible = BMS.ExpertMode && IsSettingVisible(BMS.Firmware3_3_0);
            ChargeSensorInvert.IsEnabled = IsConfigurable;
            DischargeSensorInvert.IsVisible = BMS.ExpertMode && IsSettingVisible(BMS.Firmware3_3_0);
            DischargeSensorInvert.IsEnabled = IsConfigurable;

            CriticalMode.IsVisible = visible;
            CriticalMode.IsEnabled = IsConfigurable;

            UseMeasuredCapacity.IsVisible = BMS.ExpertMode && IsSettingVisible(BMS.Firmware3_3_0);
            UseMeasuredCapacity.IsEnabled = IsConfigurable;

            SocVoltageCorrection.IsVisible = BMS.ExpertMode && IsSettingVisible(BMS.Firmware3_3_0);
            SocVoltageCorrection.IsEnabled = IsConfigurable;

            ChangeName.IsVisible = IsSettingVisible(BMS.Firmware3_3_0);
            ChangeName.IsEnabled = IsConfigurable;

            ChangePin.IsEnabled = IsConfigurable;
            ClearEnergyCounters.IsEnabled = IsConfigurable;

            Gen3SettingsVisible = visible;
            // Local copy of the custom-parameter flag. The threshold and temperature entries are
            // visible only when it is true.
            bool customParams = BMS.CustomCellParameters;

            BatteryChemistry.IsEnabled = IsConfigurable;
            BatteryChemistry.IsVisible = BMS.IsGen3OrNewer;
            BatteryChemistry.Title = BMS.FirmwareVersion >= BMS.Firmware3_3_0 ? "Battery chemistry" : "Battery preset";

            CustomCellParameters.IsEnabled = IsConfigurable;
            CustomCellParameters.IsVisible = BMS.IsGen3OrNewer;

            CellVoltageLowerLimit.IsEnabled = IsConfigurable;
            CellVoltageLowerLimit.IsVisible = customParams;

            CellVoltageUpperLimit.IsEnabled = IsConfigurable;
            CellVoltageUpperLimit.IsVisible = customParams;

            CellVoltageLow.IsEnabled = IsConfigurable;
            CellVoltageLow.IsVisible = customParams && IsSettingVisible(BMS.Firmware3_3_0);

            CellVoltageNominal.IsEnabled = IsConfigurable;
            // Nominal voltage is user-editable only for the Other chemistry, which has no preset
            // to supply it.
            CellVoltageNominal.IsVisible = customParams && IsSettingVisible(BMS.Firmware3_3_0) && BMS.BatteryChemistry == BatteryChemistryEnum.Other;

            CellVoltageBalance.IsEnabled = IsConfigurable;
            CellVoltageBalance.IsVisible = customParams || BMS.CustomCellParameters;

            CellTemperatureChargeLimit.IsEnabled = IsConfigurable;
            CellTemperatureChargeLimit.IsVisible = customParams;
            CellTemperatureChargeLimit.Title = BMS.FirmwareVersion >= BMS.Firmware3_2_0 ? "T min charge" : "T min";

            CellTemperatureDischargeLimit.IsEnabled = IsConfigurable;
            // The discharge temperature limit needs Gen3 or newer and Firmware3_2_0 or later. On
            // older firmware the charge entry is titled T min and stands alone.
            CellTemperatureDischargeLimit.IsVisible = BMS.IsGen3OrNewer && customParams && BMS.FirmwareVersion >= BMS.Firmware3_2_0;

            CellTemperatureUpperLimit.IsEnabled = IsConfigurable;
            CellTemperatureUpperLimit.IsVisible = customParams;

            CellVoltageLowerLimitHysteresis.IsVisible = BMS.ExpertMode && IsSettingVisible(BMS.Firmware3_3_0);
            CellVoltageLowerLimitHysteresis.IsEnabled = IsConfigurable;
            CellVoltageUpperLimitHysteresis.IsVisible = BMS.ExpertMode && IsSettingVisible(BMS.Firmware3_3_0);
            CellVoltageUpperLimitHysteresis.IsEnabled = IsConfigurable;

            ChargeRestart.IsEnabled = IsConfigurable;

            ChargePauseDelay.IsVisible = BMS.ExpertMode && IsSettingVisible(BMS.Firmware3_3_0);
            ChargePauseDelay.IsEnabled = IsConfigurable;

            ChargeRestartDelay.IsVisible = BMS.ExpertMode && IsSettingVisible(BMS.Firmware3_3_0);
            ChargeRestartDelay.IsEnabled = IsConfigurable;

            DischargePauseDelay.IsVisible = BMS.ExpertMode && IsSettingVisible(BMS.Firmware3_3_0);
            DischargePauseDelay.IsEnabled = IsConfigurable;

            DischargeRestartDelay.IsVisible = BMS.ExpertMode && IsSettingVisible(BMS.Firmware3_3_0);
            DischargeRestartDelay.IsEnabled = IsConfigurable;

            DischargeRestart.IsEnabled = IsConfigurable;

            // Sync full tail current has the highest firmware gate in this method, Firmware3_3_3.
            SyncFullTailCurrent.IsVisible = BMS.ExpertMode && IsSettingVisible(BMS.Firmware3_3_3);
            SyncFullTailCurrent.IsEnabled = IsConfigurable;

            foreach (var relay in Relays)
            {
                // Each relay view model applies its own rules with the same checkIsEnabled flag.
                relay.UpdateState(checkIsEnabled);
            }

            // The channel and update entries follow IsConfigurable, with an extra alternative for
            // a connected device in the bootloader that also requires IsEnabled.
            FirmwareUpdateChannel.IsVisible = BMS.ExpertMode && (IsConfigurable || BMS.Connected && BMS.State == BMSStateEnum.Bootloader && IsEnabled);
            FirmwareUpdateChannel.IsEnabled = IsConfigurable || BMS.Connected && BMS.State == BMSStateEnum.Bootloader && IsEnabled;
            FirmwareUpdate.IsEnabled = IsConfigurable || BMS.Connected && BMS.State == BMSStateEnum.Bootloader && IsEnabled;

            // Exposes the two mode flags as view model properties for bindings that do not go
            // through an entry.
            IsInExpertMode = BMS.ExpertMode;
            HasCustomCellParameters = BMS.CustomCellParameters;

            // Re-read from Settings on every update, so these toggles match the stored preference.
            PreventLock.Toggled = Settings.PreventLock;

            ShowSimulator.Toggled = Settings.ShowSimulator;
        }
        #endregion

        #region Commands
        /// <summary>
        /// Lazily created on first read, like every command property below. Connecting is left
        /// entirely to AppViewModel.
        /// </summary>
        public Command<_123Connection.Device> SelectDeviceCommand => _selectDeviceCommand ?? (_selectDeviceCommand = new Command<_123Connection.Device>(OnSelectDeviceCommand));
        private void OnSelectDeviceCommand(_123Connection.Device device)
        {
            AppViewModel.ConnectDevice(device);
        }

        public Command RestartDiscoveringCommand => _restartDiscovering ?? (_restartDiscovering = new Command(OnRestartDiscoveringCommand));
        private void OnRestartDiscoveringCommand()
        {
            AppViewModel.RestartDiscovering();
        }

        public BooleanEntryViewModel ExpertMode { get; set; }

        public Command<bool> ExpertModeCommand => _expertModeCommand ?? (_expertModeCommand = new Command<bool>(OnExpertModeCommand));
        /// <summary>
        /// Changes the expert flag on the model with no service call. UpdateState then runs because
        /// many entries' visibility depends on it.
        /// </summary>
        private void OnExpertModeCommand(bool enable)
        {
            BMS.ExpertMode = enable;
            UpdateState();
        }

        public DoubleEntryViewModel SolarPeakPower { get; set; }

        public Command<UpdateSettingEventArgs<double>> SolarPeakPowerCommand => _solarPeakPowerCommand ?? (_solarPeakPowerCommand = new Command<UpdateSettingEventArgs<double>>(OnSolarPeakPowerCommand));
        /// <summary>
        /// Edited events carry UpdateSettingEventArgs typed as EventArgs. Execute passes them on as
        /// the command parameter, so the handler gets the entry's new and old value, error and
        /// format.
        /// </summary>
        private void OnSolarPeakPowerEditedEvent(object sender, EventArgs e)
        {
            SolarPeakPowerCommand.Execute(e);
        }

        /// <summary>
        /// Order: check the connection, take the value, stop on an entry error, skip an unchanged
        /// value, StopData, write, update the model on success, StartData, re-enable. Example: 2.5
        /// kW becomes 2500 model units before the write.
        /// </summary>
        private async void OnSolarPeakPowerCommand(UpdateSettingEventArgs<double> args)
        {
            if (!BMS.Connected) return;

            // Stays Double.MinValue unless the entry supplied a value.
            var wantedValue = Double.MinValue;
            if (args.NewValue.HasValue)
            {
                wantedValue = args.NewValue.Value;
            }

            // An error set by the entry aborts before any device traffic. The user gets a toast
            // and nothing changes.
            if (!String.IsNullOrEmpty(args.Error))
            {
                _notificationService.ShowToast(args.Error);
                return;
            }

            // The cast truncates toward zero: an entry of 2.5004 kW gives 2500.4, stored as 2500.
            var modelValue = (int)(wantedValue * args.DivideBy);
            // Unchanged values are not written, which avoids a StopData/StartData cycle with the
            // device.
            if (BMS.SolarPeakPower == modelValue)
            {
                return;
            }

            // Set before the first await and cleared at the end, so the view model reads as busy
            // for the whole round trip.
            IsEnabled = false;

            // Streaming is paused before the write. If pausing fails, the write is skipped and the
            // failure is reported like a write failure.
            var exception = await BMS.Service.StopData();
            if (exception == null)
            {
                // Sent as two bytes under the two codes, in steps of BMS.WattStep. Integer
                // division drops any remainder, so 2550 with a step of 100 sends 25.
                exception = await BMS.Service.WriteTwoBytes(modelValue / BMS.WattStep, "010", "011");
            }
            if (exception != null)
            {
                _log.Error("Exception writing solar peak power: " + wantedValue, exception);
                await AppViewModel.AlertAsync("Error updating solar peak power", "Could not update solar peak power: " + exception.Message, "OK");
            }
            else
            {
                // The model is updated only after a successful write. A failed write leaves
                // BMS.SolarPeakPower at its old value.
                BMS.SolarPeakPower = modelValue;
                _notificationService.ShowToast("Saved solar peak power " + wantedValue.ToString(args.StringFormat));
            }

            // Runs after success and failure alike, so streaming resumes whether or not the write
            // went through.
            await BMS.Service.StartData();

            IsEnabled = true;
        }

        public DoubleEntryViewModel InverterPeakPower { get; set; }

        public Command<UpdateSettingEventArgs<double>> InverterPeakPowerCommand => _inverterPeakPowerCommand ?? (_inverterPeakPowerCommand = new Command<UpdateSettingEventArgs<double>>(OnInverterPeakPowerCommand));
        private void OnInverterPeakPowerEditedEvent(object sender, EventArgs e)
        {
            InverterPeakPowerCommand.Execute(e);
        }

        /// <summary>
        /// Same flow and scaling as the solar handler, with its own write codes and messages.
        /// </summary>
        private async void OnInverterPeakPowerCommand(UpdateSettingEventArgs<double> args)
        {
            if (!BMS.Connected) return;

            var wantedValue = Double.MinValue;
            if (args.NewValue.HasValue)
            {
                wantedValue = args.NewValue.Value;
            }

            if (!String.IsNullOrEmpty(args.Error))
            {
                _notificationService.ShowToast(args.Error);
                return;
            }

            var modelValue = (int)(wantedValue * args.DivideBy);
            if (BMS.InverterPeakPower == modelValue)
            {
                return;
            }

            IsEnabled = false;

            var exception = await BMS.Service.StopData();
            if (exception == null)
            {
                // Uses BMS.WattStep like the solar value, with integer division.
                exception = await BMS.Service.WriteTwoBytes(modelValue / BMS.WattStep, "020", "021");
            }
            if (exception != null)
            {
                _log.Error("Exception writing inverter peak power: " + wantedValue, exception);
                await AppViewModel.AlertAsync("Error inverter peak power", "Could not update inverter peak power: " + exception.Message, "OK");
            }
            else
            {
                BMS.InverterPeakPower = modelValue;
                _notificationService.ShowToast("Saved inverter peak power " + wantedValue.ToString(args.StringFormat));
            }

            await BMS.Service.StartData();

            IsEnabled = true;
        }

        public DoubleEntryViewModel BatteryFactoryCapacity { get; set; }

        public Command<UpdateSettingEventArgs<double>> BatteryFactoryCapacityCommand => _batteryFactoryCapacity ?? (_batteryFactoryCapacity = new Command<UpdateSettingEventArgs<double>>(OnBatteryFactoryCapacityCommand));
        private void OnBatteryCapacityEditedEvent(object sender, EventArgs e)
        {
            BatteryFactoryCapacityCommand.Execute(e);
        }

        /// <summary>
        /// Same flow as the power handlers, but the value is divided by BMS.WattHourStep for the
        /// write.
        /// </summary>
        private async void OnBatteryFactoryCapacityCommand(UpdateSettingEventArgs<double> args)
        {
            if (!BMS.Connected) return;

            var wantedValue = Double.MinValue;
            if (args.NewValue.HasValue)
            {
                wantedValue = args.NewValue.Value;
            }

            if (!String.IsNullOrEmpty(args.Error))
            {
                _notificationService.ShowToast(args.Error);
                return;
            }

            var modelValue = (int)(wantedValue * args.DivideBy);
            if (BMS.BatteryFactoryCapacity == modelValue)
            {
                return;
            }

            IsEnabled = false;

            var exception = await BMS.Service.StopData();
            if (exception == null)
            {
                // Example: 12.5 kWh is 12500 model units, divided by WattHourStep with the
                // remainder dropped.
                exception = await BMS.Service.WriteTwoBytes(modelValue / BMS.WattHourStep, "030", "031");
            }
            if (exception != null)
            {
                _log.Error("Exception writing battery factory capacity: " + wantedValue, exception);
                await AppViewModel.AlertAsync("Error updating battery factory capacity", "Could not update battery factory capacity: " + exception.Message, "OK");
            }
            else
            {
                BMS.BatteryFactoryCapacity = modelValue;
                _notificationService.ShowToast("Saved battery factory capacity " + wantedValue.ToString(args.StringFormat));
            }

            await BMS.Service.StartData();

            IsEnabled = true;
        }

        public SensorTypeEntryViewModel SensorType { get; set; }
        public Command<SensorTypeEnum> SensorTypeCommand => _sensorTypeCommand ?? (_sensorTypeCommand = new Command<SensorTypeEnum>(OnSensorTypeCommand));
        /// <summary>
        /// No unchanged-value check here, so selecting the current sensor type again still performs
        /// the write cycle.
        /// </summary>
        private async void OnSensorTypeCommand(SensorTypeEnum sensorType)
        {
            if (!BMS.Connected) return;

            IsEnabled = false;

            // Same stop, write, restart cycle as the numeric settings. On failure the alert shows
            // a fixed text without the exception.
            Exception exception = await BMS.Service.StopData();
            if (exception == null)
                exception = await BMS.Service.SensorType(sensorType);

            if (exception != null)
            {
                await AppViewModel.AlertAsync("Error", "Error switching sensor type", "OK");
            }
            else
            {
                BMS.SensorType = sensorType;
                _notificationService.ShowToast("Switched sensor type '" + SensorType.TranslateToOption(sensorType) + "'");
            }

            await BMS.Service.StartData();

            IsEnabled = true;
        }

        public BooleanEntryViewModel ChargeSensorInvert { get; set; }
        public Command<bool> ChargeSensorInvertCommand => _chargeSensorInvertCommand ?? (_chargeSensorInvertCommand = new Command<bool>(OnChargeSensorInvertCommand));
        /// <summary>
        /// Returns before any service call when the model already matches. If setting Toggled from
        /// OnBMSPropertyChanged invokes this command again, no write follows.
        /// </summary>
        private async void OnChargeSensorInvertCommand(bool enable)
        {
            // This guard is the only early return, and it comes before IsEnabled is touched, so a
            // matching value leaves the busy flag alone.
            if (BMS.ChargeSensorInvert == enable) return;

            _log.Trace("OnChargeSensorInvertCommand: " + enable);

            IsEnabled = false;
            Exception exception = await BMS.Service.StopData();
            if (exception == null)
                exception = await BMS.Service.ChargeSensorInvert(enable);

            if (exception != null)
            {
                await AppViewModel.AlertAsync("Error", "Error switching charge sensor invert: " + (enable ? "on" : "off"), "OK");
            }
            else
            {
                BMS.ChargeSensorInvert = enable;
                _notificationService.ShowToast("Inverted charge sensor " + (enable ? "on" : "off"));
            }

            await BMS.Service.StartData();

            IsEnabled = true;
        }

        public BooleanEntryViewModel DischargeSensorInvert { get; set; }
        public Command<bool> DischargeSensorInvertCommand => _dischargeSensorInvertCommand ?? (_dischargeSensorInvertCommand = new Command<bool>(OnDischargeSensorInvertCommand));
        private async void OnDischargeSensorInvertCommand(bool enable)
        {
            if (BMS.DischargeSensorInvert == enable) return;

            _log.Trace("OnDischargeSensorInvertCommand: " + enable);

            IsEnabled = false;
            Exception exception = await BMS.Service.StopData();
            if (exception == null)
                exception = await BMS.Service.DischargeSensorInvert(enable);

            if (exception != null)
            {
                await AppViewModel.AlertAsync("Error", "Error switching discharge sensor invert: " + (enable ? "on" : "off"), "OK");
            }
            else
            {
                BMS.DischargeSensorInvert = enable;
                _notificationService.ShowToast("Inverted discharge sensor " + (enable ? "on" : "off"));
            }

            await BMS.Service.StartData();

            IsEnabled = true;
        }

        public BooleanEntryViewModel CriticalMode { get; set; }
        public Command<bool> CriticalModeCommand => _criticalModeCommand ?? (_criticalModeCommand = new Command<bool>(OnCriticalModeCommand));
        /// <summary>
        /// Same guarded toggle flow as the sensor invert handlers, writing through
        /// BMS.Service.CriticalMode.
        /// </summary>
        private async void OnCriticalModeCommand(bool enable)
        {
            if (BMS.CriticalMode == enable) return;

            _log.Trace("OnCriticalModeCommand: " + enable);

            IsEnabled = false;
            Exception exception = await BMS.Service.StopData();
            if (exception == null)
                exception = await BMS.Service.CriticalMode(enable);

            if (exception != null)
            {
                await AppViewModel.AlertAsync("Error", "Error switching critical mode: " + (enable ? "on" : "off"), "OK");
            }
            else
            {
                BMS.CriticalMode = enable;
                _notificationService.ShowToast("Switched critical mode " + (enable ? "on" : "off"));
            }

            await BMS.Service.StartData();

            IsEnabled = true;
        }

        public BooleanEntryViewModel UseMeasuredCapacity { get; set; }
        public Command<bool> UseMeasuredCapacityCommand => _useMeasuredCapacityCommand ?? (_useMeasuredCapacityCommand = new Command<bool>(OnUseMeasuredCapacityCommand));
        /// <summary>
        /// Same guarded toggle flow. The flag decides whether SoC uses the measured capacity, and
        /// only the service call and texts differ.
        /// </summary>
        private async void OnUseMeasuredCapacityCommand(bool enable)
        {
            if (BMS.UseMeasuredCapacity == enable) return;

            _log.Trace("OnUseMeasuredCapacityCommand: " + enable);

            IsEnabled = false;
            Exception exception = await BMS.Service.StopData();
            if (exception == null)
                exception = await BMS.Service.UseMeasuredCapacity(enable);

            if (exception != null)
            {
                await AppViewModel.AlertAsync("Error", "Error switching use measured capacity: " + (enable ? "on" : "off"), "OK");
            }
            else
            {
                BMS.UseMeasuredCapacity = enable;
                _notificationService.ShowToast("Switched used measured capacity " + (enable ? "on" : "off"));
            }

            await BMS.Service.StartData();

            IsEnabled = true;
        }

        public BooleanEntryViewModel SocVoltageCorrection { get; set; }
        public Command<bool> SocVoltageCorrectionCommand => _socVoltageCorrectionCommand ?? (_socVoltageCorrectionCommand = new Command<bool>(OnSocVoltageCorrectionCommand));
        /// <summary>
        /// Same guarded toggle flow for the SoC voltage correction flag.
        /// </summary>
        private async void OnSocVoltageCorrectionCommand(bool enable)
        {
            if (BMS.SocVoltageCorrection == enable) return;

            _log.Trace("OnSocVoltageCorrectionCommand: " + enable);

            IsEnabled = false;
            Exception exception = await BMS.Service.StopData();
            if (exception == null)
                exception = await BMS.Service.SocVoltageCorrection(enable);

            if (exception != null)
            {
                await AppViewModel.AlertAsync("Error", "Error switching soc voltage correction: " + (enable ? "on" : "off"), "OK");
            }
            else
            {
                BMS.SocVoltageCorrection = enable;
                _notificationService.ShowToast("Switched soc voltage correction " + (enable ? "on" : "off"));
            }

            await BMS.Service.StartData();

            IsEnabled = true;
        }

        public ActionEntryViewModel ChangeName { get; set; }
        public Command ChangeNameCommand => _changeNameCommand ?? (_changeNameCommand = new Command(OnChangeNameCommand));
        /// <summary>
        /// Pauses streaming before showing the dialog, so it stays stopped for the whole edit. If
        /// pausing fails, streaming resumes and the method returns without asking.
        /// </summary>
        private async void OnChangeNameCommand()
        {
            if (!BMS.Connected) return;

            IsEnabled = false;
            var exception = await BMS.Service.StopData();
            if (exception != null)
            {
                await BMS.Service.StartData();
                IsEnabled = true;
                return;
            }

            // The dialog limits input to 12 characters. The checks below still reject an empty
            // name and any character outside the allowed set.
            var result = await AppViewModel.DisplayTextInputAsync("Change name", "Please enter a new name (1 - 12 characters)", "Name", 12, false, "Change", "Cancel");
            if (result.Ok)
            {
                var count = result.Input1.Length;
                // alphanumeric and \ [ , - , _ , *, !, @, #, &, / ]
                var re = new System.Text.RegularExpressions.Regex(@"^[a-zA-Z0-9\\ ,\-_\*!@#&/]*$");
                // Example: 'Pack_01' passes both checks; an empty name fails the length check;
                // 'Pack.1' fails the pattern because '.' is not in the set.
                if (count > 12 || count == 0)
                {
                    await AppViewModel.AlertAsync("Incorrect name length", "Name length must be between 1 and 12 characters", "OK");
                }
                else if (!re.IsMatch(result.Input1))
                {
                    await AppViewModel.AlertAsync("Illegal name", "New name contains illegal characters. The following are accepted: [A-Z][a-z][0-9][!, @#%&\\/]", "OK");
                }
                else
                {
                    // Reset here so SetName starts counting at 1 for this name.
                    _nrCommandAttempts = 0;
                    await SetName(result.Input1);
                }
            }
            await BMS.Service.StartData();

            IsEnabled = true;
        }
        /// <summary>
        /// Tries BMS.Service.SetName up to 4 times, calling itself after each failure and sharing
        /// _nrCommandAttempts. On the fifth call it gives up: it hides the overlay, resumes data,
        /// re-enables and alerts. On success it stores the name on the local device record.
        /// Example: three failures then a success use attempts 1–4 and end with the toast.
        /// </summary>
        private async Task SetName(string name)
        {
            _nrCommandAttempts++;
            if (_nrCommandAttempts > 4)
            {
                _notificationService.HideOverlay(true);
                await BMS.Service.StartData();
                IsEnabled = true;
                await AppViewModel.AlertAsync("Failure writing name", "The name could not be written", "OK");
                return;
            }

            // The overlay stays up across retries and is hidden only on success or when giving up.
            _notificationService.ShowOverlay("Updating name...", true);

            var exception = await BMS.Service.SetName(name);
            if (exception == null)
            {
                _log.Trace("Successfully written new name");
                // The local description is updated only after the device accepted the name.
                BMS.Device.Description = name;
                _notificationService.ShowToast("Saved new name");
                _notificationService.HideOverlay(true);
            }
            else
            {
                await SetName(name);
            }
        }

        public ActionEntryViewModel ChangePin { get; set; }
        public Command ChangePinCommand => _changePinCommand ?? (_changePinCommand = new Command(OnChangePinCommand));
        /// <summary>
        /// Same pause-before-dialog pattern as ChangeName. The dialog asks for the PIN twice; the
        /// first failing check shows its alert, and WritePIN runs only when both inputs match and
        /// are four digits.
        /// </summary>
        private async void OnChangePinCommand()
        {
            if (!BMS.Connected) return;

            IsEnabled = false;
            var exception = await BMS.Service.StopData();
            if (exception != null)
            {
                await BMS.Service.StartData();
                IsEnabled = true;
                return;
            }

            var result = await AppViewModel.DisplaySetPINAsync("Alter PIN", "Please enter new PIN", "Change", "Cancel");
            if (result.Ok)
            {
                // Checks run in this order and only the first failure alerts. Example: '1234' and
                // '1243' report a mismatch; '12a4' twice reports non-digits; '1234' twice passes.
                if (result.Input1 != result.Input2)
                {
                    await AppViewModel.AlertAsync("PIN unequal", "Please enter equal PIN numbers", "OK");
                }
                else if (result.Input1.Length != 4)
                {
                    await AppViewModel.AlertAsync("PIN must be 4 numbers", "Please enter 4 numbers in a PIN", "OK");
                }
                else if (!result.Input1.All(char.IsDigit))
                {
                    await AppViewModel.AlertAsync("PIN numbers only", "Please enter only numbers in a PIN", "OK");
                }
                // Repeats the three conditions, so only a fully valid PIN reaches WritePIN.
                if (result.Input1 == result.Input2 && result.Input1.Length == 4)
                {
                    if (result.Input1.All(char.IsDigit))
                    {
                        _nrCommandAttempts = 0;
                        await WritePIN(result.Input1);
                    }
                }
            }
            await BMS.Service.StartData();

            IsEnabled = true;
        }

        /// <summary>
        /// Writes the PIN and reads it back. It accepts only when both calls succeed and BMS.PIN
        /// equals the requested value; otherwise it calls itself, up to 4 attempts through
        /// _nrCommandAttempts. The pending PIN stays in Settings.NewPIN during the attempts and is
        /// cleared on success.
        /// </summary>
        private async Task WritePIN(string pin)
        {
            _nrCommandAttempts++;
            if (_nrCommandAttempts > 4)
            {
                _notificationService.HideOverlay(true);
                await BMS.Service.StartData();
                IsEnabled = true;
                await AppViewModel.AlertAsync("Failure writing PIN", "The PIN could not be written", "OK");
                return;
            }

            _notificationService.ShowOverlay("Updating PIN...", true);

            // Stored before the write so the read-back can be compared against it, and so the
            // retries reuse it.
            Settings.NewPIN = pin;
            var exception = await BMS.Service.StoreNewPIN(pin);
            // The read-back runs even when the store failed. Either exception leads to a retry.
            var readException = await BMS.Service.ReadPIN();
            if (exception == null && readException == null)
            {
                if (BMS.PIN == Settings.NewPIN)
                {
                    _log.Trace("Successfully written new PIN");
                    Settings.NewPIN = "";
                    // Keyed by BMS.SerialNumber with the PIN just confirmed by the read-back.
                    AuthorizedDevices.AddOrUpdateAuthorizedDevice(BMS.SerialNumber, BMS.PIN); // so after successfull alter pin, you can check back!
                    _notificationService.ShowToast("Saved new PIN");
                    _notificationService.HideOverlay(true);
                }
                else
                {
                    // Retries with the pending PIN from Settings, which matches the pin parameter
                    // here.
                    await WritePIN(Settings.NewPIN);
                }
            }
            else
            {
                await WritePIN(Settings.NewPIN);
            }
        }

        public ActionEntryViewModel ClearEnergyCounters { get; set; }

        public Command ClearEnergyCountersCommand => _clearEnergyCountersCommand ?? (_clearEnergyCountersCommand = new Command(OnClearEnergyCountersCommand));
        /// <summary>
        /// Asks for confirmation before touching the device. Cancel leaves IsEnabled and streaming
        /// as they were.
        /// </summary>
        private async void OnClearEnergyCountersCommand()
        {
            if (!BMS.Connected) return;

            var result = await AppViewModel.AlertAsync("Clear energy counters", "Are you sure you want to clear the energy counters? This will erase all energy totals and battery cycles.", "Clear", "Cancel");
            if (result.Ok)
            {
                IsEnabled = false;
                // The overlay covers the whole clear. Both the failure and success paths hide it
                // before data resumes.
                AppViewModel.UpdateOverlay("Clearing energy counters...", true, true);
                var exception = await BMS.Service.StopData();
                if (exception == null)
                    exception = await BMS.Service.ClearEnergyCounters();
                if (exception != null)
                {
                    _notificationService.HideOverlay(true);
                    await AppViewModel.AlertAsync("Clear energy counters failed", "Failed to clear energy counters: " + exception.Message, "OK");
                }
                else
                {
                    // Settings are reread after the clear so the model picks up the device's
                    // values.
                    await BMS.Service.ReadSettings();
                    _notificationService.HideOverlay(true);
                }
                await BMS.Service.StartData();

                IsEnabled = true;
            }
        }

        /// <summary>
        /// Rebuilds Relays from BMS.Relays. The old view models first lose their Relay reference,
        /// then a view model is created for each relay with HasSettings, in ascending Nr order.
        /// Example: relays numbered 3, 1 and 2, where 2 has no settings, give view models for 1
        /// then 3.
        /// </summary>
        private void UpdateRelays()
        {
            foreach (var relayVm in Relays)
            {
                relayVm.Relay = null;
            }
            Relays.Clear();

            List<Relay> relays = new List<Relay>();
            // Only the values are used; the dictionary keys are ignored and the order comes from
            // Nr.
            foreach (KeyValuePair<int, Relay> relay in BMS.Relays)
            {
                relays.Add(relay.Value);
            }
            //sort by number
            relays = relays.OrderBy(x => x.Nr).ToList();



            foreach (Relay relay in relays)
            {
                if (relay.HasSettings)
                {
                    // Each relay view model is given this instance and its relay.
                    var vm = new RelaySettingsViewModel(AppViewModel, this, relay);
                    Relays.Add(vm);
                }
            }

            // Raises a change for the Relays property itself, on top of the collection's own
            // notifications.
            OnPropertyChanged(nameof(Relays));
        }

        /// <summary>
        /// Writes a chemistry's preset to the device: the voltage and temperature limits on any
        /// firmware, plus the chemistry and the low and nominal voltages on Firmware3_3_0 or later.
        /// It then rereads settings and resumes data whatever the outcome, and reports the error or
        /// success. On success it warns when the hardware balance voltage differs from the preset.
        /// Being async void, callers continue at its first await and cannot wait for it.
        /// </summary>
        public async void SetChemistryDefaultParameters(BatteryChemistryEnum chemistry)
        {
            // change preset
            BatteryParametersPreset profile = BatteryParametersPreset.GetPreset(chemistry);
            if (profile == null)
            {
                // no chemistry selected
                return;
            }

            // Cleared before the first await and set again only at the very end, after the alerts.
            IsEnabled = false;

            // The first write that fails stops the rest, and the chemistry is then kept.
            var exception = await BMS.Service.StopData();

            // change battery parameters
            exception = exception ?? await BMS.Service.CellVoltageLowerLimit(profile.CellVoltageLowerLimit);
            exception = exception ?? await BMS.Service.CellVoltageUpperLimit(profile.CellVoltageUpperLimit);
            exception = exception ?? await BMS.Service.CellTemperatureChargeLimit(profile.CellTemperatureCharge);
            exception = exception ?? await BMS.Service.CellTemperatureDischargeLimit(profile.CellTemperatureDischarge);
            exception = exception ?? await BMS.Service.CellTemperatureUpperLimit(profile.CellTemperatureUpperLimit);

            // Below Firmware3_3_0 only the five writes above are sent. The chemistry is still
            // recorded in the model on success.
            if (BMS.FirmwareVersion >= BMS.Firmware3_3_0)
            {
                exception = exception ?? await BMS.Service.BatteryChemistry(chemistry);
                exception = exception ?? await BMS.Service.CellVoltageLow(profile.CellVoltageLow);
                exception = exception ?? await BMS.Service.CellVoltageNominal(profile.CellVoltageNominal);
            }
            if (exception == null)
            {
                BMS.BatteryChemistry = chemistry;
            }

            // Reread after both success and failure so the model matches whatever the device now
            // holds.
            await BMS.Service.ReadSettings();
            await BMS.Service.StartData();

            if (exception != null)
            {
                await AppViewModel.AlertAsync("Error", "Error switching battery chemistry: " + exception.Message, "OK");
            }
            else
            {
                // The balance voltage is compared, not written, since CellVoltageBalance is not
                // editable here. NearlyEquals avoids reporting tiny floating-point differences.
                if (!BMS.BalanceVoltage.NearlyEquals(profile.BalanceVoltage))
                {
                    await AppViewModel.AlertAsync($"{CellVoltageBalance.Title} not correct", $"Please set the {CellVoltageBalance.Title} to {profile.BalanceVoltage:0.00} V. You can change the {CellVoltageBalance.Title} with the dipswitches on the Begin Board.", "OK");
                }

                _notificationService.ShowToast($"Switched to {BatteryChemistry.TranslateToOption(chemistry)} with standard settings");
            }

            IsEnabled = true;
        }

        public BatteryChemistryEntryViewModel BatteryChemistry { get; set; }
        public Command<BatteryChemistryEnum> BatteryChemistryCommand => _batteryChemistryCommand ?? (_batteryChemistryCommand = new Command<BatteryChemistryEnum>(OnBatteryChemistryCommand));
        /// <summary>
        /// Other is applied locally only. It turns on custom parameters, records the chemistry in
        /// the model without a device write, refreshes the threshold and temperature entries from
        /// the model and reruns UpdateState. Any other chemistry needs confirmation and then
        /// SetChemistryDefaultParameters.
        /// </summary>
        private async void OnBatteryChemistryCommand(BatteryChemistryEnum chemistry)
        {
            if (!BMS.Connected) return;

            // Selecting the current chemistry again does nothing.
            if (chemistry == BMS.BatteryChemistry) return;

            // Custom parameters are switched on because Other has no preset to fall back to.
            // OnCustomCellParametersCommand later refuses to turn them off for this chemistry.
            if (chemistry == BatteryChemistryEnum.Other)
            {
                // set custom parameters
                BMS.CustomCellParameters = true;
            }

            if (chemistry == BatteryChemistryEnum.Other)
            {
                // switch to other chemistry
                BMS.BatteryChemistry = chemistry;
                // notify changes
                CellVoltageLowerLimit.UpdateValue(BMS.CellVoltageLowerLimit);
                // The entries are refilled from the model, since no property change is raised for
                // values that stayed the same.
                CellVoltageLow.UpdateValue(BMS.CellVoltageLow);
                CellVoltageBalance.UpdateValue(BMS.BalanceVoltage);
                CellVoltageUpperLimit.UpdateValue(BMS.CellVoltageUpperLimit);
                CellTemperatureChargeLimit.UpdateValue(BMS.CellTemperatureCharge);
                CellTemperatureDischargeLimit.UpdateValue(BMS.CellTemperatureDischarge);
                CellTemperatureUpperLimit.UpdateValue(BMS.CellTemperatureUpperLimit);
                UpdateState();
                _notificationService.ShowToast($"Switched to {BatteryChemistry.TranslateToOption(chemistry)} chemistry");
                return;
            }

            var result = await AppViewModel.AlertAsync("Switch chemistry", "Changing chemistry will update settings in your BMS, continue?", "Change", "Cancel");
            if (!result.Ok)
            {
                // user pressed cancel
                return;
            }

            // Not awaited. UpdateState below runs once the preset method reaches its first await,
            // before its writes finish.
            SetChemistryDefaultParameters(chemistry);
            UpdateState();
        }

        public BooleanEntryViewModel CustomCellParameters { get; set; }
        public Command<bool> CustomCellParametersCommand => _customCellParametersCommand ?? (_customCellParametersCommand = new Command<bool>(OnCustomCellParametersCommand));
        /// <summary>
        /// Turning custom parameters off is refused for Other and Unknown, which have no preset.
        /// Otherwise, if the current values do not match the chemistry's preset as found by
        /// MatchProfile, the user must confirm and the preset is written. The flag itself lives
        /// only in the model; it is set last and followed by UpdateState.
        /// </summary>
        private async void OnCustomCellParametersCommand(bool enable)
        {
            if (!enable)
            {
                if (BMS.BatteryChemistry == BatteryChemistryEnum.Other || BMS.BatteryChemistry == BatteryChemistryEnum.Unknown)
                {
                    // Toggled is driven to false and back to true to put the switch back on.
                    CustomCellParameters.Toggled = false;
                    CustomCellParameters.Toggled = true;
                    _notificationService.ShowToast("Cannot turn \"Custom parameters\" off when selected battery chemistry does not have default parameters.");
                    return;
                }
            }

            // If MatchProfile finds the values already equal to the chemistry's preset, the flag
            // is cleared without any write or prompt.
            if (!enable && BatteryParametersPreset.MatchProfile(BMS, BMS.FirmwareVersion) != BMS.BatteryChemistry)
            {
                var result = await AppViewModel.AlertAsync("Disable custom parameters", "Disabling this will set the BMS parameters to default values, continue?", "Change", "Cancel");
                if (!result.Ok)
                {
                    // user pressed cancel, revert selection
                    CustomCellParameters.Toggled = false;
                    CustomCellParameters.Toggled = true;
                    return;
                }
                // Not awaited, so the flag below changes right away while the preset writes are
                // still running.
                SetChemistryDefaultParameters(BMS.BatteryChemistry);
            }

            // Reached when switching on, and when switching off after a match or a confirmed
            // preset write.
            BMS.CustomCellParameters = enable;
            UpdateState();
        }

        public DoubleEntryViewModel CellVoltageLowerLimit { get; set; }
        public Command<UpdateSettingEventArgs<double>> CellVoltageLowerLimitCommand => _setMinVoltage ?? (_setMinVoltage = new Command<UpdateSettingEventArgs<double>>(OnSetCellVoltageLowerLimitCommand));
        private void OnCellVoltageLowerLimitEditedEvent(object sender, EventArgs e)
        {
            CellVoltageLowerLimitCommand.Execute(e);
        }

        /// <summary>
        /// Adds two ordering rules before the common write flow: the value must be below the upper
        /// limit and below the balance voltage. Both checks run and the later one overwrites
        /// args.Error. With 4.0 entered, an upper limit of 3.6 and a balance of 3.5, only the
        /// balance message appears.
        /// </summary>
        private async void OnSetCellVoltageLowerLimitCommand(UpdateSettingEventArgs<double> args)
        {
            if (!BMS.Connected) return;

            var wantedValue = Double.MinValue;
            if (args.NewValue.HasValue)
            {
                wantedValue = args.NewValue.Value;

                // Both comparisons are strict: a value equal to the upper limit is rejected.
                if (wantedValue >= BMS.CellVoltageUpperLimit)
                {
                    args.Error = $"Minimum voltage threshold must be smaller than maximum threshold '{BMS.CellVoltageUpperLimit}'";
                }
                if (wantedValue >= BMS.BalanceVoltage)
                {
                    args.Error = $"Minimum voltage threshold must be smaller than {CellVoltageBalance.Title} '{BMS.BalanceVoltage}'";
                }
            }

            if (!String.IsNullOrEmpty(args.Error))
            {
                _notificationService.ShowToast(args.Error);
                return;
            }

            // Compared with NearlyEquals rather than == because these thresholds are doubles.
            if (BMS.CellVoltageLowerLimit.NearlyEquals(wantedValue))
            {
                return;
            }

            IsEnabled = false;

            var exception = await BMS.Service.StopData();
            if (exception == null)
            {
                exception = await BMS.Service.CellVoltageLowerLimit(args.NewValue.Value);
            }
            if (exception != null)
            {
                _log.Error("Exception writing minimum voltage threshold: " + wantedValue, exception);
                await AppViewModel.AlertAsync("Error updating minimum voltage threshold", "Could not update minimum voltage threshold: " + exception.Message, "OK");
            }
            else
            {
                BMS.CellVoltageLowerLimit = wantedValue;
                // Cell statuses are recomputed after each successful threshold, hysteresis or
                // temperature limit write in this class, using the model value just stored.
                BMS.UpdateCellStatuses();
                _notificationService.ShowToast("Saved minimum voltage threshold " + wantedValue.ToString(args.StringFormat));
            }
            await BMS.Service.StartData();

            IsEnabled = true;
        }

        public DoubleEntryViewModel CellVoltageLow { get; set; }
        public Command<UpdateSettingEventArgs<double>> CellVoltageLowCommand => _setLowVoltage ?? (_setLowVoltage = new Command<UpdateSettingEventArgs<double>>(OnSetCellVoltageLowCommand));
        private void OnCellVoltageLowEditedEvent(object sender, EventArgs e)
        {
            CellVoltageLowCommand.Execute(e);
        }

        /// <summary>
        /// Low must lie strictly between the lower and upper limits and below the balance voltage.
        /// The checks run in this order and the last failing one sets the message. For example, 2.5
        /// with a lower limit of 2.8 reports the lower-limit rule.
        /// </summary>
        private async void OnSetCellVoltageLowCommand(UpdateSettingEventArgs<double> args)
        {
            if (!BMS.Connected) return;

            var wantedValue = Double.MinValue;
            if (args.NewValue.HasValue)
            {
                wantedValue = args.NewValue.Value;

                if (wantedValue >= BMS.CellVoltageUpperLimit)
                {
                    args.Error = $"Low voltage threshold must be smaller than maximum threshold '{BMS.CellVoltageUpperLimit}'";
                }
                if (wantedValue >= BMS.BalanceVoltage)
                {
                    args.Error = $"Low voltage threshold must be smaller than {CellVoltageBalance.Title} '{BMS.BalanceVoltage}'";
                }
                // The last check, so its message wins over the two above whenever it fails.
                if (wantedValue <= BMS.CellVoltageLowerLimit)
                {
                    args.Error = $"Low voltage threshold must be bigger than minimum threshold '{BMS.CellVoltageLowerLimit}'";
                }
            }

            if (!String.IsNullOrEmpty(args.Error))
            {
                _notificationService.ShowToast(args.Error);
                return;
            }

            if (BMS.CellVoltageLow.NearlyEquals(wantedValue))
            {
                return;
            }

            IsEnabled = false;

            var exception = await BMS.Service.StopData();
            if (exception == null)
            {
                exception = await BMS.Service.CellVoltageLow(args.NewValue.Value);
            }
            if (exception != null)
            {
                _log.Error("Exception writing low voltage threshold: " + wantedValue, exception);
                await AppViewModel.AlertAsync("Error updating low voltage threshold", "Could not update low voltage threshold: " + exception.Message, "OK");
            }
            else
            {
                BMS.CellVoltageLow = wantedValue;
                BMS.UpdateCellStatuses();
                _notificationService.ShowToast("Saved low voltage threshold " + wantedValue.ToString(args.StringFormat));
            }
            await BMS.Service.StartData();

            IsEnabled = true;
        }

        public DoubleEntryViewModel CellVoltageNominal { get; set; }
        public Command<UpdateSettingEventArgs<double>> CellVoltageNominalCommand => _setNominalVoltage ?? (_setNominalVoltage = new Command<UpdateSettingEventArgs<double>>(OnSetCellVoltageNominalCommand));
        private void OnCellVoltageNominalEditedEvent(object sender, EventArgs e)
        {
            CellVoltageNominalCommand.Execute(e);
        }

        /// <summary>
        /// Nominal must lie strictly between the lower and upper limits. There is no balance
        /// voltage check for it.
        /// </summary>
        private async void OnSetCellVoltageNominalCommand(UpdateSettingEventArgs<double> args)
        {
            if (!BMS.Connected) return;

            var wantedValue = Double.MinValue;
            if (args.NewValue.HasValue)
            {
                wantedValue = args.NewValue.Value;

                if (wantedValue >= BMS.CellVoltageUpperLimit)
                {
                    args.Error = $"Nominal voltage threshold must be smaller than maximum threshold '{BMS.CellVoltageUpperLimit}'";
                }
                if (wantedValue <= BMS.CellVoltageLowerLimit)
                {
                    args.Error = $"Nominal voltage threshold must be bigger than minimum threshold '{BMS.CellVoltageLowerLimit}'";
                }
            }

            if (!String.IsNullOrEmpty(args.Error))
            {
                _notificationService.ShowToast(args.Error);
                return;
            }

            if (BMS.CellVoltageNominal.NearlyEquals(wantedValue))
            {
                return;
            }

            IsEnabled = false;

            var exception = await BMS.Service.StopData();
            if (exception == null)
            {
                exception = await BMS.Service.CellVoltageNominal(args.NewValue.Value);
            }
            if (exception != null)
            {
                _log.Error("Exception writing nominal voltage threshold: " + wantedValue, exception);
                await AppViewModel.AlertAsync("Error updating nominal voltage threshold", "Could not update nominal voltage threshold: " + exception.Message, "OK");
            }
            else
            {
                BMS.CellVoltageNominal = wantedValue;
                BMS.UpdateCellStatuses();
                _notificationService.ShowToast("Saved nominal voltage threshold " + wantedValue.ToString(args.StringFormat));
            }
            await BMS.Service.StartData();

            IsEnabled = true;
        }

        public DoubleEntryViewModel CellVoltageUpperLimit { get; set; }
        public Command<UpdateSettingEventArgs<double>> CellVoltageUpperLimitCommand => _setMaxVoltage ?? (_setMaxVoltage = new Command<UpdateSettingEventArgs<double>>(OnCellVoltageUpperLimitCommand));
        private void OnCellVoltageUpperLimitEditedEvent(object sender, EventArgs e)
        {
            CellVoltageUpperLimitCommand.Execute(e);
        }

        /// <summary>
        /// Must exceed the lower limit. On devices older than Gen3 it must also be at least the
        /// balance voltage, so equality with balance is allowed there. Unlike the other thresholds,
        /// the entry is set to the wanted value before the write, and on failure the model goes
        /// back to args.OldValue.
        /// </summary>
        private async void OnCellVoltageUpperLimitCommand(UpdateSettingEventArgs<double> args)
        {
            if (!BMS.Connected) return;

            var wantedValue = Double.MinValue;
            if (args.NewValue.HasValue)
            {
                wantedValue = args.NewValue.Value;
                if (wantedValue <= BMS.CellVoltageLowerLimit)
                {
                    args.Error = $"Maximum voltage threshold must be larger than lower limit '{BMS.CellVoltageLowerLimit}'";
                }
                if (!BMS.IsGen3OrNewer && wantedValue < BMS.BalanceVoltage)
                {
                    args.Error = $"Maximum voltage threshold must be larger than {CellVoltageBalance.Title} '{BMS.BalanceVoltage}'";
                }
            }

            if (!String.IsNullOrEmpty(args.Error))
            {
                _notificationService.ShowToast(args.Error);
                return;
            }

            if (BMS.CellVoltageUpperLimit.NearlyEquals(wantedValue))
            {
                return;
            }

            IsEnabled = false;

            CellVoltageUpperLimit.Value = wantedValue; // set to what user wants, even if it does not work

            var exception = await BMS.Service.StopData();
            if (exception == null)
            {
                exception = await BMS.Service.CellVoltageUpperLimit(args.NewValue.Value);
            }
            if (exception != null)
            {
                // On failure, the model is put back to the value from before the edit.
                BMS.CellVoltageUpperLimit = args.OldValue.Value;
                _log.Error("Exception writing maximum voltage threshold: " + wantedValue, exception);
                await AppViewModel.AlertAsync("Error updating maximum voltage threshold", "Could not update maximum voltage threshold: " + exception.Message, "OK");
            }
            else
            {
                BMS.CellVoltageUpperLimit = wantedValue;
                BMS.UpdateCellStatuses();
                _notificationService.ShowToast("Saved maximum voltage threshold " + wantedValue.ToString(args.StringFormat));
            }
            await BMS.Service.StartData();

            IsEnabled = true;
        }

        public DoubleEntryViewModel CellVoltageLowerLimitHysteresis { get; set; }
        public Command<UpdateSettingEventArgs<double>> CellVoltageLowerLimitHysteresisCommand => _setMinVoltageHysteresis ?? (_setMinVoltageHysteresis = new Command<UpdateSettingEventArgs<double>>(OnSetCellVoltageLowerLimitHysteresisCommand));
        private void OnCellVoltageLowerLimitHysteresisEditedEvent(object sender, EventArgs e)
        {
            CellVoltageLowerLimitHysteresisCommand.Execute(e);
        }

        /// <summary>
        /// No ordering checks. Only the entry's own error and the unchanged check apply before the
        /// write.
        /// </summary>
        private async void OnSetCellVoltageLowerLimitHysteresisCommand(UpdateSettingEventArgs<double> args)
        {
            if (!BMS.Connected) return;

            var wantedValue = Double.MinValue;
            if (args.NewValue.HasValue)
            {
                wantedValue = args.NewValue.Value;
            }

            if (!String.IsNullOrEmpty(args.Error))
            {
                _notificationService.ShowToast(args.Error);
                return;
            }

            if (BMS.CellVoltageLowerLimitHysteresis.NearlyEquals(wantedValue))
            {
                return;
            }

            IsEnabled = false;

            var exception = await BMS.Service.StopData();
            if (exception == null)
            {
                exception = await BMS.Service.CellVoltageLowerLimitHysteresis(args.NewValue.Value);
            }
            if (exception != null)
            {
                _log.Error("Exception writing minimum voltage hysteresis: " + wantedValue, exception);
                await AppViewModel.AlertAsync("Error updating minimum voltage hysteresis", "Could not update minimum voltage hysteresis: " + exception.Message, "OK");
            }
            else
            {
                BMS.CellVoltageLowerLimitHysteresis = wantedValue;
                BMS.UpdateCellStatuses();
                _notificationService.ShowToast("Saved minimum voltage hysteresis " + wantedValue.ToString(args.StringFormat));
            }
            await BMS.Service.StartData();

            IsEnabled = true;
        }

        public DoubleEntryViewModel CellVoltageUpperLimitHysteresis { get; set; }
        public Command<UpdateSettingEventArgs<double>> CellVoltageUpperLimitHysteresisCommand => _setMaxVoltageHysteresis ?? (_setMaxVoltageHysteresis = new Command<UpdateSettingEventArgs<double>>(OnSetCellVoltageUpperLimitHysteresisCommand));
        private void OnCellVoltageUpperLimitHysteresisEditedEvent(object sender, EventArgs e)
        {
            CellVoltageUpperLimitHysteresisCommand.Execute(e);
        }

        private async void OnSetCellVoltageUpperLimitHysteresisCommand(UpdateSettingEventArgs<double> args)
        {
            if (!BMS.Connected) return;

            var wantedValue = Double.MinValue;
            if (args.NewValue.HasValue)
            {
                wantedValue = args.NewValue.Value;
            }

            if (!String.IsNullOrEmpty(args.Error))
            {
                _notificationService.ShowToast(args.Error);
                return;
            }

            if (BMS.CellVoltageUpperLimitHysteresis.NearlyEquals(wantedValue))
            {
                return;
            }

            IsEnabled = false;

            var exception = await BMS.Service.StopData();
            if (exception == null)
            {
                exception = await BMS.Service.CellVoltageUpperLimitHysteresis(args.NewValue.Value);
            }
            if (exception != null)
            {
                _log.Error("Exception writing maximum voltage hysteresis: " + wantedValue, exception);
                await AppViewModel.AlertAsync("Error updating maximum voltage hysteresis", "Could not update maximum voltage hysteresis: " + exception.Message, "OK");
            }
            else
            {
                BMS.CellVoltageUpperLimitHysteresis = wantedValue;
                BMS.UpdateCellStatuses();
                _notificationService.ShowToast("Saved maximum voltage hysteresis " + wantedValue.ToString(args.StringFormat));
            }
            await BMS.Service.StartData();

            IsEnabled = true;
        }

        public DoubleEntryViewModel CellVoltageBalance { get; set; }
        public Command CellVoltageBalanceCommand => _setBalanceVoltage ?? (_setBalanceVoltage = new Command(OnCellVoltageBalanceCommand));
        /// <summary>
        /// Left empty: the balance entry is not editable, and taps go to
        /// OnCellVoltageBalanceTappedEvent.
        /// </summary>
        private void OnCellVoltageBalanceEditedEvent(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Taps are forwarded to CellVoltageBalanceCommand, which only shows guidance.
        /// </summary>
        private void OnCellVoltageBalanceTappedEvent(object sender, EventArgs e)
        {
            CellVoltageBalanceCommand.Execute(e);
        }

        /// <summary>
        /// Only informs; nothing is written. On Gen3 or newer with a known preset whose balance
        /// voltage differs from the device, it names the preset value. Otherwise it explains that
        /// the value is set with hardware switches, naming a different board for older devices.
        /// </summary>
        private async void OnCellVoltageBalanceCommand()
        {
            if (!BMS.Connected) return;

            IsEnabled = false;

            if (BMS.IsGen3OrNewer)
            {
                // GetPreset can return null, for example for a chemistry without defaults. The
                // general not-editable message is shown then.
                var profile = BatteryParametersPreset.GetPreset(BMS.BatteryChemistry);
                if (profile != null && !BMS.BalanceVoltage.NearlyEquals(profile.BalanceVoltage))
                {
                    await AppViewModel.AlertAsync($"{CellVoltageBalance.Title} not correct", $"Please set the {CellVoltageBalance.Title} to {profile.BalanceVoltage:0.00} V. You can change the {CellVoltageBalance.Title} with the dipswitches on the Begin Board.", "OK");
                }
                else
                {
                    await AppViewModel.AlertAsync($"{CellVoltageBalance.Title} is not editable", $"{CellVoltageBalance.Title} can be changed by altering the dipswitches on the Begin Board.", "OK");
                }
            }
            else
            {
                await AppViewModel.AlertAsync(CellVoltageBalance.Title + " is not editable", CellVoltageBalance.Title + " can be changed by altering the dipswitches on the IN Board.", "OK");
            }
            IsEnabled = true;
        }

        /// <summary>
        /// Shows the balance voltage dialog and puts BMS.BalanceVoltage back to args.OldValue. The
        /// dialog method is async void, so the restore happens without waiting for it.
        /// </summary>
        public Command<UpdateSettingEventArgs<double>> SetBalanceVoltageCommand2 => _setBalanceVoltage2 ?? (_setBalanceVoltage2 = new Command<UpdateSettingEventArgs<double>>(OnSetBalanceVoltage2Command));
        private void OnSetBalanceVoltage2Command(UpdateSettingEventArgs<double> args)
        {
            OnCellVoltageBalanceCommand();

            BMS.BalanceVoltage = args.OldValue.Value;

        }

        public IntegerEntryViewModel CellTemperatureChargeLimit { get; set; }
        public Command<UpdateSettingEventArgs<int>> CellTemperatureChargeLimitCommand => _cellTemperatureChargeLimitCommand ?? (_cellTemperatureChargeLimitCommand = new Command<UpdateSettingEventArgs<int>>(OnCellTemperatureChargeLimitCommand));
        private void OnCellTemperatureChargeLimitEditedEvent(object sender, EventArgs e)
        {
            CellTemperatureChargeLimitCommand.Execute(e);
        }

        /// <summary>
        /// Also requires BMS.SettingsRead, so no write happens before the device settings are
        /// loaded. The value must be strictly below the upper limit: with T max at 60, 60 is
        /// rejected and 59 accepted.
        /// </summary>
        private async void OnCellTemperatureChargeLimitCommand(UpdateSettingEventArgs<int> args)
        {
            // Returns quietly, with no toast, when disconnected or before the first settings read.
            if (!BMS.Connected || !BMS.SettingsRead) return;

            var wantedValue = Int32.MinValue;
            if (args.NewValue.HasValue)
            {
                wantedValue = args.NewValue.Value;
                if (wantedValue >= BMS.CellTemperatureUpperLimit)
                {
                    args.Error = $"Charge temperature must be smaller than upper limit '{BMS.CellTemperatureUpperLimit}'";
                }
            }

            if (!String.IsNullOrEmpty(args.Error))
            {
                _notificationService.ShowToast(args.Error);
                return;
            }

            if (BMS.CellTemperatureCharge == wantedValue)
            {
                return;
            }

            IsEnabled = false;

            var exception = await BMS.Service.StopData();
            if (exception == null)
            {
                exception = await BMS.Service.CellTemperatureChargeLimit(wantedValue);
            }
            if (exception != null)
            {
                _log.Error("Exception writing cell temperature charge limit: " + wantedValue, exception);
                await AppViewModel.AlertAsync("Error updating cell temperature charge limit", "Could not update cell temperature charge limit: " + exception.Message, "OK");
            }
            else
            {
                BMS.CellTemperatureCharge = wantedValue;
                BMS.UpdateCellStatuses();
                _notificationService.ShowToast("Saved cell temperature charge limit " + wantedValue.ToString(args.StringFormat));
            }
            await BMS.Service.StartData();

            IsEnabled = true;
        }

        public IntegerEntryViewModel CellTemperatureDischargeLimit { get; set; }
        public Command<UpdateSettingEventArgs<int>> CellTemperatureDischargeLimitCommand => _cellTemperatureDischargeLimitCommand ?? (_cellTemperatureDischargeLimitCommand = new Command<UpdateSettingEventArgs<int>>(OnCellTemperatureDischargeLimitCommand));
        private void OnCellTemperatureDischargeLimitEditedEvent(object sender, EventArgs e)
        {
            CellTemperatureDischargeLimitCommand.Execute(e);
        }

        /// <summary>
        /// Same rules as the charge limit: SettingsRead is required and the value must stay
        /// strictly below the upper limit.
        /// </summary>
        private async void OnCellTemperatureDischargeLimitCommand(UpdateSettingEventArgs<int> args)
        {
            if (!BMS.Connected || !BMS.SettingsRead) return;

            var wantedValue = Int32.MinValue;
            if (args.NewValue.HasValue)
            {
                wantedValue = args.NewValue.Value;
                if (wantedValue >= BMS.CellTemperatureUpperLimit)
                {
                    args.Error = $"Discharge temperature must be smaller than upper limit '{BMS.CellTemperatureUpperLimit}'";
                }
            }

            if (!String.IsNullOrEmpty(args.Error))
            {
                _notificationService.ShowToast(args.Error);
                return;
            }

            if (BMS.CellTemperatureDischarge == wantedValue)
            {
                return;
            }

            IsEnabled = false;

            var exception = await BMS.Service.StopData();
            if (exception == null)
            {
                exception = await BMS.Service.CellTemperatureDischargeLimit(wantedValue);
            }
            if (exception != null)
            {
                _log.Error("Exception writing cell temperature discharge limit: " + wantedValue, exception);
                await AppViewModel.AlertAsync("Error updating cell temperature discharge limit", "Could not update cell temperature discharge limit: " + exception.Message, "OK");
            }
            else
            {
                BMS.CellTemperatureDischarge = wantedValue;
                BMS.UpdateCellStatuses();
                _notificationService.ShowToast("Saved cell temperature discharge limit " + wantedValue.ToString(args.StringFormat));
            }
            await BMS.Service.StartData();

            IsEnabled = true;
        }

        public IntegerEntryViewModel CellTemperatureUpperLimit { get; set; }
        public Command<UpdateSettingEventArgs<int>> CellTemperatureUpperLimitCommand => _cellTemperatureUpperLimitCommand ?? (_cellTemperatureUpperLimitCommand = new Command<UpdateSettingEventArgs<int>>(OnCellTemperatureUpperLimitCommand));
        private void OnCellTemperatureUpperLimitEditedEvent(object sender, EventArgs e)
        {
            CellTemperatureUpperLimitCommand.Execute(e);
        }

        /// <summary>
        /// Must exceed the charge limit. Unlike the two handlers above, this one does not require
        /// SettingsRead. With a charge limit of 0, an entry of 0 is rejected and 1 accepted.
        /// </summary>
        private async void OnCellTemperatureUpperLimitCommand(UpdateSettingEventArgs<int> args)
        {
            if (!BMS.Connected) return;

            var wantedValue = Int32.MinValue;
            if (args.NewValue.HasValue)
            {
                wantedValue = args.NewValue.Value;
                if (wantedValue <= BMS.CellTemperatureCharge)
                {
                    args.Error = $"Upper temperature must be larger than lower limit '{BMS.CellTemperatureCharge}'";
                }
            }

            if (!String.IsNullOrEmpty(args.Error))
            {
                _notificationService.ShowToast(args.Error);
                return;
            }

            if (BMS.CellTemperatureUpperLimit == wantedValue)
            {
                return;
            }

            IsEnabled = false;

            var exception = await BMS.Service.StopData();
            if (exception == null)
            {
                exception = await BMS.Service.CellTemperatureUpperLimit(wantedValue);
            }
            if (exception != null)
            {
                _log.Error("Exception writing cell temperature upper limit: " + wantedValue, exception);
                await AppViewModel.AlertAsync("Error updating cell temperature upper limit", "Could not update cell temperature upper limit: " + exception.Message, "OK");
            }
            else
            {
                BMS.CellTemperatureUpperLimit = wantedValue;
                BMS.UpdateCellStatuses();
                _notificationService.ShowToast("Saved cell temperature upper limit " + wantedValue.ToString(args.StringFormat));
            }
            // IsEnabled is restored before StartData here, so it is true while streaming restarts.
            IsEnabled = true;
            await BMS.Service.StartData();

        }

        public IntegerEntryViewModel ChargeRestart { get; set; }
        public Command<UpdateSettingEventArgs<int>> ChargeRestartCommand => _chargeRestartCommand ?? (_chargeRestartCommand = new Command<UpdateSettingEventArgs<int>>(OnChargeRestartCommand));
        private void OnChargeRestartEditedEvent(object sender, EventArgs e)
        {
            ChargeRestartCommand.Execute(e);
        }

        /// <summary>
        /// The charge restart percentage must be strictly above the discharge restart. With
        /// discharge at 20, an entry of 20 is rejected and 21 accepted.
        /// </summary>
        private async void OnChargeRestartCommand(UpdateSettingEventArgs<int> args)
        {
            if (!BMS.Connected) return;

            var wantedValue = Int32.MinValue;
            if (args.NewValue.HasValue)
            {
                wantedValue = args.NewValue.Value;
                if (wantedValue <= BMS.DischargeRestartPercentage)
                {
                    args.Error = $"Charge restart percentage must be larger than discharge '{BMS.DischargeRestartPercentage}'";
                }
            }

            if (!String.IsNullOrEmpty(args.Error))
            {
                _notificationService.ShowToast(args.Error);
                return;
            }

            if (BMS.ChargeRestartPercentage == wantedValue)
            {
                return;
            }

            IsEnabled = false;

            var exception = await BMS.Service.StopData();
            if (exception == null)
            {
                // The restart percentages use the generic single-byte write with a code, while the
                // delays below have dedicated service calls.
                exception = await BMS.Service.WriteByte(args.NewValue.Value, "080");
            }
            if (exception != null)
            {
                _log.Error("Exception writing charge restart percentage: " + wantedValue, exception);
                await AppViewModel.AlertAsync("Error updating charge restart", "Could not update charge restart: " + exception.Message, "OK");
            }
            else
            {
                BMS.ChargeRestartPercentage = wantedValue;
                _notificationService.ShowToast("Saved charge restart percentage " + wantedValue.ToString(args.StringFormat));
            }
            await BMS.Service.StartData();

            IsEnabled = true;
        }

        public IntegerEntryViewModel ChargePauseDelay { get; set; }
        public Command<UpdateSettingEventArgs<int>> ChargePauseDelayCommand => _chargePauseDelayCommand ?? (_chargePauseDelayCommand = new Command<UpdateSettingEventArgs<int>>(OnChargePauseDelayCommand));
        private void OnChargePauseDelayEditedEvent(object sender, EventArgs e)
        {
            ChargePauseDelayCommand.Execute(e);
        }

        /// <summary>
        /// Returns silently when the entry has no value, with no sentinel. The entry's own error,
        /// if any, is shown as a toast.
        /// </summary>
        private async void OnChargePauseDelayCommand(UpdateSettingEventArgs<int> args)
        {
            if (!BMS.Connected) return;

            // A missing value ends the handler before IsEnabled or streaming are touched.
            if (!args.NewValue.HasValue) return;
            var wantedValue = args.NewValue.Value;

            if (!String.IsNullOrEmpty(args.Error))
            {
                _notificationService.ShowToast(args.Error);
                return;
            }

            if (BMS.ChargePauseDelay == args.NewValue.Value)
            {
                return;
            }

            IsEnabled = false;

            var exception = await BMS.Service.StopData();
            if (exception == null)
            {
                exception = await BMS.Service.ChargePauseDelay(wantedValue);
            }
            if (exception != null)
            {
                _log.Error("Exception writing charge pause delay: " + wantedValue, exception);
                await AppViewModel.AlertAsync("Error updating charge pause delay", "Could not update charge pause delay: " + exception.Message, "OK");
            }
            else
            {
                BMS.ChargePauseDelay = wantedValue;
                _notificationService.ShowToast("Saved charge pause delay " + wantedValue.ToString(args.StringFormat));
            }
            await BMS.Service.StartData();

            IsEnabled = true;
        }

        public IntegerEntryViewModel ChargeRestartDelay { get; set; }
        public Command<UpdateSettingEventArgs<int>> ChargeRestartDelayCommand => _chargeRestartDelayCommand ?? (_chargeRestartDelayCommand = new Command<UpdateSettingEventArgs<int>>(OnChargeRestartDelayCommand));
        private void OnChargeRestartDelayEditedEvent(object sender, EventArgs e)
        {
            ChargeRestartDelayCommand.Execute(e);
        }

        /// <summary>
        /// Same flow as the charge pause delay: no cross-field check, only the entry's bounds and
        /// the unchanged check.
        /// </summary>
        private async void OnChargeRestartDelayCommand(UpdateSettingEventArgs<int> args)
        {
            if (!BMS.Connected) return;

            if (!args.NewValue.HasValue) return;
            var wantedValue = args.NewValue.Value;

            if (!String.IsNullOrEmpty(args.Error))
            {
                _notificationService.ShowToast(args.Error);
                return;
            }

            if (BMS.ChargeRestartDelay == args.NewValue.Value)
            {
                return;
            }

            IsEnabled = false;

            var exception = await BMS.Service.StopData();
            if (exception == null)
            {
                exception = await BMS.Service.ChargeRestartDelay(wantedValue);
            }
            if (exception != null)
            {
                _log.Error("Exception writing charge restart delay: " + wantedValue, exception);
                await AppViewModel.AlertAsync("Error updating charge restart delay", "Could not update charge restart delay: " + exception.Message, "OK");
            }
            else
            {
                BMS.ChargeRestartDelay = wantedValue;
                _notificationService.ShowToast("Saved charge restart delay " + wantedValue.ToString(args.StringFormat));
            }
            await BMS.Service.StartData();

            IsEnabled = true;
        }

        public IntegerEntryViewModel DischargeRestart { get; set; }
        public Command<UpdateSettingEventArgs<int>> DischargeRestartCommand => _dischargeRestartCommand ?? (_dischargeRestartCommand = new Command<UpdateSettingEventArgs<int>>(OnDischargeRestartCommand));
        private void OnDischargeRestartEditedEvent(object sender, EventArgs e)
        {
            DischargeRestartCommand.Execute(e);
        }

        /// <summary>
        /// Mirror of the charge restart rule: the value must be strictly below the charge restart
        /// percentage, and it is written as a byte under its own code.
        /// </summary>
        private async void OnDischargeRestartCommand(UpdateSettingEventArgs<int> args)
        {
            if (!BMS.Connected) return;

            var wantedValue = Int32.MinValue;
            if (args.NewValue.HasValue)
            {
                wantedValue = args.NewValue.Value;
                // With charge restart at 90, an entry of 90 is rejected and 89 accepted.
                if (wantedValue >= BMS.ChargeRestartPercentage)
                {
                    args.Error = $"Discharge restart percentage must be smaller than charge restart '{BMS.ChargeRestartPercentage}'";
                }
            }

            if (!String.IsNullOrEmpty(args.Error))
            {
                _notificationService.ShowToast(args.Error);
                return;
            }

            if (BMS.DischargeRestartPercentage == wantedValue)
            {
                return;
            }

            IsEnabled = false;

            var exception = await BMS.Service.StopData();
            if (exception == null)
            {
                exception = await BMS.Service.WriteByte(args.NewValue.Value, "081");
            }
            if (exception != null)
            {
                _log.Error("Exception writing discharge restart: " + wantedValue, exception);
                await AppViewModel.AlertAsync("Error updating discharge restart", "Could not update discharge restart: " + exception.Message, "OK");
            }
            else
            {
                BMS.DischargeRestartPercentage = wantedValue;
                _notificationService.ShowToast("Saved discharge restart percentage " + wantedValue.ToString(args.StringFormat));
            }
            await BMS.Service.StartData();

            IsEnabled = true;
        }

        public IntegerEntryViewModel DischargePauseDelay { get; set; }
        public Command<UpdateSettingEventArgs<int>> DischargePauseDelayCommand => _dischargePauseDelayCommand ?? (_dischargePauseDelayCommand = new Command<UpdateSettingEventArgs<int>>(OnDischargePauseDelayCommand));
        private void OnDischargePauseDelayEditedEvent(object sender, EventArgs e)
        {
            DischargePauseDelayCommand.Execute(e);
        }

        /// <summary>
        /// Same flow as the charge pause delay, with its own service call. The value is a count of
        /// seconds, as the entry's unit shows.
        /// </summary>
        private async void OnDischargePauseDelayCommand(UpdateSettingEventArgs<int> args)
        {
            if (!BMS.Connected) return;

            if (!args.NewValue.HasValue) return;
            var wantedValue = args.NewValue.Value;

            if (!String.IsNullOrEmpty(args.Error))
            {
                _notificationService.ShowToast(args.Error);
                return;
            }

            if (BMS.DischargePauseDelay == args.NewValue.Value)
            {
                return;
            }

            IsEnabled = false;

            var exception = await BMS.Service.StopData();
            if (exception == null)
            {
                exception = await BMS.Service.DischargePauseDelay(wantedValue);
            }
            if (exception != null)
            {
                _log.Error("Exception writing charge pause delay: " + wantedValue, exception);
                await AppViewModel.AlertAsync("Error updating discharge pause delay", "Could not update discharge pause delay: " + exception.Message, "OK");
            }
            else
            {
                BMS.DischargePauseDelay = wantedValue;
                _notificationService.ShowToast("Saved discharge pause delay " + wantedValue.ToString(args.StringFormat));
            }
            await BMS.Service.StartData();

            IsEnabled = true;
        }

        public IntegerEntryViewModel DischargeRestartDelay { get; set; }
        public Command<UpdateSettingEventArgs<int>> DischargeRestartDelayCommand => _dischargeRestartDelayCommand ?? (_dischargeRestartDelayCommand = new Command<UpdateSettingEventArgs<int>>(OnDischargeRestartDelayCommand));
        private void OnDischargeRestartDelayEditedEvent(object sender, EventArgs e)
        {
            DischargeRestartDelayCommand.Execute(e);
        }

        /// <summary>
        /// Same flow as the charge restart delay, with its own service call.
        /// </summary>
        private async void OnDischargeRestartDelayCommand(UpdateSettingEventArgs<int> args)
        {
            if (!BMS.Connected) return;

            if (!args.NewValue.HasValue) return;
            var wantedValue = args.NewValue.Value;

            if (!String.IsNullOrEmpty(args.Error))
            {
                _notificationService.ShowToast(args.Error);
                return;
            }

            if (BMS.DischargeRestartDelay == args.NewValue.Value)
            {
                return;
            }

            IsEnabled = false;

            var exception = await BMS.Service.StopData();
            if (exception == null)
            {
                exception = await BMS.Service.DischargeRestartDelay(wantedValue);
            }
            if (exception != null)
            {
                _log.Error("Exception writing charge restart delay: " + wantedValue, exception);
                await AppViewModel.AlertAsync("Error updating discharge restart delay", "Could not update discharge restart delay: " + exception.Message, "OK");
            }
            else
            {
                BMS.DischargeRestartDelay = wantedValue;
                _notificationService.ShowToast("Saved discharge restart delay " + wantedValue.ToString(args.StringFormat));
            }
            await BMS.Service.StartData();

            IsEnabled = true;
        }

        public DoubleEntryViewModel SyncFullTailCurrent { get; set; }
        public Command<UpdateSettingEventArgs<double>> SyncFullTailCurrentCommand => _syncFullTailCurrentCommand ?? (_syncFullTailCurrentCommand = new Command<UpdateSettingEventArgs<double>>(OnSyncFullTailCurrentCommand));
        private void OnSyncFullTailCurrentEditedEvent(object sender, EventArgs e)
        {
            SyncFullTailCurrentCommand.Execute(e);
        }

        /// <summary>
        /// Compared with NearlyEquals and written as the entered percentage, with no scaling and no
        /// cross-field check.
        /// </summary>
        private async void OnSyncFullTailCurrentCommand(UpdateSettingEventArgs<double> args)
        {
            if (!BMS.Connected) return;

            var wantedValue = Double.MinValue;
            if (args.NewValue.HasValue)
            {
                wantedValue = args.NewValue.Value;
            }

            if (!String.IsNullOrEmpty(args.Error))
            {
                _notificationService.ShowToast(args.Error);
                return;
            }

            // A value within floating-point tolerance of the stored one counts as unchanged.
            if (BMS.SyncFullTailCurrent.NearlyEquals(wantedValue))
            {
                return;
            }

            IsEnabled = false;

            var exception = await BMS.Service.StopData();
            if (exception == null)
            {
                exception = await BMS.Service.SyncFullTailCurrent(args.NewValue.Value);
            }
            if (exception != null)
            {
                _log.Error("Exception writing sync full tail current: " + wantedValue, exception);
                await AppViewModel.AlertAsync("Error updating battery sync full tail current", "Could not update battery sync full tail current: " + exception.Message, "OK");
            }
            else
            {
                BMS.SyncFullTailCurrent = wantedValue;
                _notificationService.ShowToast("Saved battery sync full tail current " + wantedValue.ToString(args.StringFormat));
            }
            await BMS.Service.StartData();

            IsEnabled = true;
        }
        public FirmwareUpdateChannelViewModel FirmwareUpdateChannel { get; set; }
        public Command<FirmwareUpdateChannelEnum> FirmwareUpdateChannelCommand => _firmwareUpdateChannelCommand ?? (_firmwareUpdateChannelCommand = new Command<FirmwareUpdateChannelEnum>(OnFirmwareUpdateChannelCommand));
        /// <summary>
        /// Only the model's channel changes here. Switching to release candidate needs
        /// confirmation, and Cancel puts the selection back to the model's channel. The update
        /// entry then refreshes through the FirmwareUpdateChannel case of OnBMSPropertyChanged.
        /// </summary>
        private async void OnFirmwareUpdateChannelCommand(FirmwareUpdateChannelEnum channel)
        {
            if (channel == FirmwareUpdateChannelEnum.ReleaseCandidate)
            {
                var result = await AppViewModel.AlertAsync("Switch to release candidate", "The release candidate firmware is for testing and may still contain bugs, continue?", "Change", "Cancel");
                if (!result.Ok)
                {
                    // user pressed cancel, revert selection
                    FirmwareUpdateChannel.SelectedOption = FirmwareUpdateChannel.TranslateToOption(BMS.FirmwareUpdateChannel);
                    return;
                }
            }
            // Release needs no confirmation and is stored right away.
            BMS.FirmwareUpdateChannel = channel;
        }

        public ButtonEntryViewModel FirmwareUpdate { get; set; }

        public Command FirmwareUpdateCommand => _firmwareUpdateCommand ?? (_firmwareUpdateCommand = new Command(OnFirmwareUpdateCommand));
        /// <summary>
        /// Runs the whole update. It pauses data unless already in the bootloader, confirms with
        /// the user, requires internet and downloads the image for the selected channel. It then
        /// switches the device to its bootloader, checks that it got there, and streams the image
        /// with progress. Each failing step hides the overlay, alerts and re-enables before
        /// returning. On success the model gets the new version and settings are marked unread and
        /// checked again.
        /// </summary>
        private async void OnFirmwareUpdateCommand(object value)
        {
            IsEnabled = false;
            // Passing false keeps IsEnabled as just set, so every entry that follows
            // IsConfigurable is disabled during the update.
            UpdateState(false);

            byte[] firmwareBytes = null;
            _log.Trace("OnFirmwareUpdateCommand: ");

            Exception exception;
            // A device already in the bootloader is not streaming data, so there is nothing to
            // pause.
            if (BMS.State == BMSStateEnum.Bootloader)
                exception = null;
            else
                exception = await BMS.Service.StopData();

            // Pausing failed before anything else happened, so only IsEnabled is restored.
            if (exception != null)
            {
                IsEnabled = true;
                return;
            }

            var result = await AppViewModel.AlertAsync("Update firmware", "Firmware update takes roughly 1 minute. Keep your phone near the battery pack and do not close the app!\r\n\r\nDuring the update, both charging and discharging are disabled for safety.", "Start", "Cancel");
            if (result.Ok)
            {
                // Checked after confirmation and before any bootloader switch, so a missing
                // connection leaves the device running normally.
                if (Connectivity.NetworkAccess != NetworkAccess.Internet)
                {
                    await AppViewModel.AlertAsync("No internet access", "Internet access required to download latest firmware", "OK");
                    IsEnabled = true;
                    return;
                }

                FirmwareFile firmwareFile;
                // Same channel-to-file choice as OnBMSPropertyChanged, with Release as the
                // default.
                switch (BMS.FirmwareUpdateChannel)
                {
                    case FirmwareUpdateChannelEnum.Release:
                    default:
                        firmwareFile = BMS.ReleaseFirmwareFile;
                        break;
                    case FirmwareUpdateChannelEnum.ReleaseCandidate:
                        firmwareFile = BMS.ReleaseCandidateFirmwareFile;
                        break;
                }

                // An empty Url means the channel's file has no download source, and the update
                // stops before any download.
                if (String.IsNullOrEmpty(firmwareFile.Url))
                {
                    await AppViewModel.AlertAsync("No source", "No source found for latest firmware", "OK");
                    IsEnabled = true;
                    return;
                }

                // Cancelling the overlay cancels the token passed to the download.
                var cts = new CancellationTokenSource();
                _notificationService.ShowOverlay("Downloading new firmware...", true, () => cts.Cancel());

                try
                {
                    firmwareBytes = await _downloadService.DownloadFileAsync(firmwareFile.Url, null, cts.Token);
                    // A null or empty download is turned into an exception so it goes through the
                    // same cleanup and alert as a failed download.
                    if (firmwareBytes == null || firmwareBytes.Length == 0)
                    {
                        throw new Exception("empty firmware image");
                    }
                }
                catch (Exception ex)
                {
                    _notificationService.HideOverlay(true);
                    _log.Error("Exception downloading new firmware: ", ex);
                    await AppViewModel.AlertAsync("Error downloading new firmware", "Error downloading new firmware: " + ex.Message, "OK");
                    IsEnabled = true;
                    return;
                }

                _log.Trace($"Downloaded firmware version {firmwareFile.FirmwareVersion} from {firmwareFile.Url} total length {firmwareBytes.Length}");

                _notificationService.ShowOverlay("Starting update...", true);

                // The screen is kept on for the update only when PreventLock is off. When
                // PreventLock is on, it is left to that setting and not reset afterwards.
                if (!Settings.PreventLock)
                {
                    DeviceDisplay.KeepScreenOn = true;
                }

                if (BMS.State != BMSStateEnum.Bootloader)
                {
                    exception = await BMS.Service.SwitchToBootLoader();

                    if (exception != null)
                    {
                        _notificationService.HideOverlay(true);
                        _log.Error("Exception switching to bootloader: ", exception);
                        await AppViewModel.AlertAsync("Error starting update", "Could not switch to bootloader: " + exception.Message, "OK");
                        if (!Settings.PreventLock)
                        {
                            DeviceDisplay.KeepScreenOn = false;
                        }
                        await BMS.Service.StartData();
                        IsEnabled = true;
                        return;
                    }
                }

                _log.Trace("Stop ping");
                // Pinging is stopped before talking to the bootloader and turned back on at every
                // later exit, including a failed detection.
                BMS.Service.Connection.IsPinging = false;
                // Waits one second after stopping the ping before the bootloader state is checked.
                await Task.Delay(1000);

                if (BMS.State != BMSStateEnum.Bootloader)
                {
                    _log.Trace("Detect bootloader state");
                    exception = await BMS.Service.DetectBootLoaderState();

                    // Fails when detection throws or when the model still does not report
                    // Bootloader. exception can be null in the second case, hence
                    // exception?.Message.
                    if (exception != null || BMS.State != BMSStateEnum.Bootloader)
                    {
                        _notificationService.HideOverlay(true);
                        BMS.Service.Connection.IsPinging = true;
                        _log.Error("Exception detecting bootloader: ", exception);
                        await AppViewModel.AlertAsync("Error detecting bootloader", "Could not detect to bootloader: " + (exception?.Message), "OK");
                        if (!Settings.PreventLock)
                        {
                            DeviceDisplay.KeepScreenOn = false;
                        }
                        await BMS.Service.StartData();
                        IsEnabled = true;
                        return;
                    }
                }

                // iOS gets a shorter message without the warning about closing the app.
                var informationMessage = (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS ? "Updating firmware..." : "Updating firmware, do not close the app...");
                _notificationService.ShowProgress(informationMessage, 0);

                // The callback receives the progress value i and passes it to the progress
                // overlay, starting from the 0 shown above.
                exception = await BMS.Service.BootLoaderService.Start(firmwareBytes, i =>
                {
                    _notificationService.ShowProgress(informationMessage, i);
                });

                _notificationService.HideOverlay(true);
                BMS.Service.Connection.IsPinging = true;
                // State is set to Running whether or not the update succeeded.
                BMS.State = BMSStateEnum.Running;


                if (!Settings.PreventLock)
                {
                    DeviceDisplay.KeepScreenOn = false;
                }

                if (exception == null)
                {
                    BMS.FirmwareVersion = firmwareFile.FirmwareVersion;
                    await AppViewModel.AlertAsync("Successfully updated", "Firmware updated successfully!", "OK");
                    IsEnabled = true;
                    // Marks settings unread before asking AppViewModel to check them again with
                    // the flag true.
                    BMS.SettingsRead = false;
                    AppViewModel.CheckReadSettingsGen3(true);
                }
                else
                {
                    await AppViewModel.AlertAsync("Error updating", "Failed updating firmware: " + exception.Message, "OK");
                }
            }
            // Also reached when the user cancels the confirmation. Data restarts unless the device
            // is still in the bootloader.
            IsEnabled = true;
            if (BMS.State != BMSStateEnum.Bootloader)
            {
                await BMS.Service.StartData();
            }
        }

        public BooleanEntryViewModel PreventLock { get; set; }

        public Command<bool> PreventLockCommand => _switchPreventLockCommand ?? (_switchPreventLockCommand = new Command<bool>(OnSwitchPreventLockCommand));
        /// <summary>
        /// Applies the setting through AppViewModel.PreventLock and mirrors the toggle. Nothing is
        /// written to the BMS.
        /// </summary>
        private void OnSwitchPreventLockCommand(bool enable)
        {
            _log.Trace("OnSwitchPreventLockCommand: " + enable);

            AppViewModel.PreventLock(enable);
            PreventLock.Toggled = enable;
        }

        public BooleanEntryViewModel DisconnectInBackground { get; set; }

        public Command<bool> DisconnectInBackgroundCommand => _disconnectInBackgroundCommand ?? (_disconnectInBackgroundCommand = new Command<bool>(OnDisconnectInBackgroundCommand));

        /// <summary>
        /// Stores the preference in Settings and mirrors the toggle. The disconnect itself happens
        /// elsewhere in response to the stored value.
        /// </summary>
        private void OnDisconnectInBackgroundCommand(bool enable)
        {
            _log.Trace("OnDisconnectInBackgroundCommand: " + enable);

            Settings.DisconnectInBackground = enable;
            DisconnectInBackground.Toggled = enable;
        }

        public BooleanEntryViewModel ShowSimulator { get; set; }
        public Command<bool> ShowSimulatorCommand => _switchShowSimulatorCommand ?? (_switchShowSimulatorCommand = new Command<bool>(OnSwitchShowSimulatorCommand));
        /// <summary>
        /// Returns when the toggle already holds the value. Otherwise it updates the toggle first
        /// and then calls AppViewModel.EnableSimulator.
        /// </summary>
        private void OnSwitchShowSimulatorCommand(bool enable)
        {
            if (ShowSimulator.Toggled == enable)
            {
                return;
            }

            _log.Trace("OnSwitchShowSimulatorCommand: " + enable);
            ShowSimulator.Toggled = enable;
            AppViewModel.EnableSimulator(enable, true);
        }

        public ActionEntryViewModel Feedback { get; private set; }
        public Command FeedbackCommand => _feedbackCommand ?? (_feedbackCommand = new Command(OnFeedbackCommand));
        /// <summary>
        /// Opens a prefilled email. The body starts with blank lines for the user's text, then a
        /// separator line, the app version and build, and the device's manufacturer, platform, OS
        /// version, model and name. The latest log files are attached. If no email account can
        /// send, it alerts and returns.
        /// </summary>
        private async void OnFeedbackCommand()
        {
            _log.Trace("OnFeedbackCommand");

            var versionProvider = DependencyService.Get<IVersionService>();
            var emailService = DependencyService.Get<IEmailService>();

            // Android attachment sharing goes through the file provider set here, before any email
            // is built.
            emailService.FileProviderAndroid = "com.calladex.xlorvavia.fileprovider";

            if (!emailService.CanSendEmail)
            {
                await AppViewModel.AlertAsync("No email configured", "You need to configure an email address in order to be able to send an email.", "OK");
                return;
            }

            // Three blank lines come before the separator, leaving space at the top for the user
            // to write.
            var body = Environment.NewLine + Environment.NewLine + Environment.NewLine + "--" + Environment.NewLine;
            body = body + "App: " + versionProvider.Version + ", build " + versionProvider.Build + Environment.NewLine;
            body += $"Device: {DeviceInfo.Manufacturer} {DeviceInfo.Platform} {DeviceInfo.Version} {DeviceInfo.Model} {DeviceInfo.Name} {Environment.NewLine}";
            
            // Can be empty, in which case the email is opened without attachments.
            var files = GetLogFiles();

            emailService.OpenEmail("feedback@vendor.example", "Feedback " + App.Name, body, files.ToArray());
        }

        /// <summary>
        /// Copies the latest log file entries from the app's file logger into a new list. A null
        /// result gives an empty list rather than null.
        /// </summary>
        private List<string> GetLogFiles()
        {
            var files = new List<string>();
            var logFiles = AppViewModel.FileLogger.Latest();
            if (logFiles != null)
            {
                foreach (var file in logFiles)
                {
                    files.Add(file);
                }
            }
            return files;
        }

        #endregion
    }
}
