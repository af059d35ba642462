/*
 * Turns change notifications from the shared BMS object into bindable, display-ready properties
 * for a details page: battery capacity, energy and cycle text, minimum and maximum cell voltage,
 * error flags, a badge string and a mirrored list of cells. Start reads every value once through
 * RefreshState. After that, OnBMSPropertyChanged routes each changed BMS property name to the one
 * update method that owns its group. Numeric readings are formatted to strings here, using "-" for
 * values that fail IsValid and "Pending measurement" for placeholder readings. Five commands show
 * an alert explaining an error, but only while the BMS is connected and that error is set.
 */
using _123Connection;
using _lorvaVia.Model;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using Cell = _lorvaVia.Model.Cell;

namespace _lorvaVia.ViewModels
{
    public class DetailsViewModel : BmsViewModel
    {
        /// <summary>
        /// Backing fields for BadgeText and the five error-flag properties, which UpdateCellState
        /// copies from BMS.
        /// </summary>
        string _badgeText;
        bool _communicationError, _exceedTmax, _exceedTmin, _exceedVmax, _exceedVmin;
        /// <summary>
        /// Filled only when BMS reports a Cells change, because RefreshState does not touch it;
        /// until that notification arrives the list stays empty.
        /// </summary>
        public ObservableCollection<Cell> Cells { get; set; } = new ObservableCollection<Cell>();

        public DetailsViewModel(AppViewModel appViewModel) : base(appViewModel)
        {
        }

        public override void Start()
        {
            base.Start();
            // Reads every current value at once, because the property handler reacts only to later
            // changes; without this the page would show defaults until each BMS value changed.
            RefreshState();
        }

        protected override void OnBMSPropertyChanged(string property)
        {
            base.OnBMSPropertyChanged(property);

            // Each BMS property name maps to an update method that recomputes its whole group, so
            // one change refreshes all related outputs; names not listed here are ignored by this
            // class.
            switch (property)
            {
                case nameof(BMS.Connected):
                    IsConnected = BMS.Connected;
                    break;
                case nameof(BMS.BatteryStateOfHealth):
                case nameof(BMS.BatteryFactoryCapacity):
                case nameof(BMS.BatteryMeasuredCapacity):
                case nameof(BMS.ChargedEnergyToday):
                case nameof(BMS.ChargedEnergyTotal):
                case nameof(BMS.DischargedEnergyToday):
                case nameof(BMS.DischargedEnergyTotal):
                case nameof(BMS.ChargeCycles):
                case nameof(BMS.DischargeCycles):
                    UpdateBatteryInfo();
                    break;
                case nameof(BMS.MinVoltageCellNr):
                case nameof(BMS.MaxVoltageCellNr):
                case nameof(BMS.MinVoltage):
                case nameof(BMS.MaxVoltage):
                    UpdateCellSummary();
                    break;
                case nameof(BMS.CommunicationError):
                case nameof(BMS.ExceedTmax):
                case nameof(BMS.ExceedTmin):
                case nameof(BMS.ExceedVmax):
                case nameof(BMS.ExceedVmin):
                case nameof(BMS.NrCellsWithErrors):
                    UpdateCellState();
                    break;
                case nameof(BMS.Cells):
                    // Clearing and re-adding changes the contents in place, so bindings keep
                    // holding the same collection instance.
                    Cells.Clear();
                    // Iterates a copy of BMS.Cells, so a change to the source collection during
                    // the loop does not disturb enumeration.
                    foreach (Cell cell in new List<Cell>(BMS.Cells))
                    {
                        Cells.Add(cell);
                    }
                    break;
            }
        }

        /// <summary>
        /// Called from Start; it brings every output except Cells in line with BMS, whatever
        /// notifications have or have not arrived.
        /// </summary>
        void RefreshState()
        {
            IsConnected = BMS.Connected;
            UpdateBatteryInfo();
            UpdateCellSummary();
            UpdateCellState();
        }

