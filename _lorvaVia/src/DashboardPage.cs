/*
 * Builds a dashboard screen with solar, battery and consumption panels, two relay indicators, two
 * animated activity strips and a connection marker, placed in proportional absolute layouts chosen
 * by device idiom and orientation. When a DashboardViewModel becomes the binding context, the page
 * takes its BMS object, subscribes to that object's PropertyChanged event and then makes the BMS
 * the binding context, so the string-path bindings set in the constructor resolve against it. Each
 * BMS change is marshalled to the main thread and copied into the matching value view, and
 * connection or relay changes also refresh the relay indicators. A 250 ms timer drives a six-step
 * counter that fades three dots in turn on each activity strip while the BMS reports that side as
 * active.
 */
using Plugin.Badge.Abstractions;
using System.ComponentModel;
using System.Threading;
using _velreRia;
using _123Helpers;
using _lorvaVia.Model;
using _lorvaVia.Views;
using Xamarin.Forms;
using _lorvaVia.ViewModels;

namespace _lorvaVia
{
    public class DashboardPage : BaseContentPage<DashboardViewModel>
    {
        private readonly RelayStateView _allowToChargeView;
        private readonly RelayStateView _allowToDischargeView;
        private readonly ActivityView _solarActivityView;
        private readonly ActivityView _consumptionActivityView;
        private readonly ConnectionStatusView _connectionStatusView;
        /// <summary>
        /// Both layouts are built once and reused; OnOrientationChanged empties and refills them
        /// with the same child view instances instead of creating new views.
        /// </summary>
        private readonly AbsoluteLayout _portraitLayout;
        private readonly AbsoluteLayout _landscapeLayout;

        private readonly SolarPanelImageView _solarPanelImageView;
        private readonly SolarPanelValuesView _solarPanelValuesView;
        private readonly BatteryPanelImageView _batteryPanelImageView;
        private readonly BatteryPanelValuesView _batteryPanelValuesView;
        private readonly ConsumptionPanelImageView _consumptionPanelImageView;
        private readonly ConsumptionPanelValuesView _consumptionPanelValuesView;

        private static SystemLog _log = new SystemLog(typeof(DashboardPage));
        /// <summary>
        /// Fires on a thread-pool thread, not the UI thread, so its callback has to marshal any
        /// view work through Device.BeginInvokeOnMainThread.
        /// </summary>
        private Timer _activityAnimator;
        /// <summary>
        /// Animation phase counter that cycles through 1 to 6 and is shared by both activity
        /// strips, so their dots move in step.
        /// </summary>
        private int _currentStep = 1;
        /// <summary>
        /// Backing field for the BMS property; only the setter changes it, so the PropertyChanged
        /// subscription always follows the current instance.
        /// </summary>
        private BMS _bms;

