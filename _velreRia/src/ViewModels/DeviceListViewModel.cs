/*
 * Drives the device discovery list. It watches one DeviceConnection, rebuilds the entry list from
 * Connection.Devices, and derives a status text and a busy flag from the connection state.
 * OnConnectionPropertyChanged routes discovery and connection-attempt changes to RefreshActivity.
 * State, connected-device and device-list changes go to a full list rebuild, which also refreshes
 * the status. Both refresh paths run on the main thread. Selecting a row asks the device handler
 * to connect, and the restart command reruns discovery while nothing is connected.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using _123Connection;
using _velreRia.ViewModels;
using _123Helpers;
using Xamarin.Forms;
using Device = _123Connection.Device;

namespace _velreRia.ViewModels
{
    public class DeviceListViewModel : BaseViewModel
    {
        private readonly SystemLog _log = new SystemLog(typeof(DeviceListViewModel));

        private readonly IDeviceHandler _deviceHandler;
        private string _status;
        private bool _isBusy;
        private Command<Device> _selectDeviceCommand;
        private DeviceConnection _connection;
        private Command _restartDiscovering;

        /// <summary>
        /// Rebuilt completely on every refresh, never updated item by item.
        /// </summary>
        public ObservableCollection<DeviceEntryViewModel> Devices { get; set; } = new ObservableCollection<DeviceEntryViewModel>();

        public DeviceListViewModel(IDeviceHandler deviceHandler)
        {
            _deviceHandler = deviceHandler;
            // Goes through the setter so the handler is subscribed and an initial list rebuild is
            // queued.
            Connection = deviceHandler.Connection;
        }
        
        /// <summary>
        /// RefreshActivity does nothing before Start, so this is the first point at which the
        /// status is computed.
        /// </summary>
        public override void Start()
        {
            base.Start();
            RefreshActivity();
            RefreshDevicesSection();
        }

        public string Status
        {
            get { return _status; }
            set
            {
                SetProperty(ref _status, value);
            }
        }

        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                SetProperty(ref _isBusy, value);
            }
        }

        public Command<Device> SelectDeviceCommand
        {
            // Created once and shared by every entry, so every row routes to SelectDevice.
            get { return _selectDeviceCommand ?? (_selectDeviceCommand = new Command<Device>(SelectDevice)); }
        }

        public DeviceConnection Connection
        {
            get { return _connection; }
            set
            {
                // Reassigning the same instance is ignored, so the handler is never attached
                // twice.
                if (_connection == value) return;
                if (_connection != null)
                {
                    _connection.PropertyChanged -= OnConnectionPropertyChanged;
                }
                _connection = value;
                if (_connection != null)
                {
                    _connection.PropertyChanged += OnConnectionPropertyChanged;
                }
                RefreshActivity();
                RefreshDevicesSection();
            }
        }

        private void SelectDevice(Device device)
        {
            _deviceHandler.ConnectDevice(device);
        }
        
        public Command RestartDiscoveringCommand
        {
            get { return _restartDiscovering ?? (_restartDiscovering = new Command(OnRestartDiscoveringCommand, CanRestartDiscovering)); }
        }

        /// <summary>
        /// RefreshActivity re-evaluates this through ChangeCanExecute, so the button state follows
        /// the connection.
        /// </summary>
        private bool CanRestartDiscovering(object parameter = null)
        {
            if (Connection.IsConnected || Connection.IsConnecting) return false;

            return true;
        }

        private async void OnRestartDiscoveringCommand(object parameter = null)
        {
            // Checked again when the command runs, in addition to the enablement check.
            if (Connection.ConnectedDevice != null) return;

            _log.Debug("Restart discovering");
            // The list is rebuilt before discovery starts, so it shows the connection's current
            // devices first.
            RefreshDevicesSection();
            await _deviceHandler.StartFindingDevice();
        }
        
        private void RefreshDevicesSection()
        {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                _log.Debug("RefreshDevicesSection, #discovered " + Connection.Devices.Values.Count);

                // clean up to avoid memory leak by observing index property changed
                foreach (var deviceEntryViewModel in Devices)
                {
                    deviceEntryViewModel.Device = null; // remove reference
                }

                // Entries are replaced rather than reused, so each new row takes fresh state from
                // its device.
                Devices.Clear();
                
                foreach (var value in Connection.Devices.Values)
                {
                    var entry = new DeviceEntryViewModel(value, SelectDeviceCommand);
                    Devices.Add(entry);
                }

                // The status is refreshed after every rebuild, because state and connected-device
                // changes only arrive through this path.
                RefreshActivity();
            });
        }
        
        private void RefreshActivity()
        {
            // Before Start no status is computed, so calls made from the Connection setter during
            // construction have no visible effect.
            if (!IsStarted) return;
            
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                // Example: PoweredOn, discovering, and connecting to serial 42. The text starts as
                // "Searching..." and is replaced by "Connecting to 42...", while IsBusy stays
                // true. Any other state leaves Status and IsBusy unchanged.
                if (Connection.State == ConnectionStateEnum.PoweredOff || Connection.State == ConnectionStateEnum.Unsupported)
                {
                    IsBusy = false;
                    Status = "Bluetooth disabled";
                }
                else if (Connection.State == ConnectionStateEnum.PoweredOn)
                {
                    // Discovery also drives the handler's network activity indicator.
                    _deviceHandler.IsNetworkActivityIndicatorVisible = Connection.IsDiscovering;
                    string str = Connection.IsDiscovering ? "Searching..." : "Search devices";
                    if (Connection.IsConnecting)
                    {
                        str = "Connecting to " + Connection.AttemptConnectDevice?.SerialNumber + "...";
                    }
                    else if (Connection.ConnectedDevice != null)
                    {
                        str = "Connected to " + Connection.ConnectedDevice?.SerialNumber;
                    }
                    Status = str;
                    IsBusy = Connection.IsDiscovering;
                }
                // Runs for every state, so the restart button's enablement is always re-checked.
                RestartDiscoveringCommand.ChangeCanExecute();
            });
        }
        
        private void OnConnectionPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Property names not listed here are ignored.
            switch (e.PropertyName)
            {
                case "IsDiscovering":
                case "AttemptConnectDevice":
                    RefreshActivity();
                    break;
                case "State":
                case "ConnectedDevice":
                case "Devices":
                    RefreshDevicesSection();
                    break;
            }
        }
    }
}