        void UpdateBatteryInfo()
        {
            // The pending flags are set before the formatting calls below because
            // GetBatteryStateOfHealthStatus and GetBatteryMeasuredCapacity read them; reversing
            // the order would format against the previous reading's flags.
            IsBatteryMeasuredCapacityPending = BMS.BatteryMeasuredCapacity == 0;
            // A raw state of health of exactly 255 is treated as pending.
            IsBatteryStateOfHealthPending = BMS.BatteryStateOfHealth == 255;
            BatteryStateOfHealth = GetBatteryStateOfHealthStatus(BMS.BatteryStateOfHealth);
            BatteryMeasuredCapacity = GetBatteryMeasuredCapacity(BMS.BatteryMeasuredCapacity);
            // Joins both daily values as "charged / discharged", each side formatted on its own;
            // for example 1.234 and 0.5 give "1.23 / 0.50", and a missing charged value gives "- /
            // 0.50".
            ChargedDischargedEnergyToday = RoundedEnergyToday(BMS.ChargedEnergyToday, BMS.HasChargedEnergyToday) + " / " + RoundedEnergyToday(BMS.DischargedEnergyToday, BMS.HasDischargedEnergyToday);
            ChargedEnergyTotal = RoundedEnergyTotal(BMS.ChargedEnergyTotal);
            DischargedEnergyTotal = RoundedEnergyTotal(BMS.DischargedEnergyTotal);
            ChargeCycles = RoundedCycles(BMS.ChargeCycles);
            DischargeCycles = RoundedCycles(BMS.DischargeCycles);
            // Capacity and cycles count as valid only on firmware at or above Firmware3_3_0 and
            // only when all four readings pass IsValid, so one failing reading hides the whole
            // group.
            HasValidBatteryInfoCapacityAndCycles = BMS.FirmwareVersion >= BMS.Firmware3_3_0 && BMS.BatteryStateOfHealth.IsValid() && BMS.BatteryMeasuredCapacity.IsValid() && BMS.ChargeCycles.IsValid() && BMS.DischargeCycles.IsValid();
            HasValidBatteryInfoEnergyTotals = BMS.HasBatteryEnergyTotals && BMS.ChargedEnergyToday.IsValid() && BMS.DischargedEnergyToday.IsValid() && BMS.ChargedEnergyTotal.IsValid() && BMS.DischargedEnergyTotal.IsValid();
            // The battery section is shown when at least one of the two groups is valid.
            IsBatteryInfoVisible = HasValidBatteryInfoCapacityAndCycles || HasValidBatteryInfoEnergyTotals;
        }

        void UpdateCellSummary()
        {
            MinVoltage = BMS.MinVoltage;
            MinVoltageCellNr = BMS.MinVoltageCellNr;
            MaxVoltage = BMS.MaxVoltage;
            MaxVoltageCellNr = BMS.MaxVoltageCellNr;
        }

        /// <summary>
        /// Copies the five flags, then rebuilds the badge from the same BMS values.
        /// </summary>
        void UpdateCellState()
        {
            CommunicationError = BMS.CommunicationError;
            ExceedTmax = BMS.ExceedTmax;
            ExceedTmin = BMS.ExceedTmin;
            ExceedVmax = BMS.ExceedVmax;
            ExceedVmin = BMS.ExceedVmin;
            UpdateBadge();
        }

        /// <summary>
        /// Shows the error count when any cell reports errors, "!" when no cell errors are counted
        /// but a flag is set, and an empty string otherwise. For example, 3 cells with errors gives
        /// "3" even if flags are also set, while 0 cells plus ExceedVmax gives "!".
        /// </summary>
        public void UpdateBadge()
        {
            if (BMS.NrCellsWithErrors == 0)
            {
                if (BMS.CommunicationError || BMS.ExceedTmin || BMS.ExceedTmax || BMS.ExceedVmin || BMS.ExceedVmax)
                {
                    BadgeText = "!";
                    return;
                }
            }

            if (BMS.NrCellsWithErrors > 0)
            {
                BadgeText = BMS.NrCellsWithErrors.ToString();
                return;
            }

            BadgeText = string.Empty;
        }