        public DashboardPage()
        {
            BackgroundColor = Color.Black;
            Title = "Dashboard";
            IconImageSource = "tab_dashboard.png";
            // The badge text binding resolves against the current binding context, which the BMS
            // setter later replaces with the BMS object itself.
            SetBinding(TabBadge.BadgeTextProperty, new Binding($"BadgeText"));

            _solarActivityView = new ActivityView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            _consumptionActivityView = new ActivityView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            // The first tick comes 250 ms after construction, and then one comes every 250 ms; a
            // full six-step dot cycle therefore takes 1.5 seconds.
            _activityAnimator = new Timer(OnTimerChanged, null, 250, 250);
            _allowToChargeView = new RelayStateView { HorizontalOptions = LayoutOptions.FillAndExpand };
            _allowToDischargeView = new RelayStateView { HorizontalOptions = LayoutOptions.FillAndExpand };

            _solarPanelImageView = new SolarPanelImageView { HorizontalOptions = LayoutOptions.Center };
            _solarPanelImageView.SetBinding(SolarPanelImageView.PercentageProperty, "SolarPercentage");
            _solarPanelValuesView = new SolarPanelValuesView { HorizontalOptions = LayoutOptions.FillAndExpand };
            // Both the solar and consumption value views are hidden whenever
            // CanMeasureProductionConsumption on the binding context is false.
            _solarPanelValuesView.SetBinding(IsVisibleProperty, "CanMeasureProductionConsumption");

            _batteryPanelImageView = new BatteryPanelImageView { HorizontalOptions = LayoutOptions.Center };
            _batteryPanelImageView.SetBinding(BatteryPanelImageView.PercentageProperty, "BatteryStateOfCharge");
            _batteryPanelImageView.SetBinding(BatteryPanelImageView.ErrorStateProperty, "ErrorState");
            _batteryPanelValuesView = new BatteryPanelValuesView();

            _consumptionPanelImageView = new ConsumptionPanelImageView { HorizontalOptions = LayoutOptions.Center };
            _consumptionPanelImageView.SetBinding(ConsumptionPanelImageView.PercentageProperty, "ConsumptionPowerPercentage");
            _consumptionPanelValuesView = new ConsumptionPanelValuesView();
            _consumptionPanelValuesView.SetBinding(IsVisibleProperty, "CanMeasureProductionConsumption");

            _connectionStatusView = new ConnectionStatusView();
            _connectionStatusView.SetBinding(ConnectionStatusView.IsConnectedProperty, "Connected");

            _portraitLayout = new AbsoluteLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            _landscapeLayout = new AbsoluteLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            // Content is then set straight to the portrait layout, so the page starts in portrait
            // until OnOrientationChanged reports otherwise.
            PortraitContent = _portraitLayout;
            LandscapeContent = _landscapeLayout;
            
            FillPortraitLayout(_portraitLayout);

            // Device.OnPlatform picks 10 on iOS and 0 on Android and Windows Phone, so only iOS
            // gets top padding.
            Padding = new Thickness(10, Device.OnPlatform(10, 0, 0), 10, 5);

            Content = PortraitContent;

            // The BMS setter below sets BindingContext again, which raises this event a second
            // time; the type test makes that nested call return at once because the new context is
            // not a DashboardViewModel.
            BindingContextChanged += (sender, args) =>
            {
                if (!(BindingContext is DashboardViewModel viewModel))
                    return;

                ViewModel = viewModel;

                // Assigning BMS subscribes to it and rebinds the page to it, so the view model's
                // commands must be read from the local variable, not from BindingContext.
                BMS = viewModel.BMS;
                _batteryPanelValuesView.BatteryStateOfCharge.InfoButton.Command = viewModel.ShowNotCalibratedCommand;

                _allowToChargeView.UpdateCommand(viewModel.ShowChargeRelayInfoCommand);
                _allowToDischargeView.UpdateCommand(viewModel.ShowDischargeRelayInfoCommand);
            };
        }

        /// <summary>
        /// Adds every child view with proportional bounds (AbsoluteLayoutFlags.All): width and
        /// height are fractions of the layout, and x or y places the view so that 0 aligns its left
        /// or top edge and 1 aligns its right or bottom edge with the layout's edge.
        /// </summary>
        private void FillPortraitLayout(AbsoluteLayout absoluteLayout)
        {
            if (Device.Idiom == TargetIdiom.Tablet)
            {
                // Layout for tablets
                absoluteLayout.Children.Add(_solarPanelImageView, new Rectangle(0.1, 0, 0.33, 0.29), AbsoluteLayoutFlags.All);
                // Example: a width of 0.7 leaves 0.3 of the width free, and x = 0.95 puts the left
                // edge at 0.95 × 0.3 = 0.285 of the layout width, so the values sit near the right
                // edge.
                absoluteLayout.Children.Add(_solarPanelValuesView, new Rectangle(0.95, 0.08, 0.7, 0.2), AbsoluteLayoutFlags.All);
                absoluteLayout.Children.Add(_solarActivityView, new Rectangle(0.15, 0.33, 0.2, 0.0625), AbsoluteLayoutFlags.All);
                absoluteLayout.Children.Add(_allowToChargeView, new Rectangle(0.40, 0.33, 0.15, 1 / 24.0), AbsoluteLayoutFlags.All);
                absoluteLayout.Children.Add(_batteryPanelImageView, new Rectangle(0.1, 0.52, 0.3, 0.26), AbsoluteLayoutFlags.All);
                absoluteLayout.Children.Add(_batteryPanelValuesView, new Rectangle(0.95, 0.53, 0.7, 0.2), AbsoluteLayoutFlags.All);
                absoluteLayout.Children.Add(_consumptionActivityView, new Rectangle(0.15, 0.7, 0.2, 0.0625), AbsoluteLayoutFlags.All);
                absoluteLayout.Children.Add(_allowToDischargeView, new Rectangle(0.40, 0.7, 0.15, 1 / 24.0), AbsoluteLayoutFlags.All);
                // A y of 1 - 0.008 = 0.992 pins this image almost flush with the bottom of the
                // layout.
                absoluteLayout.Children.Add(_consumptionPanelImageView, new Rectangle(0.1, 1 - 0.008, 0.3, 0.27), AbsoluteLayoutFlags.All);
                absoluteLayout.Children.Add(_consumptionPanelValuesView, new Rectangle(0.95, 0.9, 0.7, 0.2), AbsoluteLayoutFlags.All);
                absoluteLayout.Children.Add(_connectionStatusView, new Rectangle(0.008, 1 - 0.004, 0.04, 0.06), AbsoluteLayoutFlags.All);
            }
            else
            {
                // Layout for other devices
                absoluteLayout.Children.Add(_solarPanelImageView, new Rectangle(0.15, 0, 0.33, 0.29), AbsoluteLayoutFlags.All);
                absoluteLayout.Children.Add(_solarPanelValuesView, new Rectangle(0.75, 0.12, 0.5, 0.2), AbsoluteLayoutFlags.All);
                absoluteLayout.Children.Add(_solarActivityView, new Rectangle(0.2, 0.33, 0.2, 0.0625), AbsoluteLayoutFlags.All);
                absoluteLayout.Children.Add(_allowToChargeView, new Rectangle(0.5, 0.33, 0.2, 1 / 16.0), AbsoluteLayoutFlags.All);
                absoluteLayout.Children.Add(_batteryPanelImageView, new Rectangle(0.16, 0.52, 0.3, 0.26), AbsoluteLayoutFlags.All);
                absoluteLayout.Children.Add(_batteryPanelValuesView, new Rectangle(0.75, 0.53, 0.5, 0.2), AbsoluteLayoutFlags.All);
                absoluteLayout.Children.Add(_consumptionActivityView, new Rectangle(0.2, 0.7, 0.2, 0.0625), AbsoluteLayoutFlags.All);
                absoluteLayout.Children.Add(_allowToDischargeView, new Rectangle(0.5, 0.7, 0.2, 1 / 16.0), AbsoluteLayoutFlags.All);
                absoluteLayout.Children.Add(_consumptionPanelImageView, new Rectangle(0.18, 1 - 0.015, 0.25, 0.25), AbsoluteLayoutFlags.All);
                absoluteLayout.Children.Add(_consumptionPanelValuesView, new Rectangle(0.75, 0.9, 0.5, 0.2), AbsoluteLayoutFlags.All);
                absoluteLayout.Children.Add(_connectionStatusView, new Rectangle(0.008, 1 - 0.004, 0.04, 0.04), AbsoluteLayoutFlags.All);
            }
        }

