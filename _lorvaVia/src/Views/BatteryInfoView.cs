/*
 * Shows a framed "Battery info" card with a header and five BatteryInfoStatusView rows. Each row
 * starts at "-". The string properties write straight into the rows' values. Row visibility is
 * bound to two flags on the inherited BindingContext. State of health, usable capacity and charge
 * cycles follow HasValidBatteryInfoCapacityAndCycles, and the two energy rows follow
 * HasValidBatteryInfoEnergyTotals. The two write-only pending properties drop the unit text while
 * a value is not yet available.
 */
namespace _lorvaVia.Views
{
    using _velreRia;
    using _123Helpers;


    using Xamarin.Forms;

    public class BatteryInfoView : ContentView
    {
        private readonly BatteryInfoStatusView _stateOfHealthView;
        private readonly BatteryInfoStatusView _batteryMeasuredCapacityView;
        private readonly BatteryInfoStatusView _chargedDischargedEnergyTodayView;
        private readonly BatteryInfoStatusView _chargedEnergyTotalView;
        private readonly BatteryInfoStatusView _chargeCyclesView;

        public BatteryInfoView()
        {
            // The header is a plain Label, not a status row, so the visibility bindings never hide
            // it.
            var battInfo = new Label { Text = "Battery info", Style = SharedStyles.GetStyle(SharedStylesEnum.HeaderLabelDark) };

            _stateOfHealthView = new BatteryInfoStatusView { Title = "State of Health", Value = "-", Unit = "%" };
            // The path is resolved against whatever BindingContext this view inherits, so these
            // rows show or hide together with that context's flag.
            _stateOfHealthView.SetBinding(IsVisibleProperty, "HasValidBatteryInfoCapacityAndCycles");

            _batteryMeasuredCapacityView = new BatteryInfoStatusView { Title = "Usable battery capacity", Value = "-", Unit = "kWh" };
            _batteryMeasuredCapacityView.SetBinding(IsVisibleProperty, "HasValidBatteryInfoCapacityAndCycles");

            _chargedDischargedEnergyTodayView = new BatteryInfoStatusView { Title = "Charged / discharged energy today", Value = "-", Unit = "kWh" };
            // The two energy rows use a separate flag, so they can be shown while the capacity
            // rows are hidden, and the reverse.
            _chargedDischargedEnergyTodayView.SetBinding(IsVisibleProperty, "HasValidBatteryInfoEnergyTotals");

            _chargedEnergyTotalView = new BatteryInfoStatusView { Title = "Charged energy total", Value = "-", Unit = "kWh" };
            _chargedEnergyTotalView.SetBinding(IsVisibleProperty, "HasValidBatteryInfoEnergyTotals");

            // Charge cycles is a plain count, so its unit column stays empty.
            _chargeCyclesView = new BatteryInfoStatusView { Title = "Charge cycles", Value = "-", Unit = "" };
            _chargeCyclesView.SetBinding(IsVisibleProperty, "HasValidBatteryInfoCapacityAndCycles");

            var layout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Margin = new Thickness(12),
                Children =
                {
                    battInfo,
                    _stateOfHealthView, _batteryMeasuredCapacityView,
                    _chargedDischargedEnergyTodayView,  _chargedEnergyTotalView, _chargeCyclesView ,
                }

            };

            // The StackLayout, with its 12-unit margin, sits inside a Frame styled by the shared
            // BorderFrame style.
            Content = new Frame { Style = SharedStyles.GetStyle(SharedStylesEnum.BorderFrame), Content = layout };
        }

        public bool IsBatteryStateOfHealthPending
        {
            // Write-only. True blanks the unit so a placeholder value is not shown with "%". False
            // restores the "%".
            set => _stateOfHealthView.Unit = value ? "" : "%";
        }

        public bool IsBatteryCapacityPending
        {
            // Same as above for the capacity row, toggling between empty and "kWh".
            set => _batteryMeasuredCapacityView.Unit = value ? "" : "kWh";
        }

        public string BatteryStateOfHealth
        {
            set => _stateOfHealthView.Value = value;
            get => _stateOfHealthView.Value;
        }

        public string BatteryMeasuredCapacity
        {
            set => _batteryMeasuredCapacityView.Value = value;
            get => _batteryMeasuredCapacityView.Value;
        }

        public string ChargedDischargedEnergyToday
        {
            set => _chargedDischargedEnergyTodayView.Value = value;
            get => _chargedDischargedEnergyTodayView.Value;
        }

        public string ChargedEnergyTotal
        {
            set => _chargedEnergyTotalView.Value = value;
            get => _chargedEnergyTotalView.Value;
        }

        public string ChargeCycles
        {
            set => _chargeCyclesView.Value = value;
            get => _chargeCyclesView.Value;
        }

    }
}