        /// <summary>
        /// IsValid is checked first, so an invalid value shows "-" even when the pending flag is
        /// set; otherwise a pending reading shows text and a real one is printed without decimals,
        /// e.g. 87 gives "87".
        /// </summary>
        string GetBatteryStateOfHealthStatus(int nr)
        {
            if (!nr.IsValid())
            {
                return "-";
            }

            if (IsBatteryStateOfHealthPending)
            {
                return "Pending measurement";
            }
            else
            {
                return nr.ToString("#");
            }
        }

        /// <summary>
        /// Uses the same order of checks as the state-of-health formatter. A real reading is
        /// divided by 1000 and shown with one decimal, e.g. 105300 gives "105.3".
        /// </summary>
        string GetBatteryMeasuredCapacity(int nr)
        {
            if (!nr.IsValid())
            {
                return "-";
            }

            if (IsBatteryMeasuredCapacityPending)
            {
                return "Pending measurement";
            }
            else
            {
                // ToString follows the current culture, so the decimal separator may be a comma.
                return (nr / 1000.0).ToString("0.0");
            }
        }

        /// <summary>
        /// Shows "-" when the value fails IsValid or the matching Has flag is false; otherwise it
        /// shows two decimals, e.g. 1.234 gives "1.23".
        /// </summary>
        string RoundedEnergyToday(double nr, bool hasValue)
        {
            if (!nr.IsValid() || !hasValue)
            {
                return "-";
            }

            return nr.ToString("0.00");
        }

        /// <summary>
        /// Rounds to a whole number with Math.Round, whose default sends midpoints to the even
        /// neighbour, so 12.5 gives "12" and 13.5 gives "14".
        /// </summary>
        string RoundedEnergyTotal(double nr)
        {
            if (!nr.IsValid())
            {
                return "-";
            }

            return ((int)Math.Round(nr)).ToString("0");
        }

        /// <summary>
        /// Uses the same rounding as RoundedEnergyTotal, e.g. 41.6 cycles gives "42".
        /// </summary>
        string RoundedCycles(double nr)
        {
            if (!nr.IsValid())
            {
                return "-";
            }

            return ((int)Math.Round(nr)).ToString("0");
        }

        #region Properties

        public string BadgeText
        {
            get { return _badgeText; }
            set { SetProperty(ref _badgeText, value); }
        }

        public bool CommunicationError
        {
            get { return _communicationError; }
            set { SetProperty(ref _communicationError, value, nameof(CommunicationError)); }
        }

        public bool ExceedTmax
        {
            get { return _exceedTmax; }
            set { SetProperty(ref _exceedTmax, value, nameof(ExceedTmax)); }
        }

        public bool ExceedTmin
        {
            get { return _exceedTmin; }
            set { SetProperty(ref _exceedTmin, value, nameof(ExceedTmin)); }
        }

        public bool ExceedVmax
        {
            get { return _exceedVmax; }
            set { SetProperty(ref _exceedVmax, value, nameof(ExceedVmax)); }
        }

        public bool ExceedVmin
        {
            get { return _exceedVmin; }
            set { SetProperty(ref _exceedVmin, value, nameof(ExceedVmin)); }
        }

        Command _showErrorInfoCommand;
        /// <summary>
        /// Created on first access and cached in the field, so bindings get the same Command
        /// instance each time.
        /// </summary>
        public Command ShowErrorInfoCommand => _showErrorInfoCommand ?? (_showErrorInfoCommand = new Command(OnErrorInfoCommand));
        async void OnErrorInfoCommand()
        {
            // Acts only while connected with BMS.ErrorState set; otherwise the tap does nothing.
            if (!BMS.Connected || !BMS.ErrorState)
            {
                return;
            }
            
            await AppViewModel.AlertAsync("BMS Error", "There is no BMS communication between the cell boards. Please make sure all cell boards are installed correctly and the interconnection cables are connected.");
        }

