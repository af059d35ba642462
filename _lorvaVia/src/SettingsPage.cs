/*
 * Builds the settings screen for a connected device as one scrolling stack of titled card frames.
 * The cards cover the discovered devices, expert mode, system, battery and cell parameters,
 * per-relay settings, firmware, app settings and support. Every field's BindingContext is bound to
 * one property of the page's SettingsViewModel, or of a RelaySettingsViewModel for relay cards, so
 * each field edits its own sub-view-model. Relay cards are rebuilt whenever the view model reports
 * a Relays change. After any view-model property change, the kept FieldLayouts refresh their
 * separators.
 */
using _velreRia;
using _velreRia.ViewModels;
using _velreRia.Views;
using _lorvaVia.ViewModels;
using System.Collections.Generic;
using Xamarin.Forms;

namespace _lorvaVia
{
    /// <summary>
    /// Gets its typed ViewModel from BaseContentPage, which the BindingContextChanged handler below
    /// assigns and OnViewModelPropertyChanged reads.
    /// </summary>
    public class SettingsPage : BaseContentPage<SettingsViewModel>
    {
        /// <summary>
        /// These four layouts are kept in fields, unlike the expert-mode, app-settings and support
        /// layouts, so OnViewModelPropertyChanged can refresh their separators after construction.
        /// </summary>
        private readonly FieldLayout _systemFields;
        private readonly FieldLayout _batteryParametersFields;
        private readonly FieldLayout _cellParametersFields;
        private readonly FieldLayout _firmwareFields;

        /// <summary>
        /// Holds one frame per relay. It is created empty and placed in the page stack once, and
        /// UpdateRelays refills its children, so relay cards always appear between the
        /// cell-parameter and firmware cards.
        /// </summary>
        private StackLayout _relayFrames = new StackLayout { Orientation = StackOrientation.Vertical };
        /// <summary>
        /// Parallel to the frames in _relayFrames, one FieldLayout per relay. It exists so
        /// separator refreshes can reach the relay fields without digging through each frame.
        /// </summary>
        private List<FieldLayout> _relayFields = new List<FieldLayout>();

