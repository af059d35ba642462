/*
 * Shows four settings for one relay (force off, force position, function, invert) as entry view
 * models and sends each user change to the BMS. The constructor builds the entries with their
 * commands, then assigns Relay, which subscribes to the model so later model changes flow back
 * onto the entries on the main thread. Each command handler skips a value the model already has,
 * disables the shared settings view, stops the data stream, sends the change, writes the model
 * only on success, then restarts data and re-enables the view. Visibility and enabled state are
 * set only in UpdateState, from expert mode, firmware and whether settings are configurable.
 */
using _123Helpers;
using _velreRia.Services;
using _velreRia.ViewModels;
using _lorvaVia.Model;
using Humanizer;
using Xamarin.Forms;

namespace _lorvaVia.ViewModels
{
    public class RelaySettingsViewModel : BaseViewModel
    {
        readonly IInAppNotificationService _notificationService;
        readonly SystemLog _log = new SystemLog(typeof(RelaySettingsViewModel));
        AppViewModel _appViewModel;
        SettingsViewModel _settingsViewModel;
        Relay _relay;

        public RelaySettingsViewModel(AppViewModel appViewModel, SettingsViewModel settingsViewModel, Relay relay)
        {
            // Resolved once through the Xamarin DependencyService and used only for the toasts
            // shown after a successful change.
            _notificationService = DependencyService.Get<IInAppNotificationService>();
            _appViewModel = appViewModel;
            _settingsViewModel = settingsViewModel;

            // Reading ForceOffCommand here creates and caches the command; its handler reads
            // _relay only when it runs, after the relay is assigned further down.
            ForceOff = new BooleanEntryViewModel()
            {
                Title = "Force relay to stay off",
                Icon = AppIcons.Relay,
                ToggledCommand = ForceOffCommand,
            };
            ForcePosition = new RelayForcePositionEntryViewModel(appViewModel)
            {
                Title = "Force relay position",
                Icon = AppIcons.Relay,
                SelectedOptionCommand = ForcePositionCommand,
            };
            Function = new RelayFunctionEntryViewModel(appViewModel)
            {
                Title = "Relay function",
                Icon = AppIcons.Relay,
                SelectedOptionCommand = FunctionCommand,
            };

            Invert = new BooleanEntryViewModel()
            {
                Title = "Invert relay open/close",
                Icon = AppIcons.Relay,
                ToggledCommand = InvertCommand,
            };

            // Assigned through the property so the PropertyChanged subscription is made before the
            // first copy; with a null relay the entries keep their default values.
            Relay = relay;
            SetValuesFromModel();
        }

        /// <summary>
        /// Copies all four model values into the entries, both at construction and to put an entry
        /// back after a cancelled or failed change.
        /// </summary>
        void SetValuesFromModel()
        {
            if (_relay == null)
                return;

            ForceOff.Toggled = _relay.ForceOff;
            // TranslateToOption turns the enum value into the option the picker shows.
            ForcePosition.SelectedOption = ForcePosition.TranslateToOption(_relay.ForcePosition);
            Function.SelectedOption = Function.TranslateToOption(_relay.Function);
            Invert.Toggled = _relay.Invert;
        }

        public bool IsInExpertMode => _settingsViewModel.BMS.ExpertMode;

        public Relay Relay
        {
            get => _relay;
            // Unsubscribes from the old relay before swapping, so its later changes no longer
            // reach these entries; assigning null only detaches.
            set
            {
                if (_relay != null)
                    _relay.PropertyChanged -= OnRelayPropertyChanged;
                _relay = value;
                if (_relay != null)
                    _relay.PropertyChanged += OnRelayPropertyChanged;
            }
        }