        Command _showVhighInfoCommand;
        /// <summary>
        /// Uses the same lazy caching as ShowErrorInfoCommand; its handler alerts only while
        /// connected with ExceedVmax set.
        /// </summary>
        public Command ShowVhighInfoCommand => _showVhighInfoCommand ?? (_showVhighInfoCommand = new Command(OnVhighInfoCommand));
        async void OnVhighInfoCommand()
        {
            if (!BMS.Connected || !BMS.ExceedVmax)
            {
                return;
            }

            await AppViewModel.AlertAsync("V-max Error", "One or more cell voltages are above V-max.");
        }

        Command _showVlowInfoCommand;
        /// <summary>
        /// Alerts only while connected with ExceedVmin set.
        /// </summary>
        public Command ShowVlowInfoCommand => _showVlowInfoCommand ?? (_showVlowInfoCommand = new Command(OnVlowInfoCommand));
        async void OnVlowInfoCommand()
        {
            if (!BMS.Connected || !BMS.ExceedVmin)
            {
                return;
            }

            await AppViewModel.AlertAsync("V-min Error", "One or more cell voltages are below V-min.");
        }

        Command _showTmaxInfoCommand;
        /// <summary>
        /// Alerts only while connected with ExceedTmax set.
        /// </summary>
        public Command ShowTmaxInfoCommand => _showTmaxInfoCommand ?? (_showTmaxInfoCommand = new Command(OnTmaxInfoCommand));
        async void OnTmaxInfoCommand()
        {
            if (!BMS.Connected || !BMS.ExceedTmax)
            {
                return;
            }

            await AppViewModel.AlertAsync("T-max", "One or more cell temperatures are above T-max.");
        }

        Command _showTminInfoCommand;
        /// <summary>
        /// Alerts only while connected with ExceedTmin set.
        /// </summary>
        public Command ShowTminInfoCommand => _showTminInfoCommand ?? (_showTminInfoCommand = new Command(OnTminInfoCommand));
        async void OnTminInfoCommand()
        {
            if (!BMS.Connected || !BMS.ExceedTmin)
            {
                return;
            }

            await AppViewModel.AlertAsync("T-min", "One or more cell temperatures are below T-min.");
        }

        /// <summary>
        /// Computed in UpdateBatteryInfo from the two validity groups below.
        /// </summary>
        bool _isBatteryInfoVisible;
        public bool IsBatteryInfoVisible
        {
            get { return _isBatteryInfoVisible; }
            set { SetProperty(ref _isBatteryInfoVisible, value, nameof(IsBatteryInfoVisible)); }
        }

        bool _hasValidBatteryInfoCapacityAndCycles;
        public bool HasValidBatteryInfoCapacityAndCycles
        {
            get { return _hasValidBatteryInfoCapacityAndCycles; }
            set { SetProperty(ref _hasValidBatteryInfoCapacityAndCycles, value, nameof(HasValidBatteryInfoCapacityAndCycles)); }
        }

        bool _hasValidBatteryInfoEnergyTotals;
        public bool HasValidBatteryInfoEnergyTotals
        {
            get { return _hasValidBatteryInfoEnergyTotals; }
            set { SetProperty(ref _hasValidBatteryInfoEnergyTotals, value, nameof(HasValidBatteryInfoEnergyTotals)); }
        }

        /// <summary>
        /// True when the raw state of health is 255; it also decides the text chosen by
        /// GetBatteryStateOfHealthStatus.
        /// </summary>
        bool _isBatteryStateOfHealthPending;
        public bool IsBatteryStateOfHealthPending
        {
            get { return _isBatteryStateOfHealthPending; }
            set { SetProperty(ref _isBatteryStateOfHealthPending, value,nameof(IsBatteryStateOfHealthPending)); }
        }