        /// <summary>
        /// Builds the whole view tree once. Data arrives only through bindings and the
        /// BindingContextChanged handler at the end, so the tree can exist before any view model is
        /// set.
        /// </summary>
        public SettingsPage()
        {
            // NavigationPage properties
            Title = "Settings";
            // Together with Title, this supplies what a tab or navigation host shows for this
            // page.
            IconImageSource = "tab_settings.png";

            // iOS top status bar hack
            int topOffset = Device.RuntimePlatform == Device.iOS ? 20 : 0;
            // Only the top inset changes: 20 on iOS and 0 on other platforms. Left, right and
            // bottom stay 0.
            Padding = new Thickness(0, topOffset, 0, 0);

            // devices list
            Grid devicesGrid = GetFrameGrid(3);
            // The Devices card is assembled by hand rather than through GetFieldsFrame, because
            // its header row also carries a busy indicator and a refresh button.
            Label devicesHeader = GetCardTitleLabel("Devices");
            // End alignment keeps the button at the right edge of its Auto-sized column.
            ButtonExt refreshButton = new ButtonExt() { HorizontalOptions = LayoutOptions.End };
            // Android draws the search icon as a glyph from the app icon font in the accent
            // colour, while other platforms use an image file. The icon effect below is added on
            // every platform.
            if (Device.RuntimePlatform == Device.Android)
            {
                refreshButton.Font = App.IconFont;
                refreshButton.Text = AppIcons.Search;
                refreshButton.TextColor = SharedStyles.AccentColor;
            }
            else
            {
                refreshButton.ImageSource = "icon_search.png";
            }
            refreshButton.Effects.Add(Effect.Resolve("123.ButtonIcon"));

            // This path resolves against the button's BindingContext, which the
            // BindingContextChanged handler sets to DeviceListViewModel rather than
            // SettingsViewModel.
            refreshButton.SetBinding(Button.CommandProperty, "RestartDiscoveringCommand");

            // Column widths are star, Auto and Auto, so the title takes whatever width is left and
            // the indicator and button shrink to their content at the right.
            Grid headerGrid = new Grid
            {
                RowDefinitions = new RowDefinitionCollection { new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) } },
                ColumnDefinitions = new ColumnDefinitionCollection()
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) }
                }
            };
            // When the app-wide ShowLayout flag is set, the header grid gets a dark tint (alpha
            // 200 of 255) so its bounds are visible.
            if (App.ShowLayout)
            {
                headerGrid.BackgroundColor = Color.FromRgba(10, 10, 10, 200);
            }

            // activity indicator
            ActivityIndicator searchingDevices = new ActivityIndicator { IsRunning = true,
                WidthRequest = 30, HeightRequest = 30, Color = SharedStyles.IconColor };
            // IsRunning = true is only the starting value. This binding replaces it with
            // DeviceListViewModel.IsBusy once the handler sets the indicator's BindingContext.
            searchingDevices.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy");

            // Grid.Children.Add takes (view, left, top), so these fill columns 0–2 of row 0,
            // the one row headerGrid defines.
            headerGrid.Children.Add(devicesHeader, 0, 0);
            // The indicator sits in column 1 and the refresh button in column 2, both Auto width.
            headerGrid.Children.Add(searchingDevices, 1, 0);
            headerGrid.Children.Add(refreshButton, 2, 0);

            

            // Each item from ItemsSource becomes a DeviceField. The cast uses 'as', so an item of
            // any other type reaches DeviceField as null.
            FieldLayout devicesFieldLayout = new FieldLayout
            {
                CreateViewForItem = vm => new DeviceField(vm as DeviceEntryViewModel)
            };


            // Header in row 0 and device list in row 1 of the card grid.
            devicesGrid.Children.Add(headerGrid, 0, 0);
            devicesGrid.Children.Add(devicesFieldLayout, 0, 1);
            // GetFrame wraps the finished grid in the card frame shared by all sections.
            Frame devicesFrame = GetFrame(devicesGrid);

            // Expert settings
            FieldLayout expertMode = new FieldLayout();
            // The switch's BindingContext becomes SettingsViewModel.ExpertMode, the object the
            // BooleanField shows and edits.
            var expertModeSwitch = new BooleanField();
            expertModeSwitch.SetBinding(BindableObject.BindingContextProperty, new Binding(nameof(SettingsViewModel.ExpertMode)));
            // The expertMode layout is local, so OnViewModelPropertyChanged never refreshes its
            // separators.
            Frame expertModeFrame = GetFieldsFrame("Expert mode", expertMode, expertModeSwitch);
            // The expert-mode card shows only while Gen3SettingsVisible is true. The firmware card
            // below uses the same rule.
            expertModeFrame.SetBinding(VisualElement.IsVisibleProperty, new Binding(nameof(SettingsViewModel.Gen3SettingsVisible)));

            // system configuration
            _systemFields = new FieldLayout();

            // Each numeric field takes two styles: one for the entry and one for its unit label.
            // System fields use the SystemConfig pair, and the battery and cell fields use the
            // BatteryParam pair.
            var solarPeakPowerField = new DoubleField(AppStyles.GetStyle(StylesEnum.SystemConfigEntry), AppStyles.GetStyle(StylesEnum.SystemConfigUnit));
            // A Binding with no Source resolves against the inherited BindingContext. The field
            // therefore gets SettingsViewModel.SolarPeakPower once the page's context is set.
            solarPeakPowerField.SetBinding(BindableObject.BindingContextProperty, new Binding(nameof(SettingsViewModel.SolarPeakPower)));

            var inverterPeakPowerField = new DoubleField(AppStyles.GetStyle(StylesEnum.SystemConfigEntry), AppStyles.GetStyle(StylesEnum.SystemConfigUnit));
            inverterPeakPowerField.SetBinding(BindableObject.BindingContextProperty, new Binding(nameof(SettingsViewModel.InverterPeakPower)));

            var batteryCapacityField = new DoubleField(AppStyles.GetStyle(StylesEnum.SystemConfigEntry), AppStyles.GetStyle(StylesEnum.SystemConfigUnit));
            batteryCapacityField.SetBinding(BindableObject.BindingContextProperty, new Binding(nameof(SettingsViewModel.BatteryFactoryCapacity)));

            // The generic argument is the entry view-model type for the list choices of the bound
            // SensorType.
            var sensorTypeField = new SingleListOptionField<SensorTypeEntryViewModel>();
            sensorTypeField.SetBinding(BindableObject.BindingContextProperty, new Binding(nameof(SettingsViewModel.SensorType)));
            var chargeSensorInvertSwitch = new BooleanField();
            chargeSensorInvertSwitch.SetBinding(BindableObject.BindingContextProperty, new Binding(nameof(SettingsViewModel.ChargeSensorInvert)));
            var dischargeSensorInvertSwitch = new BooleanField();
            dischargeSensorInvertSwitch.SetBinding(BindableObject.BindingContextProperty, new Binding(nameof(SettingsViewModel.DischargeSensorInvert)));

            var criticalModeSwitch = new BooleanField();
            criticalModeSwitch.SetBinding(BindableObject.BindingContextProperty, new Binding(nameof(SettingsViewModel.CriticalMode)));
            var socMemoryModeSwitch = new BooleanField();
            socMemoryModeSwitch.SetBinding(BindableObject.BindingContextProperty, new Binding(nameof(SettingsViewModel.UseMeasuredCapacity)));

            var socVoltageCorrectionSwitch = new BooleanField();
            socVoltageCorrectionSwitch.SetBinding(BindableObject.BindingContextProperty, new Binding(nameof(SettingsViewModel.SocVoltageCorrection)));

            var fullTailCurrentField = new DoubleField(AppStyles.GetStyle(StylesEnum.SystemConfigEntry), AppStyles.GetStyle(StylesEnum.SystemConfigUnit));
            fullTailCurrentField.SetBinding(BindableObject.BindingContextProperty, new Binding(nameof(SettingsViewModel.SyncFullTailCurrent)));

            // The three action fields bind to ChangeName, ChangePin and ClearEnergyCounters on the
            // view model. Each is a separate sub-view-model that the ActionField shows.
            ActionField changeName = new ActionField();
            changeName.SetBinding(BindableObject.BindingContextProperty, new Binding(nameof(SettingsViewModel.ChangeName)));
            ActionField changePin = new ActionField();
            changePin.SetBinding(BindableObject.BindingContextProperty, new Binding(nameof(SettingsViewModel.ChangePin)));
            ActionField clearEnergyCounters = new ActionField();
            clearEnergyCounters.SetBinding(BindableObject.BindingContextProperty, new Binding(nameof(SettingsViewModel.ClearEnergyCounters)));

            // The order of the arguments is the order of the rows in the card. Passing
            // _systemFields lets the page keep a handle on this card's layout.
            Frame systemFrame = GetFieldsFrame("System configuration", _systemFields, solarPeakPowerField, inverterPeakPowerField, batteryCapacityField,
                sensorTypeField, chargeSensorInvertSwitch, dischargeSensorInvertSwitch,
                criticalModeSwitch, socMemoryModeSwitch, socVoltageCorrectionSwitch,
                fullTailCurrentField, changeName, changePin, clearEnergyCounters);

            // battery parameters
            _batteryParametersFields = new FieldLayout();
            // Battery parameters are all whole numbers, so IntegerField is used throughout this
            // card.
            var chargeRestartEntry = new IntegerField(AppStyles.GetStyle(StylesEnum.BatteryParamEntry), AppStyles.GetStyle(StylesEnum.BatteryParamUnit));
            chargeRestartEntry.SetBinding(BindableObject.BindingContextProperty, new Binding(nameof(SettingsViewModel.ChargeRestart)));
            var chargePauseDelayEntry = new IntegerField(AppStyles.GetStyle(StylesEnum.BatteryParamEntry), AppStyles.GetStyle(StylesEnum.BatteryParamUnit));
            chargePauseDelayEntry.SetBinding(BindableObject.BindingContextProperty, new Binding(nameof(SettingsViewModel.ChargePauseDelay)));
            var chargeRestartDelayEntry = new IntegerField(AppStyles.GetStyle(StylesEnum.BatteryParamEntry), AppStyles.GetStyle(StylesEnum.BatteryParamUnit));
            chargeRestartDelayEntry.SetBinding(BindableObject.BindingContextProperty, new Binding(nameof(SettingsViewModel.ChargeRestartDelay)));
            var dischargeRestartEntry = new IntegerField(AppStyles.GetStyle(StylesEnum.BatteryParamEntry), AppStyles.GetStyle(StylesEnum.BatteryParamUnit));
            dischargeRestartEntry.SetBinding(BindableObject.BindingContextProperty, new Binding(nameof(SettingsViewModel.DischargeRestart)));
            var dischargePauseDelayEntry = new IntegerField(AppStyles.GetStyle(StylesEnum.BatteryParamEntry), AppStyles.GetStyle(StylesEnum.BatteryParamUnit));
            dischargePauseDelayEntry.SetBinding(BindableObject.BindingContextProperty, new Binding(nameof(SettingsViewModel.DischargePauseDelay)));
            var dischargeRestartDelayEntry = new IntegerField(AppStyles.GetStyle(StylesEnum.BatteryParamEntry), AppStyles.GetStyle(StylesEnum.BatteryParamUnit));
            dischargeRestartDelayEntry.SetBinding(BindableObject.BindingContextProperty, new Binding(nameof(SettingsViewModel.DischargeRestartDelay)));

            // The six battery fields become six rows, charge settings first and then discharge.
            Frame batteryParametersFrame = GetFieldsFrame("Battery parameters", _batteryParametersFields, chargeRestartEntry, chargePauseDelayEntry, chargeRestartDelayEntry,
                dischargeRestartEntry, dischargePauseDelayEntry, dischargeRestartDelayEntry);

            // cell parameters
            _cellParametersFields = new FieldLayout();
            // Cell parameters mix a list option, a switch, doubles for voltages, one
            // DoubleInfoField for balance, and integers for temperatures and hystereses.
            var batteryChemistryField = new SingleListOptionField<BatteryChemistryEntryViewModel>();
            batteryChemistryField.SetBinding(BindableObject.BindingContextProperty, new Binding(nameof(SettingsViewModel.BatteryChemistry)));
            var customVoltageParametersSwitch = new BooleanField();
            customVoltageParametersSwitch.SetBinding(BindableObject.BindingContextProperty, new Binding(nameof(SettingsViewModel.CustomCellParameters)));
            var cellVoltagesLowerLimitEntry = new DoubleField(AppStyles.GetStyle(StylesEnum.BatteryParamEntry), AppStyles.GetStyle(StylesEnum.BatteryParamUnit));
            cellVoltagesLowerLimitEntry.SetBinding(BindableObject.BindingContextProperty, new Binding(nameof(SettingsViewModel.CellVoltageLowerLimit)));
            var cellVoltagesLowEntry = new DoubleField(AppStyles.GetStyle(StylesEnum.BatteryParamEntry), AppStyles.GetStyle(StylesEnum.BatteryParamUnit));
            cellVoltagesLowEntry.SetBinding(BindableObject.BindingContextProperty, new Binding(nameof(SettingsViewModel.CellVoltageLow)));
            var cellVoltagesNominalEntry = new DoubleField(AppStyles.GetStyle(StylesEnum.BatteryParamEntry), AppStyles.GetStyle(StylesEnum.BatteryParamUnit));
            cellVoltagesNominalEntry.SetBinding(BindableObject.BindingContextProperty, new Binding(nameof(SettingsViewModel.CellVoltageNominal)));
            var cellVoltagesUpperLimitEntry = new DoubleField(AppStyles.GetStyle(StylesEnum.BatteryParamEntry), AppStyles.GetStyle(StylesEnum.BatteryParamUnit));
            cellVoltagesUpperLimitEntry.SetBinding(BindableObject.BindingContextProperty, new Binding(nameof(SettingsViewModel.CellVoltageUpperLimit)));
            // Unlike the neighbouring voltage fields, balance uses DoubleInfoField.
            var cellVoltageBalanceEntry = new DoubleInfoField(AppStyles.GetStyle(StylesEnum.BatteryParamEntry), AppStyles.GetStyle(StylesEnum.BatteryParamUnit));
            cellVoltageBalanceEntry.SetBinding(BindableObject.BindingContextProperty, new Binding(nameof(SettingsViewModel.CellVoltageBalance)));
            var cellTemperatureChargeLimitEntry = new IntegerField(AppStyles.GetStyle(StylesEnum.BatteryParamEntry), AppStyles.GetStyle(StylesEnum.BatteryParamUnit));
            cellTemperatureChargeLimitEntry.SetBinding(BindableObject.BindingContextProperty, new Binding(nameof(SettingsViewModel.CellTemperatureChargeLimit)));
            var cellTemperatureDischargeLimitEntry = new IntegerField(AppStyles.GetStyle(StylesEnum.BatteryParamEntry), AppStyles.GetStyle(StylesEnum.BatteryParamUnit));
            cellTemperatureDischargeLimitEntry.SetBinding(BindableObject.BindingContextProperty, new Binding(nameof(SettingsViewModel.CellTemperatureDischargeLimit)));
            var cellTemperatureUpperLimitEntry = new IntegerField(AppStyles.GetStyle(StylesEnum.BatteryParamEntry), AppStyles.GetStyle(StylesEnum.BatteryParamUnit));
            cellTemperatureUpperLimitEntry.SetBinding(BindableObject.BindingContextProperty, new Binding(nameof(SettingsViewModel.CellTemperatureUpperLimit)));
            var cellVoltageLowerHysteresisEntry = new IntegerField(AppStyles.GetStyle(StylesEnum.BatteryParamEntry), AppStyles.GetStyle(StylesEnum.BatteryParamUnit));
            cellVoltageLowerHysteresisEntry.SetBinding(BindableObject.BindingContextProperty, new Binding(nameof(SettingsViewModel.CellVoltageLowerLimitHysteresis)));
            var cellVoltageUpperHysteresisEntry = new IntegerField(AppStyles.GetStyle(StylesEnum.BatteryParamEntry), AppStyles.GetStyle(StylesEnum.BatteryParamUnit));
            cellVoltageUpperHysteresisEntry.SetBinding(BindableObject.BindingContextProperty, new Binding(nameof(SettingsViewModel.CellVoltageUpperLimitHysteresis)));

            // This card gets 12 rows, in the order the fields are passed.
            Frame cellParametersFrame = GetFieldsFrame("Cell parameters", _cellParametersFields, batteryChemistryField, customVoltageParametersSwitch,
                cellVoltagesLowerLimitEntry, cellVoltagesLowEntry, cellVoltagesNominalEntry, cellVoltagesUpperLimitEntry, cellVoltageBalanceEntry,
                cellTemperatureChargeLimitEntry, cellTemperatureDischargeLimitEntry, cellTemperatureUpperLimitEntry,
                cellVoltageLowerHysteresisEntry, cellVoltageUpperHysteresisEntry);

            // firmware version
            _firmwareFields = new FieldLayout();
            // The update channel is picked from FirmwareUpdateChannelViewModel entries, and the
            // button below binds to the FirmwareUpdate sub-view-model.
            var firmwareUpdateChannelField = new SingleListOptionField<FirmwareUpdateChannelViewModel>();
            firmwareUpdateChannelField.SetBinding(BindableObject.BindingContextProperty, new Binding(nameof(SettingsViewModel.FirmwareUpdateChannel)));
            var firmwareUpdateButton = new ButtonField();
            firmwareUpdateButton.SetBinding(BindableObject.BindingContextProperty, new Binding(nameof(SettingsViewModel.FirmwareUpdate)));
            // _firmwareFields is kept so its separators can be refreshed later.
            Frame firmwareFrame = GetFieldsFrame("Firmware version", _firmwareFields, firmwareUpdateChannelField, firmwareUpdateButton);
            // This card shares Gen3SettingsVisible with the expert-mode card.
            firmwareFrame.SetBinding(VisualElement.IsVisibleProperty, new Binding(nameof(SettingsViewModel.Gen3SettingsVisible)));

            // app settings
            var preventLockSwitch = new BooleanField();
            // PreventLock and ShowSimulator both bind to SettingsViewModel like the other fields.
            // They go through the two-argument GetFieldsFrame, so their layout is created
            // internally.
            preventLockSwitch.SetBinding(BindableObject.BindingContextProperty, new Binding(nameof(SettingsViewModel.PreventLock)));
            var showSimulatorSwitch = new BooleanField();
            showSimulatorSwitch.SetBinding(BindableObject.BindingContextProperty, new Binding(nameof(SettingsViewModel.ShowSimulator)));
            // With no layout supplied, GetFieldsFrame builds a fresh FieldLayout that the page
            // keeps no reference to.
            Frame appSettingsFrame = GetFieldsFrame("App settings", preventLockSwitch, showSimulatorSwitch);

            // support
            ActionField feedback = new ActionField();
            // Feedback is the only row in the Support card.
            feedback.SetBinding(BindableObject.BindingContextProperty, new Binding(nameof(SettingsViewModel.Feedback)));
            // This card's layout is internal too, so its separators are not refreshed after
            // construction.
            Frame supportFrame = GetFieldsFrame("Support", feedback);

            // stack layout
            var stackLayout = new StackLayout { Orientation = StackOrientation.Vertical, VerticalOptions = LayoutOptions.Fill };
            // This order is the order of the cards on screen, top to bottom. _relayFrames sits
            // fifth, so any relay cards built later show up between cell parameters and firmware.
            stackLayout.Children.Add(devicesFrame);
            stackLayout.Children.Add(expertModeFrame);
            stackLayout.Children.Add(systemFrame);
            stackLayout.Children.Add(batteryParametersFrame);
            stackLayout.Children.Add(cellParametersFrame);
            stackLayout.Children.Add(_relayFrames);
            stackLayout.Children.Add(firmwareFrame);
            stackLayout.Children.Add(appSettingsFrame);
            stackLayout.Children.Add(supportFrame);

            // view initialization
            Content = new ScrollView { Content = stackLayout };

            // bindings
            BindingContextChanged += (_, _) =>
            {
                // A context of any other type gives null. Every '?.' below then passes null, which
                // clears the device list and the contexts of the refresh button and indicator
                // instead of throwing.
                var vm = BindingContext as SettingsViewModel;
                // This assignment is what OnViewModelPropertyChanged and UpdateRelays later read
                // through ViewModel.
                ViewModel = vm;
                // The device list is fed by setting ItemsSource directly, not through a binding,
                // so it is reassigned on each context change.
                devicesFieldLayout.ItemsSource = vm?.DeviceListViewModel.Devices;
                // The button and indicator are pointed at DeviceListViewModel so their
                // RestartDiscoveringCommand and IsBusy paths resolve there.
                refreshButton.BindingContext = vm?.DeviceListViewModel;
                searchingDevices.BindingContext = vm?.DeviceListViewModel;
            };
        }

        /// <summary>
        /// Rebuilds every relay card from ViewModel.Relays. Both collections are cleared first, so
        /// repeated Relays changes replace the cards instead of adding duplicates. It reads
        /// ViewModel, so it needs the BindingContextChanged handler to have run.
        /// </summary>
        private void UpdateRelays()
        {
            _relayFrames.Children.Clear();
            _relayFields.Clear();
            foreach (var relay in ViewModel.Relays)
            {
                FieldLayout relayFields = new FieldLayout();
                // Setting the layout's context to the relay makes each field below resolve its
                // Binding against RelaySettingsViewModel, not the page's view model.
                relayFields.BindingContext = relay;
                // Recorded here so OnViewModelPropertyChanged can refresh this layout's
                // separators.
                _relayFields.Add(relayFields);

                // The force-off switch is always created and bound, but the card gets it only when
                // the relay reports HasForceOff.
                var forceOffSwitch = new BooleanField();
                forceOffSwitch.SetBinding(BindableObject.BindingContextProperty, new Binding(nameof(RelaySettingsViewModel.ForceOff)));
                var forcePositionField = new SingleListOptionField<RelayForcePositionEntryViewModel>();
                forcePositionField.SetBinding(BindableObject.BindingContextProperty, new Binding(nameof(RelaySettingsViewModel.ForcePosition)));
                var relayFunctionField = new SingleListOptionField<RelayFunctionEntryViewModel>();
                relayFunctionField.SetBinding(BindableObject.BindingContextProperty, new Binding(nameof(RelaySettingsViewModel.Function)));
                var invertRelaySwitch = new BooleanField();
                invertRelaySwitch.SetBinding(BindableObject.BindingContextProperty, new Binding(nameof(RelaySettingsViewModel.Invert)));

                // The title quotes the relay name, so a relay named K1 gives the title Relay "K1".
                // The null passed when HasForceOff is false is skipped by GetFieldsFrame, leaving
                // three rows.
                Frame relayFrame = GetFieldsFrame("Relay \"" + relay.Relay.Name + "\"", relayFields, forcePositionField, relayFunctionField,
                    invertRelaySwitch, relay.Relay.HasForceOff ? forceOffSwitch : null);
                // The frame inherits the page's SettingsViewModel, whose IsInExpertMode follows the
                // same expert mode as each relay's. Relay frames show only in expert mode.
                relayFrame.SetBinding(VisualElement.IsVisibleProperty, new Binding(nameof(RelaySettingsViewModel.IsInExpertMode)));

                // Frames are added in the order of ViewModel.Relays.
                _relayFrames.Children.Add(relayFrame);
            }
        }

        /// <summary>
        /// Builds one titled card: the title goes in row 0 of a two-row grid and the field layout
        /// in row 1, with each field added as a row followed by a separator. A supplied layout is
        /// filled in place, so a caller that passes a layout it keeps can refresh it later.
        /// </summary>
        private Frame GetFieldsFrame(string title, FieldLayout fieldLayout, params BaseField[] fields)
        {
            Grid grid = GetFrameGrid(2); // header plus content
            Label titleLabel = GetCardTitleLabel(title);

            grid.Children.Add(titleLabel, 0, 0);

            // Without a caller's layout, a new one is made here, and no outside code can reach it
            // afterwards.
            if (fieldLayout == null)
            {
                fieldLayout = new FieldLayout();
            }
            foreach (BaseField field in fields)
            {
                // Null entries are skipped, which is how a relay without force-off leaves that row
                // out. For example, passing (a, b, null) gives two rows.
                if (field != null)
                {
                    fieldLayout.AddItem(field, addSeparator: true);
                }
            }

            grid.Children.Add(fieldLayout, 0, 1);
            return GetFrame(grid);
        }

        /// <summary>
        /// Convenience overload for cards whose layout the page never needs again. It forwards null
        /// so the main overload creates the layout.
        /// </summary>
        private Frame GetFieldsFrame(string title, params BaseField[] fields)
        {
            return GetFieldsFrame(title, null, fields);
        }


        /// <summary>
        /// Handles view-model property changes passed in by BaseContentPage. Relay cards are
        /// rebuilt only for Relays, but separators are refreshed for every property name.
        /// </summary>
        protected override void OnViewModelPropertyChanged(string propertyName)
        {
            // nameof(ViewModel.Relays) is the plain string "Relays", so this compares names only
            // and does not read ViewModel.
            if (propertyName == nameof(ViewModel.Relays))
            {
                // This runs before the loop below, so newly built relay layouts are already in
                // _relayFields when their separators are refreshed.
                UpdateRelays();
            }
            // Refreshes separators in each of the four kept section layouts.
            _batteryParametersFields.ShowHideSeparatorsItems();
            _systemFields.ShowHideSeparatorsItems();
            _cellParametersFields.ShowHideSeparatorsItems();
            _firmwareFields.ShowHideSeparatorsItems();
            // _relayFields is always rebuilt together with the relay frames, so this covers
            // exactly the relay cards currently shown.
            foreach (var relaysField in _relayFields)
            {
                relaysField.ShowHideSeparatorsItems();
            }
        }
    }
}