        /// <summary>
        /// Landscape arranges the three panels side by side (x near 0, 0.5 and 0.97) with their
        /// values below them; unlike portrait, it adds no relay indicators.
        /// </summary>
        private void FillLandscapeLayout(AbsoluteLayout absoluteLayout)
        {
            if (Device.Idiom == TargetIdiom.Tablet)
            {
                // Layout for tablets
                absoluteLayout.Children.Add(_solarPanelImageView, new Rectangle(0.04, 0.1, 0.27, 0.5), AbsoluteLayoutFlags.All);
                absoluteLayout.Children.Add(_solarPanelValuesView, new Rectangle(0, 0.75, 0.35, 0.2), AbsoluteLayoutFlags.All);
                absoluteLayout.Children.Add(_solarActivityView, new Rectangle(0.32, 0.3, 0.09, 0.12), AbsoluteLayoutFlags.All);
                absoluteLayout.Children.Add(_batteryPanelImageView, new Rectangle(0.5, 0.2, 0.2, 0.42), AbsoluteLayoutFlags.All);
                absoluteLayout.Children.Add(_batteryPanelValuesView, new Rectangle(0.5, 0.75, 0.3, 0.2), AbsoluteLayoutFlags.All);
                absoluteLayout.Children.Add(_consumptionActivityView, new Rectangle(0.68, 0.3, 0.1, 0.12), AbsoluteLayoutFlags.All);
                absoluteLayout.Children.Add(_consumptionPanelImageView, new Rectangle(0.97, 0.2, 0.3, 0.4), AbsoluteLayoutFlags.All);
                absoluteLayout.Children.Add(_consumptionPanelValuesView, new Rectangle(0.97, 0.75, 0.35, 0.2), AbsoluteLayoutFlags.All);
                absoluteLayout.Children.Add(_connectionStatusView, new Rectangle(0.004, 0.99, 0.06, 0.06), AbsoluteLayoutFlags.All);
            }
            else
            {
                // Layout for other devices
                absoluteLayout.Children.Add(_solarPanelImageView, new Rectangle(0.04, 0.1, 0.27, 0.5), AbsoluteLayoutFlags.All);
                absoluteLayout.Children.Add(_solarPanelValuesView, new Rectangle(0.04, 0.75, 0.3, 0.2), AbsoluteLayoutFlags.All);
                absoluteLayout.Children.Add(_solarActivityView, new Rectangle(0.32, 0.3, 0.09, 0.12), AbsoluteLayoutFlags.All);
                absoluteLayout.Children.Add(_batteryPanelImageView, new Rectangle(0.5, 0.2, 0.24, 0.42), AbsoluteLayoutFlags.All);
                absoluteLayout.Children.Add(_batteryPanelValuesView, new Rectangle(0.5, 0.75, 0.3, 0.2), AbsoluteLayoutFlags.All);
                absoluteLayout.Children.Add(_consumptionActivityView, new Rectangle(0.68, 0.3, 0.1, 0.12), AbsoluteLayoutFlags.All);
                absoluteLayout.Children.Add(_consumptionPanelImageView, new Rectangle(0.97, 0.2, 0.3, 0.4), AbsoluteLayoutFlags.All);
                absoluteLayout.Children.Add(_consumptionPanelValuesView, new Rectangle(0.97, 0.75, 0.3, 0.2), AbsoluteLayoutFlags.All);
                absoluteLayout.Children.Add(_connectionStatusView, new Rectangle(0.004, 0.99, 0.04, 0.04), AbsoluteLayoutFlags.All);
            }
        }