        string _batteryStateOfHealth;
        public string BatteryStateOfHealth
        {
            get { return _batteryStateOfHealth; }
            set { SetProperty(ref _batteryStateOfHealth, value, nameof(BatteryStateOfHealth)); }
        }

        /// <summary>
        /// True when the raw measured capacity is 0; it also decides the text chosen by
        /// GetBatteryMeasuredCapacity.
        /// </summary>
        bool _isBatteryMeasuredCapacityPending;
        public bool IsBatteryMeasuredCapacityPending
        {
            get { return _isBatteryMeasuredCapacityPending; }
            set { SetProperty(ref _isBatteryMeasuredCapacityPending, value, nameof(IsBatteryMeasuredCapacityPending)); }
        }

        string _batteryMeasuredCapacity;
        public string BatteryMeasuredCapacity
        {
            get { return _batteryMeasuredCapacity; }
            set { SetProperty(ref _batteryMeasuredCapacity, value, nameof(BatteryMeasuredCapacity)); }
        }

        /// <summary>
        /// Raw BMS values copied unchanged by UpdateCellSummary, with no validity check or
        /// formatting here.
        /// </summary>
        double _minVoltage;
        public double MinVoltage
        {
            get { return _minVoltage; }
            set { SetProperty(ref _minVoltage, value, nameof(MinVoltage)); }
        }

        int _minVoltageCellNr;
        public int MinVoltageCellNr
        {
            get { return _minVoltageCellNr; }
            set { SetProperty(ref _minVoltageCellNr, value, nameof(MinVoltageCellNr)); }
        }

        double _maxVoltage;
        public double MaxVoltage
        {
            get { return _maxVoltage; }
            set { SetProperty(ref _maxVoltage, value, nameof(MaxVoltage)); }
        }

        int _maxVoltageCellNr;
        public int MaxVoltageCellNr
        {
            get { return _maxVoltageCellNr; }
            set { SetProperty(ref _maxVoltageCellNr, value, nameof(MaxVoltageCellNr)); }
        }

        /// <summary>
        /// Combined daily text built in UpdateBatteryInfo from both the charged and discharged
        /// readings.
        /// </summary>
        string _chargedDischargedEnergyToday;
        public string ChargedDischargedEnergyToday
        {
            get { return _chargedDischargedEnergyToday; }
            set { SetProperty(ref _chargedDischargedEnergyToday, value, nameof(ChargedDischargedEnergyToday)); }
        }

        string _dischargedEnergyToday;
        public string DischargedEnergyToday
        {
            get { return _dischargedEnergyToday; }
            set { SetProperty(ref _dischargedEnergyToday, value, nameof(DischargedEnergyToday)); }
        }

        string _chargedEnergyTotal;
        public string ChargedEnergyTotal
        {
            get { return _chargedEnergyTotal; }
            set { SetProperty(ref _chargedEnergyTotal, value, nameof(ChargedEnergyTotal)); }
        }

        string _dischargedEnergyTotal;
        public string DischargedEnergyTotal
        {
            get { return _dischargedEnergyTotal; }
            set { SetProperty(ref _dischargedEnergyTotal, value, nameof(DischargedEnergyTotal)); }
        }

        /// <summary>
        /// Cycle counts as display strings, rounded to whole numbers, with "-" when invalid.
        /// </summary>
        string _chargeCycles;
        public string ChargeCycles
        {
            get { return _chargeCycles; }
            set { SetProperty(ref _chargeCycles, value, nameof(ChargeCycles)); }
        }

        string _dischargeCycles;
        public string DischargeCycles
        {
            get { return _dischargeCycles; }
            set { SetProperty(ref _dischargeCycles, value, nameof(DischargeCycles)); }
        }

        #endregion
    }
}