        public void UpdateState(bool checkIsEnabled = true)
        {
            RaisePropertyChanged(nameof(IsInExpertMode));
            // ForceOff passes two firmware versions to IsSettingVisible, while the other three
            // entries pass only Firmware3_3_0; all four are hidden outside expert mode, and
            // enabled state follows IsConfigurable separately from visibility.
            ForceOff.IsVisible = _settingsViewModel.BMS.ExpertMode && (_settingsViewModel.IsSettingVisible(BMS.Firmware3_2_0, BMS.Firmware3_3_0));
            ForceOff.IsEnabled = _settingsViewModel.IsConfigurable;

            ForcePosition.IsVisible = _settingsViewModel.BMS.ExpertMode && (_settingsViewModel.IsSettingVisible(BMS.Firmware3_3_0));
            ForcePosition.IsEnabled = _settingsViewModel.IsConfigurable;

            Function.IsVisible = _settingsViewModel.BMS.ExpertMode && (_settingsViewModel.IsSettingVisible(BMS.Firmware3_3_0));
            Function.IsEnabled = _settingsViewModel.IsConfigurable;

            Invert.IsVisible = _settingsViewModel.BMS.ExpertMode && (_settingsViewModel.IsSettingVisible(BMS.Firmware3_3_0));
            Invert.IsEnabled = _settingsViewModel.IsConfigurable;
        }

        void OnRelayPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The change is posted to the main thread because the entries are bound to the UI; the
            // value is read when the posted action runs, not when the event fires.
            Device.BeginInvokeOnMainThread(() => OnRelayPropertyChanged(e.PropertyName));
        }
        /// <summary>
        /// Refreshes only the entry matching the changed property name and ignores every other
        /// name; the null check covers a relay detached between posting and running.
        /// </summary>
        protected void OnRelayPropertyChanged(string propertyName)
        {
            if (_relay == null)
                return;

            if (propertyName == (nameof(Relay.ForceOff)))
                ForceOff.Toggled = _relay.ForceOff;
            else if (propertyName == (nameof(Relay.ForcePosition)))
                ForcePosition.SelectedOption = ForcePosition.TranslateToOption(_relay.ForcePosition);
            else if (propertyName == (nameof(Relay.Function)))
                Function.SelectedOption = Function.TranslateToOption(_relay.Function);
            else if (propertyName == (nameof(Relay.Invert)))
                Invert.Toggled = _relay.Invert;
        }

        #region ForceOff

        public BooleanEntryViewModel ForceOff { get; set; }

        Command<bool> _forceOffCommand = null;
        public Command<bool> ForceOffCommand => _forceOffCommand ?? (_forceOffCommand = new Command<bool>(OnForceOffCommand));
        /// <summary>
        /// The equality check means a value equal to the model's, including one written into the
        /// entry from the model, sends nothing to the BMS.
        /// </summary>
        async void OnForceOffCommand(bool enable)
        {
            if (_relay.ForceOff == enable)
                return;

            _log.Trace("OnForceOffCommand: " + enable);

            // Disabling the settings view keeps other settings from being changed while the stream
            // is stopped.
            _settingsViewModel.IsEnabled = false;

            // The relay command is sent only if stopping the data stream succeeded; an error from
            // either call leads to the same alert.
            var error = await _settingsViewModel.BMS.Service.StopData();
            if (error == null)
                error = await _settingsViewModel.BMS.Service.RelayForceOff(_relay.Nr, enable);
            if (error != null)
            {
                await _appViewModel.AlertAsync("Error", "Error switching relay force: " + (enable ? "on" : "off"), "OK", "");
                // The switch shows the model's value again.
                SetValuesFromModel();
            }
            else
            {
                // The model is written only after the BMS accepted the change, so it keeps the
                // last confirmed value.
                _relay.ForceOff = enable;
                _notificationService.ShowToast("Switched relay force " + (enable ? "on" : "off"));
            }

            // Runs after both success and failure, so streaming resumes and the view is usable
            // again either way.
            await _settingsViewModel.BMS.Service.StartData();
            _settingsViewModel.IsEnabled = true;
        }

        #endregion

        #region ForcePosition

        public RelayForcePositionEntryViewModel ForcePosition { get; set; }