        /// <summary>
        /// Changing the BMS unhooks the old instance's handler before hooking the new one, so a
        /// replaced BMS no longer pushes updates into this page.
        /// </summary>
        public BMS BMS
        {
            get => _bms;
            set
            {
                // Reassigning the same instance returns early, which avoids a double subscription
                // and a needless rebind.
                if (_bms == value)
                    return;

                if (_bms != null)
                    _bms.PropertyChanged -= OnBmsPropertyChanged;
                
                _bms = value;

                if (_bms != null)
                    _bms.PropertyChanged += OnBmsPropertyChanged;

                // After this line, bindings such as SolarPercentage, BatteryStateOfCharge and
                // Connected resolve against the BMS object and not against the view model.
                BindingContext = BMS;
                UpdateRelayStates();
            }
        }

        /// <summary>
        /// Values are pushed into the value views by hand instead of through bindings; each case
        /// copies one named property from the current BMS into its matching view.
        /// </summary>
        private void OnBmsPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // PropertyChanged can be raised from any thread, so every view update is queued onto
            // the UI thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                switch (e.PropertyName)
                {
                    case "SolarCurrent":
                        _solarPanelValuesView.SolarCurrent.Value = BMS.SolarCurrent;
                        break;

                    case "SolarPower":
                        _solarPanelValuesView.SolarPower.Value = BMS.SolarPower;
                        break;

                    case "SolarEnergyCollectedToday":
                        _solarPanelValuesView.SolarEnergyCollectedToday.Value = BMS.SolarEnergyCollectedToday;
                        break;

                    case "SolarEnergyCollectedTotal":
                        _solarPanelValuesView.SolarEnergyCollectedTotal.Value = BMS.SolarEnergyCollectedTotal;
                        break;

                    case "BatteryCurrent":
                        _batteryPanelValuesView.BatteryCurrent.Value = BMS.BatteryCurrent;
                        break;

                    case "BatteryPower":
                        _batteryPanelValuesView.BatteryPower.Value = BMS.BatteryPower;
                        break;

                    case "BatteryEnergyStored":
                        _batteryPanelValuesView.BatteryEnergyStored.Value = BMS.BatteryEnergyStored;
                        break;

                    case "BatteryStateOfCharge":
                        _batteryPanelValuesView.BatteryStateOfCharge.Value = BMS.BatteryStateOfCharge;
                        break;

                    case "BatteryVoltage":
                        _batteryPanelValuesView.BatteryVoltage.Value = BMS.BatteryVoltage;
                        break;

                    case "ConsumptionCurrent":
                        _consumptionPanelValuesView.ConsumptionCurrent.Value = BMS.ConsumptionCurrent;
                        break;

                    case "ConsumptionPower":
                        _consumptionPanelValuesView.ConsumptionPower.Value = BMS.ConsumptionPower;
                        break;

                    case "EnergyConsumedToday":
                        _consumptionPanelValuesView.EnergyConsumedToday.Value = BMS.EnergyConsumedToday;
                        break;

                    case "EnergyConsumedTotal":
                        _consumptionPanelValuesView.EnergyConsumedTotal.Value = BMS.EnergyConsumedTotal;
                        break;

                    // An error-state change shows the calibration info button based on
                    // StateOfChargeNotCalibrated alone, whereas the other cases also require
                    // Connected.
                    case "ErrorState":
                        _batteryPanelImageView.ErrorState = BMS.ErrorState;
                        _batteryPanelValuesView.BatteryStateOfCharge.InfoButton.IsVisible = BMS.StateOfChargeNotCalibrated;
                        break;

                    // Nothing to do here: the activity timer reads IsSolarActive and
                    // IsConsumptionActive on every tick.
                    case "IsSolarActive":
                        break;

                    case "StateOfChargeNotCalibrated":
                        _batteryPanelValuesView.BatteryStateOfCharge.InfoButton.IsVisible = BMS.Connected && BMS.StateOfChargeNotCalibrated;
                        break;

                    case "IsConsumptionActive":
                        break;

                    // Only Connected, AllowToDischarge, AllowToCharge and CommunicationError
                    // refresh the info button and both relay indicators; any other property name
                    // is ignored.
                    default:
                        if (e.PropertyName == "Connected" || e.PropertyName == "AllowToDischarge" || e.PropertyName == "AllowToCharge" || e.PropertyName == "CommunicationError")
                        {
                            _batteryPanelValuesView.BatteryStateOfCharge.InfoButton.IsVisible = BMS.Connected && BMS.StateOfChargeNotCalibrated;
                            UpdateRelayStates();
                        }
                        break;
                }
            });
        }

        /// <summary>
        /// Maps each allow flag to a relay state, true to Closed and false to Open, and passes both
        /// views the same second flag, which is true only when the BMS is neither connected nor
        /// reporting a communication error.
        /// </summary>
        private void UpdateRelayStates()
        {
            var newChargeValue = BMS.AllowToCharge ? RelayState.Closed : RelayState.Open;
            _allowToChargeView.Update(newChargeValue, !BMS.Connected && !BMS.CommunicationError);

            var newDischargeValue = BMS.AllowToDischarge ? RelayState.Closed : RelayState.Open;
            _allowToDischargeView.Update(newDischargeValue, !BMS.Connected && !BMS.CommunicationError);
        }

        /// <summary>
        /// Empties both layouts before refilling one of them, so each shared child view instance
        /// sits in only the layout that is about to be shown.
        /// </summary>
        public override void OnOrientationChanged(OrientationEnum orientation)
        {
            base.OnOrientationChanged(orientation);

            _portraitLayout.Children.Clear();
            _landscapeLayout.Children.Clear();

            // Each activity strip gets the new orientation so it can arrange its dots to match the
            // layout it is about to join.
            _consumptionActivityView.Orientation = orientation;
            _solarActivityView.Orientation = orientation;

            if (orientation == OrientationEnum.Landscape)
            {
                FillLandscapeLayout(_landscapeLayout);
                Content = _landscapeLayout;
            }
            else
            {
                FillPortraitLayout(_portraitLayout);
                Content = _portraitLayout;
            }
        }

        /// <summary>
        /// Advances the shared animation counter by one on each tick and lets HandleStep act on
        /// each strip.
        /// </summary>
        private void OnTimerChanged(object state)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                // BMS is only set once a DashboardViewModel arrives as binding context; a tick
                // queued before then does nothing.
                if (BMS == null)
                {
                    return;
                }
                // Both strips are handled with the same step before the counter moves on, so their
                // dots stay in phase.
                HandleStep(_solarActivityView, _currentStep, BMS.IsSolarActive);
                HandleStep(_consumptionActivityView, _currentStep, BMS.IsConsumptionActive);
                _currentStep++;

                // The counter wraps from 7 back to 1, giving the cycle 1, 2, 3, 4, 5, 6, 1 and so
                // on; odd steps change nothing, so a dot changes every other tick, once every 500
                // ms.
                if (_currentStep == 7)
                {
                    _currentStep = 1;
                }
            });
        }

        /// <summary>
        /// An inactive strip is switched off on every tick; an active one changes its dots only
        /// when the shared counter is at 2, 4 or 6.
        /// </summary>
        private void HandleStep(ActivityView view, int step, bool isActive)
        {
            if (!isActive)
            {
                view.Off();
                return;
            }

            switch (_currentStep)
            {
                // Step 2 starts a new pass: Dot1 fades in over 200 ms and Dot3, left lit by step
                // 6, is cleared at once.
                case 2:
                    view.Dot1.FadeOn(200);
                    view.Dot3.FadeOff(0);
                    break;
                // Step 4 moves the light from Dot1 to Dot2, with a slower 300 ms fade-out that
                // briefly overlaps the 200 ms fade-in.
                case 4:
                    view.Dot1.FadeOff(300);
                    view.Dot2.FadeOn(200);
                    break;
                // Step 6 moves the light from Dot2 to Dot3, which stays lit until the next step 2
                // clears it.
                case 6:
                    view.Dot2.FadeOff(300);
                    view.Dot3.FadeOn(200);
                    break;
            }
        }
    }
}