        Command<RelayForcePositionEnum> _forcePositionCommand = null;
        public Command<RelayForcePositionEnum> ForcePositionCommand => _forcePositionCommand ?? (_forcePositionCommand = new Command<RelayForcePositionEnum>(OnForcePositionCommand));
        async void OnForcePositionCommand(RelayForcePositionEnum position)
        {
            if (_relay.ForcePosition == position)
                return;

            // KeepOn needs confirmation first; on cancel the picker is reset from the model and
            // nothing is sent.
            if (position == RelayForcePositionEnum.KeepOn)
            {
                var answer = await _appViewModel.AlertAsync("Force position on", "Forcing the relay on prevents the BMS from switching the relay off when a critical even occurs, continue?",
                    "Change", "Cancel");
                if (!answer.Ok)
                {
                    // The picker shows the model's position again.
                    SetValuesFromModel();
                    return;
                }
            }

            _log.Trace("OnRelayForcePositionCommand: " + position);

            _settingsViewModel.IsEnabled = false;

            var error = await _settingsViewModel.BMS.Service.StopData();
            if (error == null)
                error = await _settingsViewModel.BMS.Service.RelayForcePosition(_relay.Nr, position);
            // On failure only the alert is shown and the model keeps its previous position.
            if (error != null)
                await _appViewModel.AlertAsync("Error", "Error changing relay force position: " + position.ToString(), "OK", "");
            else
            {
                _relay.ForcePosition = position;
                _notificationService.ShowToast("Forced relay position succesfully");
            }

            await _settingsViewModel.BMS.Service.StartData();
            _settingsViewModel.IsEnabled = true;
        }

        #endregion

        #region Function

        public RelayFunctionEntryViewModel Function { get; set; }

        Command<RelayFunctionEnum> _functionCommand = null;
        public Command<RelayFunctionEnum> FunctionCommand => _functionCommand ?? (_functionCommand = new Command<RelayFunctionEnum>(OnFunctionCommand));
        /// <summary>
        /// Follows the same stop, send, update on success, restart order as the force off handler.
        /// </summary>
        async void OnFunctionCommand(RelayFunctionEnum function)
        {
            if (_relay.Function == function)
                return;

            _log.Trace("OnRelayFunctionOverrideCommand: " + function);

            _settingsViewModel.IsEnabled = false;

            var error = await _settingsViewModel.BMS.Service.StopData();
            if (error == null)
                error = await _settingsViewModel.BMS.Service.RelayFunction(_relay.Nr, function);
            if (error != null)
                await _appViewModel.AlertAsync("Error", "Error changing relay function: " + function.ToString(), "OK", "");
            else
            {
                _relay.Function = function;
                _notificationService.ShowToast("Changed relay function");
            }

            await _settingsViewModel.BMS.Service.StartData();
            _settingsViewModel.IsEnabled = true;
        }

        #endregion

        #region Invert

        public BooleanEntryViewModel Invert { get; set; }

        Command<bool> _invertCommand = null;
        public Command<bool> InvertCommand => _invertCommand ?? (_invertCommand = new Command<bool>(OnInvertCommand));
        /// <summary>
        /// Follows the same stop, send, update on success, restart order as the force off handler.
        /// </summary>
        async void OnInvertCommand(bool enable)
        {
            if (_relay.Invert == enable)
                return;

            _log.Trace("OnRelayInvertCommand: " + enable);

            _settingsViewModel.IsEnabled = false;

            var error = await _settingsViewModel.BMS.Service.StopData();
            if (error == null)
                error = await _settingsViewModel.BMS.Service.RelayInvert(_relay.Nr, enable);
            if (error != null)
                await _appViewModel.AlertAsync("Error", "Error switching relay invert: " + (enable ? "on" : "off"), "OK", "");
            else
            {
                _relay.Invert = enable;
                _notificationService.ShowToast("Switched charge relay invert " + (enable ? "on" : "off"));
            }

            await _settingsViewModel.BMS.Service.StartData();
            _settingsViewModel.IsEnabled = true;
        }

        #endregion

    }
}
