/*
 * Links the app to a battery management device (the BMS model) over Bluetooth Low Energy, or to a
 * simulator. It picks the connection, runs device discovery and auto-connects to the remembered
 * serial number. Once connected, it drives PIN authorization and the first settings read before
 * the data stream is switched on. DeviceConnection events feed the handlers here, which update the
 * shared BMS model, the persisted BMSSettings and a set of flags that decide what happens after a
 * disconnect. Gen3 devices take a bootloader check and a counted retry loop; older devices take
 * the Gen2 sequence and a connecting watchdog timer.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Text;
using System.Diagnostics;
using Xamarin.Forms;
using Xamarin.Essentials;
using Microsoft.AppCenter.Crashes;

using _123Connection;
using _123Helpers;

using _velreRia;
using _velreRia.Helpers;
using _velreRia.Services;
using _velreRia.ViewModels;
using _velreRia.Views;

using _lorvaVia.Service;
using _lorvaVia.Model;

using Device = _123Connection.Device;
using DeviceType = _123Connection.DeviceType;

namespace _lorvaVia.ViewModels
{
    public class AppViewModel : BmsViewModel, IBaseAppHandler, IDeviceHandler
    {
        private readonly IBaseAppHandler _appHandler;

        private SystemLog _log = new SystemLog(typeof(AppViewModel));

        private DeviceConnection _connection;

        private bool _overlayVisible;
        private bool _overlayBusy;
        private string _overlayMessage;

        /// <summary>
        /// Set when the user disconnects the connected device or cancels the PIN;
        /// OnDeviceDisconnectedEvent then clears the preferred device instead of reconnecting, and
        /// resets this flag.
        /// </summary>
        private bool _userTriesDisconnect;
        /// <summary>
        /// Blocks auto-connect in CheckAutoConnectDevice after a PIN cancel, so the same device is
        /// not picked up again at once; ConnectDevice clears it on the next explicit connect.
        /// </summary>
        private bool _userHasCanceledPin;
        /// <summary>
        /// Armed on each new connection so that only the first authorization attempt waits 3
        /// seconds; cleared after that wait.
        /// </summary>
        private bool _waitBeforeAuthorization = false;
        /// <summary>
        /// Device tapped while another one was connected. The disconnect handler makes it preferred
        /// and connects it, and OnDeviceConnectedEvent clears it.
        /// </summary>
        private Device _connectToAfterDisconnect;

        private bool _authorizing;
        private bool _hasShownWelcome;
        /// <summary>
        /// Guards against overlapping settings reads. The read methods return while it is set, so
        /// the Gen3 read clears it before each retry and on each of its exits; a disconnect clears
        /// it too.
        /// </summary>
        private bool _checkReadingSettings;

        /// <summary>
        /// Connecting watchdog used only for pre-Gen3 devices. It is parked with
        /// Change(int.MaxValue, int.MaxValue) and started with a 1000 ms period.
        /// </summary>
        private Timer _connectingProgressTimer;

        /// <summary>
        /// Retry budget for CheckReadSettingsGen3. CheckReadSettings sets it to 10 and each Gen3
        /// pass takes one, so passes 1 to 10 run and pass 11 throws "Read settings timeout".
        /// </summary>
        private int readSettingsTimeout = 0;

        private IVersionService _versionService;
        private IInAppNotificationService _notificationService;
        private ILocationService _locationService;
        private IDialogService _dialogService;
        private IPermissionsService _permissionsService;
        private IDownloadService _downloadService;
        private IStoreReviewService _storeReviewService;
        private IAccessibilityService _accessibilityService;

        /// <summary>
        /// True while fewer than two review requests have gone out; once two have, connections are
        /// no longer counted and no further review is requested.
        /// </summary>
        private bool ShouldCheckConnectedCount
        {
            get { return Settings.RequestCountReviews < 2; }
        }

        /// <summary>
        /// File sink tagged with the app version; the constructor registers it with SystemLog so
        /// every logger call also reaches it.
        /// </summary>
        public FileLogger FileLogger
        {
            get;
            private set;
        }

        public AppViewModel(IBaseAppHandler appHandler, ISettingsHandler settingsHandler) : base(null)
        {
            Title = App.Name;

            _appHandler = appHandler;

            _notificationService = DependencyService.Get<IInAppNotificationService>();
            _versionService = DependencyService.Get<IVersionService>();
            _dialogService = DependencyService.Get<IDialogService>();
            _downloadService = DependencyService.Get<IDownloadService>();
            _locationService = DependencyService.Get<ILocationService>();
            _storeReviewService = DependencyService.Get<IStoreReviewService>();
            _permissionsService = DependencyService.Get<IPermissionsService>();
            _accessibilityService = DependencyService.Get<IAccessibilityService>();

            FileLogger = new FileLogger(_versionService.Version);
            SystemLog.AddLogger(FileLogger);

            // Crash reporting is wired only when no debugger is attached. Each crash report gets a
            // trace.txt attachment built from the application trace, and every error logged
            // through SystemLog is also sent as a tracked error.
            if (!Debugger.IsAttached)
            {
                Crashes.GetErrorAttachments = (report) =>
                {
                    return new[] { ErrorAttachmentLog.AttachmentWithText(SystemLog.GetApplicationTrace(report.StackTrace), "trace.txt") };
                };
                SystemLog.ErrorLoggedEvent += delegate (Exception exception, Dictionary<string, string> data)
                {
                    Crashes.TrackError(exception, data);
                };
            }

            // Settings must exist before Connection is assigned, because the Connection setter
            // reads Settings.PreferredDeviceSerial.
            Settings = new BMSSettings(settingsHandler);
            
            // The persisted simulator flag picks the emulator or the native connection. A
            // BMSSimulator is attached only when the emulator is chosen.
            Connection = Settings.ShowSimulator ? EmulatorConnection : NativeConnection;
            Connection.RemoveTimeoutDevices = 70;
            Connection.SetPingInterval(330);
            Connection.IsPingingCommand = false;
            Connection.SimulatedDevice = Settings.ShowSimulator ? new BMSSimulator(Connection) : null;


            BMS = new BMS();

            DashboardViewModel = new DashboardViewModel(this);
            DetailsViewModel = new DetailsViewModel(this);
            CellLogViewModel = new CellLogViewModel (this);
            TerminalViewModel = new TerminalViewModel(Connection);
            SettingsViewModel = new SettingsViewModel(this);

            // The data service sends its commands over the same connection; EnableSimulatorImpl
            // repoints it whenever the connection is swapped.
            BMS.Service = new DataService(BMS)
            {
                Connection = Connection
            };

            PreventLock(Settings.PreventLock);

            // The timer starts without a schedule and is parked here at int.MaxValue ms. It ticks
            // only after ConnectDevice or StartFindingDevice restarts it for an older device.
            _connectingProgressTimer = new Timer(OnConnectingProgressTime);
            _connectingProgressTimer.Change(int.MaxValue, int.MaxValue);
        }

        public DashboardViewModel DashboardViewModel
        {
            get;
        }

        public DetailsViewModel DetailsViewModel
        {
            get;
        }

        public CellLogViewModel CellLogViewModel
        {
            get;
        }

        public TerminalViewModel TerminalViewModel
        {
            get;
        }

        public SettingsViewModel SettingsViewModel
        {
            get;
        }

        public BMSSettings Settings
        {
            get;
        }

        /// <summary>
        /// Swapping connections first detaches every handler from the old connection so its events
        /// stop reaching this model. It then limits discovery to the three listed device types,
        /// carries over the persisted preferred serial and attaches the handlers to the new one.
        /// Assigning the same instance again does nothing.
        /// </summary>
        public DeviceConnection Connection
        {
            get { return _connection; }
            set
            {
                if (_connection == value)
                    return;

                if (_connection != null)
                {
                    _connection.PropertyChanged -= OnConnectionPropertyChanged;
                    _connection.DeviceConnectedEvent -= OnDeviceConnectedEvent;
                    _connection.DeviceDisconnectedEvent -= OnDeviceDisconnectedEvent;
                    _connection.DeviceDiscoveredEvent -= OnDeviceDiscoveredEvent;
                    _connection.DeviceRediscoveredEvent -= OnDeviceRediscoveredEvent;
                    _connection.DeviceAttemptConnectTimeoutEvent -= OnDeviceAttemptConnectTimeoutEvent;
                }
                _connection = value;
                if (_connection != null)
                {
                    _connection.FilterDeviceTypes = new List<DeviceType> { DeviceType.Unknown, DeviceType._lorvaViaGen3Blueradios, DeviceType._lorvaViaGen3Raytac };
                    _connection.PlaySounds = false;
                    _connection.PreferredSerialNumber = Settings.PreferredDeviceSerial;

                    _connection.PropertyChanged += OnConnectionPropertyChanged;
                    _connection.DeviceConnectedEvent += OnDeviceConnectedEvent;
                    _connection.DeviceDisconnectedEvent += OnDeviceDisconnectedEvent;
                    _connection.DeviceDiscoveredEvent += OnDeviceDiscoveredEvent;
                    _connection.DeviceRediscoveredEvent += OnDeviceRediscoveredEvent;

                    // Must subscribe always 
                    _connection.DeviceAttemptConnectTimeoutEvent += OnDeviceAttemptConnectTimeoutEvent;
                }
            }
        }

        public string Title { get; set; }

        public bool OverlayVisible
        {
            get { return _overlayVisible; }
            set { SetProperty(ref _overlayVisible, value); }
        }

        public bool OverlayBusy
        {
            get { return _overlayBusy; }
            set { SetProperty(ref _overlayBusy, value); }
        }

        public string OverlayMessage
        {
            get { return _overlayMessage; }
            set { SetProperty(ref _overlayMessage, value); }
        }

        public bool Authorizing
        {
            get { return _authorizing; }
            set { SetProperty(ref _authorizing, value); }
        }
        /// <summary>
        /// Keeps the bindable overlay properties in step with the platform overlay. When visible,
        /// the overlay is shown with the message, the busy state and the optional tap callback;
        /// otherwise it is hidden. Empty or null messages are not traced.
        /// </summary>
        public void UpdateOverlay(string message, bool isVisible, bool isBusy, Action tapCallback = null)
        {
            if (!string.IsNullOrEmpty(message))
            {
                _log.Trace("UpdateOverlay: " + message);
            }

            OverlayMessage = message;
            OverlayBusy = isBusy;
            OverlayVisible = isVisible;

            if (isVisible)
            {
                _notificationService.ShowOverlay(message, isBusy, tapCallback);
            }
            else
            {
                _notificationService.HideOverlay(true);
            }
        }

        /// <summary>
        /// IsStarted is read before base.Start runs, so the welcome prompt and device search are
        /// queued only when the model was not already started. High contrast mode is re-read on
        /// every start.
        /// </summary>
        public override void Start()
        {
            if (!IsStarted)
            {
                RunAfterStart();
            }
            base.Start();

            BaseApp.IsHighContrastMode = _accessibilityService.IsHighContrastEnabled();
            _log.Trace("Start");
        }

        /// <summary>
        /// Stops scanning and any pending command, then drops the link. The connected device is
        /// disconnected when no attempt is pending, and the pending attempt when nothing is
        /// connected; when both or neither are set, nothing is disconnected. The watchdog is parked
        /// only for older devices.
        /// </summary>
        public override void Stop()
        {
            base.Stop();
            _log.Trace("Stop");

            Connection.StopDiscovering();
            BMS.Service.CancelCommand();

            if (Connection.ConnectedDevice != null && Connection.AttemptConnectDevice == null)
            {
                Connection.Disconnect(Connection.ConnectedDevice);
            }
            else if (Connection.ConnectedDevice == null && Connection.AttemptConnectDevice != null)
            {
                Connection.Disconnect(Connection.AttemptConnectDevice);
            }

            if (!BMS.IsGen3OrNewer)
            {
                _connectingProgressTimer.Change(int.MaxValue, int.MaxValue);
            }
        }

        /// <summary>
        /// Runs on a background task. The welcome prompt comes first. If nothing is connected,
        /// simulator mode is left (EnableSimulator does nothing when the native connection is
        /// already active) and the search starts; if a device is already connected, the settings
        /// read resumes instead.
        /// </summary>
        private void RunAfterStart()
        {
            Task.Run(async () =>
            {
                await ShowWelcomeMessage();
                if (!Connection.IsConnected)
                {
                    EnableSimulator(false, true);
                    await StartFindingDevice();
                }
                else
                {
                    await CheckReadSettings();
                }
            });
        }

        /// <summary>
        /// The steps run in order and stop early: nothing happens while connected, connecting or
        /// discovering. The Bluetooth prompt is awaited, then BLE permissions are required.
        /// Location services get one second check after an alert; if still off, the device list is
        /// cleared and discovery stopped.
        /// </summary>
        public async Task StartFindingDevice()
        {
            if (Connection.IsConnected || Connection.IsConnecting)
                return;

            if (Connection.IsDiscovering)
                return;

            await PromptEnableBluetooth();

            // Check Bluetooth permissions
            var hasPermissions = await _permissionsService.RequestBlePermissions(_dialogService);

            if (!hasPermissions)
            {
                return;
            }

            var locationOk = await CheckLocationServicesEnabled();

            if (!locationOk)
            {
                await AlertAsync("Location services", "Location services need to be enabled in order to find and connect Bluetooth Low Energy devices.", "OK", "");
                locationOk = await CheckLocationServicesEnabled();
                if (!locationOk)
                {
                    Connection.ClearDevices();
                    Connection.StopDiscovering();
                    return;
                }
            }
            // With a remembered device, discovery events let CheckAutoConnectDevice reconnect to
            // it. For an older device the watchdog starts ticking every second right away.
            Connection.StartDiscovering(false, true);
            if (Settings.HasPreferredDevice)
            {
                Connection.PreferredSerialNumber = Settings.PreferredDeviceSerial;

                if (!Settings.IsPreferredDeviceGen3OrNewer)
                {
                    _connectingProgressTimer.Change(0, 1000);
                }

                _log.Trace("StartFindingDevice: " + Connection.PreferredSerialNumber);
            }
        }

        /// <summary>
        /// True only for a first-time user: no preferred device and no saved PIN for any device.
        /// </summary>
        public bool NeedsToShowWelcomeMessage
        {
            get { return !Settings.HasPreferredDevice && !AuthorizedDevices.HasAuthorizedDevices; }
        }

        /// <summary>
        /// Shown at most once per instance, because the flag is set whichever button is pressed;
        /// only "Show settings" navigates.
        /// </summary>
        public async Task ShowWelcomeMessage()
        {
            if (!_hasShownWelcome && NeedsToShowWelcomeMessage)
            {
                var message = "To connect to your device, tap on the device in the settings screen.";
                var result = await AlertAsync("Welcome to " + App.Name + "!", message, "Show settings", "Close");
                _hasShownWelcome = true;
                if (result.Ok)
                {
                    App.NavigateToSettings();
                }
            }
        }

        #region IBaseAppHandler implementation
        public bool IsNetworkActivityIndicatorVisible
        {
            get { return _appHandler.IsNetworkActivityIndicatorVisible; }
            set { _appHandler.IsNetworkActivityIndicatorVisible = value; }
        }

        /// <summary>
        /// Only logs the exception, under a permission-request message whatever its source.
        /// </summary>
        public void HandleError(Exception ex)
        {
            _log.Error("Error requesting permission", ex);
        }

        /// <summary>
        /// Only Android 9 and later ask the location service; every other platform or version
        /// passes. The answer is synchronous, wrapped in a completed task.
        /// </summary>
        private Task<bool> CheckLocationServicesEnabled()
        {
            if (Xamarin.Forms.Device.RuntimePlatform != Xamarin.Forms.Device.Android)
                return Task.FromResult(true);

            if (DeviceInfo.Version.Major < 9)
                return Task.FromResult(true);

            return Task.FromResult(_locationService.IsEnabled());
        }
        #endregion

        #region IDevicehandler implementation

        public DeviceConnection NativeConnection
        {
            get { return _appHandler.NativeConnection; }
        }

        public DeviceConnection EmulatorConnection
        {
            get { return _appHandler.EmulatorConnection; }
        }

        /// <summary>
        /// Routes to the app handler on iOS and to the dialog service on every other platform; the
        /// display and cancel methods below use the same split.
        /// </summary>
        public Task<ModalDialogResult> AlertAsync(string title, string message, string ok = "OK", string cancel = "")
        {
            if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS)
            {
                return _appHandler.AlertAsync(title, message, ok, cancel);
            }

            return _dialogService.AlertAsync(title, message, ok, cancel);
        }

        public Task<ModalDialogResult> DisplayTextInputAsync(string title, string message, string hint, int maxLength, bool secure, string ok = "OK", string cancel = "Cancel")
        {
            if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS)
            {
                return _appHandler.DisplayTextInputAsync(title, message, hint, maxLength, secure, ok, cancel);
            }

            return _dialogService.DisplayTextInputAsync(title, message, hint, maxLength, secure, ok, cancel);
        }

        public Task<ModalDialogResult> DisplaySetPINAsync(string title, string message, string ok = "OK", string cancel = "Cancel")
        {
            if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS)
            {
                return _appHandler.DisplaySetPINAsync(title, message, ok, cancel);
            }

            return _dialogService.DisplaySetPINAsync(title, message, ok, cancel);
        }

        public Task<ModalDialogResult> DisplayGetTwoNumbersInputAsync(string title, string message, string hint1, string hint2, NumericTypeEnum numericType1, NumericTypeEnum numericType2, string ok = "OK", string cancel = "Cancel")
        {
            if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS)
            {
                return _appHandler.DisplayGetTwoNumbersInputAsync(title, message, hint1, hint2, numericType1, numericType2, ok, cancel);
            }

            return _dialogService.DisplayGetTwoNumbersInputAsync(title, message, hint1, hint2, numericType1, numericType2, ok, cancel);
        }

        public Task<ModalDialogResult> DisplaySingleListOptions(string title, List<string> options, string selectedOption)
        {
            if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS)
            {
                return _appHandler.DisplaySingleListOptions(title, options, selectedOption);
            }

            return _dialogService.DisplaySingleListOptions(title, options, selectedOption);
        }

        public void CancelModalAlert()
        {
            if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS)
            {
                _appHandler.CancelModalAlert();
                return;
            }

            _dialogService.CancelModalAlert();
        }

        public float GetStatusFontSize()
        {
            return _appHandler.GetStatusFontSize();
        }

        /// <summary>
        /// Persists the choice, then applies it through MainThread, so this can be called from
        /// background tasks.
        /// </summary>
        public void PreventLock(bool keepScreenOn)
        {
            Settings.PreventLock = keepScreenOn;

            MainThread.BeginInvokeOnMainThread(() =>
            {
                DeviceDisplay.KeepScreenOn = keepScreenOn;
            });
        }

        /// <summary>
        /// Skips the platform request when the connection already reports PoweredOn.
        /// </summary>
        public Task<bool> PromptEnableBluetooth()
        {
            if (Connection.State == ConnectionStateEnum.PoweredOn)
            {
                return Task.FromResult(true);
            }

            return DependencyService.Get<IBluetoothService>().RequestBluetooth();
        }
        #endregion

        /// <summary>
        /// The generation is set from the device type first (3 for either Gen3 type, 2 otherwise),
        /// because later branches and the persisted IsPreferredDeviceGen3OrNewer read it. When not
        /// connected, this connects. When connected, a tap on the connected device disconnects it
        /// for good, while a tap on another device queues that one for after the disconnect.
        /// </summary>
        public void ConnectDevice(Device device)
        {
            //Cached generation
            BMS.Generation = 2;
            if (device.DeviceType == DeviceType._lorvaViaGen3Blueradios || device.DeviceType == DeviceType._lorvaViaGen3Raytac)
            {
                BMS.Generation = 3;
            }

            // In simulator mode, taps while connected are ignored.
            if (Connection.IsEmulator && Connection.IsConnected)
                return;

            // Always reset, user has a chance to cancel pin from another device
            _userHasCanceledPin = false;

            if (!Connection.IsConnected)
            {
                _log.Trace("ConnectDevice: Start connecting to " + device.SerialNumber);

                // Remembering the serial before connecting lets a timeout or a rediscovery
                // reconnect to the same device.
                Settings.PreferredDeviceSerial = device.SerialNumber;
                Settings.IsPreferredDeviceGen3OrNewer = BMS.IsGen3OrNewer;
                Connection.PreferredSerialNumber = device.SerialNumber;
                Connection.LastTimeStartDiscovering = DateTime.Now;

                if (!BMS.IsGen3OrNewer)
                {
                    _connectingProgressTimer.Change(1000, 1000);
                }

                // Gen3 devices and iOS connect at once. On Android an older device is connected
                // only if it was seen within the last second. For example, a device last seen 2.5
                // s ago triggers a fresh discovery instead, and CheckAutoConnectDevice connects it
                // when it reappears with the preferred serial.
                if (BMS.IsGen3OrNewer || Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS)
                {
                    Connection.Connect(device);
                    return;
                }

                if ((DateTime.Now - device.LastSeenTime) < TimeSpan.FromMilliseconds(1000))
                {
                    Connection.Connect(device);
                }
                else
                {
                    Connection.StartDiscovering(false, false);
                }
            }
            else // if connected then disconnect
            {
                // The same serial as the connected device marks a user disconnect, so the handler
                // will clear the preferred device. A different device is kept and connected once
                // the disconnect event arrives.
                if (BMS.Connected && (BMS.Device.SerialNumber == device.SerialNumber))
                {
                    _userTriesDisconnect = true;
                }
                else
                {
                    _connectToAfterDisconnect = device;
                }
                BMS.Service.CancelCommand();
                Connection.Disconnect(Connection.ConnectedDevice);
            }
        }

        /// <summary>
        /// Does nothing while a BMS is connected. A pending connect is cancelled and the preferred
        /// device forgotten, so the restarted search does not auto-connect to it again; the search
        /// itself runs on a background task.
        /// </summary>
        public void RestartDiscovering()
        {
            if (BMS.Connected)
                return;

            Connection.Reset();
            if (Connection.IsDiscovering || Connection.IsConnecting)
            {
                if (Connection.IsConnecting)
                {
                    _log.Trace("Restart discovering: cancel connection to preferred device");
                    BMS.Service.CancelCommand();
                    Connection.Disconnect(Connection.AttemptConnectDevice);
                    Connection.PreferredSerialNumber = string.Empty;
                    Settings.PreferredDeviceSerial = string.Empty;
                }
                else
                {
                    _log.Trace("Restart discovering: stop");
                }
            }

            Task.Run(async () =>
            {
                await StartFindingDevice();
            });
        }

        /// <summary>
        /// A timed-out attempt keeps its device preferred, so the discovery restarted here
        /// reconnects to it when it is seen again. A null device only clears the attempt and
        /// restarts discovery.
        /// </summary>
        private void OnDeviceAttemptConnectTimeoutEvent(Device device)
        {
            // Retain preferred device when timeout
            if (device != null)
            {
                _log.Trace("OnDeviceAttemptConnectTimeoutEvent: " + device.Description);

                Settings.PreferredDeviceSerial = device.SerialNumber;
                Settings.IsPreferredDeviceGen3OrNewer = device.DeviceType == DeviceType._lorvaViaGen3Blueradios || device.DeviceType == DeviceType._lorvaViaGen3Raytac;
                Connection.PreferredSerialNumber = device.SerialNumber;
            }

            Connection.AttemptConnectDevice = null;
            Connection.StartDiscovering(false, false);
        }

        /// <summary>
        /// Repeat events for the device already on the model only refresh BMS.Connected. For a new
        /// device the serial becomes preferred and any queued switch target is dropped. Discovery
        /// then stops and the 3 second pre-authorization wait is armed, before the settings read
        /// and firmware check start in parallel on background tasks.
        /// </summary>
        private void OnDeviceConnectedEvent(Device device)
        {
            BMS.Connected = Connection.IsConnected;
            if (BMS.Device == device)
                return;

            _log.Trace("OnDeviceConnected");

            BMS.Device = device;

            Settings.PreferredDeviceSerial = device.SerialNumber;
            Settings.IsPreferredDeviceGen3OrNewer = BMS.IsGen3OrNewer;

            Connection.PreferredSerialNumber = device.SerialNumber;
            _connectToAfterDisconnect = null;
            Connection.StopDiscovering();
            BMS.Service.Connected();

            _waitBeforeAuthorization = true;

            // Counts connections toward the store review prompt in RequestAppReview.
            if (ShouldCheckConnectedCount)
            {
                Settings.ConnectedCount++;
            }

            if (!BMS.IsGen3OrNewer)
            {
                _connectingProgressTimer.Change(int.MaxValue, int.MaxValue);
            }
            _notificationService.HideOverlay(false);

            Task.Run(CheckReadSettings);
            Task.Run(CheckForFirmwareUpdate);
        }

        /// <summary>
        /// Acts only for a connected Gen3 device with internet access. The downloaded XML needs a
        /// SmartBMS root with firmwareVersion and firmwareURL children, plus an optional
        /// releaseCandidate element of the same shape.
        /// </summary>
        private async Task CheckForFirmwareUpdate()
        {
            if (!BMS.IsGen3OrNewer || !BMS.Connected)
            {
                return;
            }
            if (Connectivity.NetworkAccess != NetworkAccess.Internet)
            {
                return;
            }
            var url = "https://vendor.example/downloads/smartbms/firmware/firmwareInfo.xml";

            Byte[] xmlBytes = await _downloadService.DownloadFileAsync(url, null, default(CancellationToken));
            try
            {
                // Bytes are decoded as UTF-8 and parsed; malformed XML or any other exception here
                // is logged by the catch below and not rethrown.
                XDocument xmlDocument = XDocument.Load(new StringReader(Encoding.UTF8.GetString(xmlBytes)));
                var firmwareInfo = xmlDocument.Element("SmartBMS");
                if (firmwareInfo != null)
                {
                    Version version;

                    // Release firmware
                    if (!Version.TryParse((string)firmwareInfo.Element("firmwareVersion"), out version))
                    {
                        return;
                    }
                    var firmwareUrl = (string)firmwareInfo.Element("firmwareURL");
                    _log.Trace("Release firmware version: " + version?.ToString());
                    BMS.ReleaseFirmwareFile = new FirmwareFile() { Url = firmwareUrl, FirmwareVersion = version };

                    // Release candidate
                    var releaseCandidateElement = firmwareInfo.Element("releaseCandidate");
                    if (releaseCandidateElement != null)
                    {
                        if (!Version.TryParse((string)releaseCandidateElement.Element("firmwareVersion"), out version))
                        {
                            return;
                        }
                        firmwareUrl = (string)releaseCandidateElement.Element("firmwareURL");
                        _log.Trace("Release candidate firmware version: " + version?.ToString());
                        BMS.ReleaseCandidateFirmwareFile = new FirmwareFile() { Url = firmwareUrl, FirmwareVersion = version };
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error("Error parsing firmware version xml", e);
            }
        }

        #region Connecting Timeout

        /// <summary>
        /// Ticks once a second on a thread-pool thread while an older device is being connected,
        /// and does nothing when the model is stopped or simulated. It gives up after more than 65
        /// s since LastTimeStartDiscovering: a tick 66 s after that time cancels, one at 64 s does
        /// not.
        /// </summary>
        private void OnConnectingProgressTime(object state)
        {
            if (!IsStarted)
                return;

            if (Connection.IsEmulator)
                return;

            if ((DateTime.Now - Connection.LastTimeStartDiscovering).TotalSeconds > 65)
            {
                _log.Trace("Timeout connecting to device, last time started: " + Connection.LastTimeStartDiscovering.ToString());
                OnCancelTimeoutProgressConnecting(false);
            }
        }

        /// <summary>
        /// The timer is parked first, so later ticks cannot trigger another restart; the overlay is
        /// then hidden and discovery restarted on the main thread. A manual cancel also forgets the
        /// preferred device, while the timeout path passes false and keeps it.
        /// </summary>
        private void OnCancelTimeoutProgressConnecting(bool manual)
        {
            _connectingProgressTimer.Change(int.MaxValue, int.MaxValue);

            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                _notificationService.HideOverlay(true);
                if (manual)
                {
                    Settings.PreferredDeviceSerial = string.Empty;
                    Connection.PreferredSerialNumber = string.Empty;
                }
                RestartDiscovering();
            });
        }

        #endregion

        /// <summary>
        /// Disabling while already native is a no-op, and so is enabling on a physical device while
        /// already simulated. A live connection is disconnected first and the swap runs in its
        /// disconnect callback, so the old connection is idle before it is replaced.
        /// </summary>
        public void EnableSimulator(bool enable, bool startFindingDevice)
        {
            if (DeviceInfo.DeviceType == Xamarin.Essentials.DeviceType.Physical && enable && Connection.IsEmulator)
                return;

            if (!enable && !Connection.IsEmulator)
                return;

            if (Connection.IsConnected)
            {
                BMS.Service.CancelCommand();
                Connection.Disconnect(Connection.ConnectedDevice, false, () =>
                {
                    EnableSimulatorImpl(enable, startFindingDevice);
                });
            }
            else
            {
                EnableSimulatorImpl(enable, startFindingDevice);
            }
        }

        /// <summary>
        /// The swap runs on a background task in a fixed order: scanning stops on the old
        /// connection, the choice is persisted, and Connection is replaced (moving all event
        /// handlers). Only then are the data service and device list pointed at it. A new simulator
        /// is created only when the emulator is chosen.
        /// </summary>
        private void EnableSimulatorImpl(bool enable, bool startFindingDevice)
        {
            Task.Run(async () =>
            {
                Connection.StopDiscovering();

                Settings.ShowSimulator = enable;

                Connection = enable ? EmulatorConnection : NativeConnection;

                BMS.Service.Connection = Connection;
                
                SettingsViewModel.DeviceListViewModel.Connection = Connection;
                SettingsViewModel.ShowSimulator.Toggled = enable;

                Connection.SimulatedDevice = Settings.ShowSimulator ? new BMSSimulator(Connection) : null;

                if (startFindingDevice)
                {
                    await StartFindingDevice();
                }
            });
        }

        /// <summary>
        /// Entry point for the read after a connection. It skips when not connected, already
        /// running or already read, and gives the Gen3 path its 10-pass budget. Gen3 devices are
        /// first checked for bootloader mode, and a device in bootloader gets no settings read.
        /// Older devices take the guard flag here and run the Gen2 sequence.
        /// </summary>
        private async Task CheckReadSettings()
        {
            if (!BMS.Connected || _checkReadingSettings || BMS.SettingsRead)
                return;

            readSettingsTimeout = 10;

            if (BMS.IsGen3OrNewer)
            {
                await DetectBootLoaderState();
                if (BMS.State == BMSStateEnum.Bootloader)
                {
                    return;
                }
                CheckReadSettingsGen3(true);
            }
            else
            {
                _checkReadingSettings = true;
                CheckReadSettingsGen2(true);
            }
        }

        /// <summary>
        /// async void, so callers get control back at the first await and exceptions are handled
        /// inside. Each pass either authorizes or reads settings, and each failure re-enters after
        /// resetting the guard flag, costing one unit of readSettingsTimeout. With a budget of 10,
        /// the eleventh pass ends in the "Read settings timeout" toast.
        /// </summary>
        public async void CheckReadSettingsGen3(bool enableData)
        {
            if (!(Connection.IsConnected) || _checkReadingSettings)
                return;

            _checkReadingSettings = true;
            try
            {
                if (readSettingsTimeout > 0)
                {
                    readSettingsTimeout--;
                }
                else
                {
                    throw new Exception("Read settings timeout");
                }

                if (!BMS.Authorized)
                {
                    _notificationService.ShowOverlay("Authorizing", true);
                    _log.Trace("CheckReadSettingsGen3 not authorized");
                    // A saved PIN is tried without asking. The user is prompted, for at most 4
                    // characters, only when none is stored; cancelling or leaving it empty
                    // disconnects through CancelPin.
                    string pin = AuthorizedDevices.GetSavedPin(BMS.SerialNumber);
                    if (string.IsNullOrEmpty(pin))
                    {
                        _log.Trace("CheckReadSettingsGen3: NOT authorized, ask user PIN");
                        _notificationService.HideOverlay(false);

                        ModalDialogResult result = await DisplayTextInputAsync("PIN required", "Please enter your PIN", "*", 4, true, "Enter", "Cancel");
                        if (!result.Ok || string.IsNullOrEmpty(result.Input1))
                        {
                            _checkReadingSettings = false;
                            CancelPin();
                            return;
                        }
                        pin = result.Input1;
                    }

                    _notificationService.ShowOverlay("Authorizing", true);

                    // Only the first attempt after a connection waits; later passes authorize at
                    // once.
                    if (_waitBeforeAuthorization)
                    {
                        await Task.Delay(3000); // wait for battery protections ....
                        _waitBeforeAuthorization = false;
                    }

                    // A null exception means the device accepted the PIN. It is saved for this
                    // serial, and the next pass goes on to the settings read.
                    Exception ex = await BMS.Service.AuthorizePIN(pin);

                    if (ex == null)
                    {
                        _log.Trace("CheckReadSettingsGen3: Authorized!");
                        BMS.Authorized = true;
                        AuthorizedDevices.AddOrUpdateAuthorizedDevice(BMS.SerialNumber, pin);
                        _checkReadingSettings = false;
                        CheckReadSettingsGen3(enableData);
                    }
                    else
                    {
                        // A rejected PIN is removed from storage, so the next pass prompts again.
                        // A CommandNoConnection error shows no toast; any other error shows one.
                        if (ex.Message == BaseServiceCommand.CommandNotAuthorized)
                        {
                            _log.Trace("CheckReadSettingsGen3: Not authorized, remove PIN from settings");
                            AuthorizedDevices.RemoveDevice(BMS.SerialNumber);
                            await AlertAsync("Not authorized", "Incorrect PIN", "OK", "");
                        }
                        else if (ex.Message != BaseServiceCommand.CommandNoConnection)
                        {
                            _notificationService.ShowToast("Communication error");
                        }
                        _checkReadingSettings = false;
                        CheckReadSettingsGen3(enableData);
                    }

                    _notificationService.HideOverlay(true);
                    return;
                }

                // Settings already read: only the data stream is switched to the requested state.
                if (BMS.SettingsRead)
                {
                    _log.Trace("CheckReadSettingsGen3: data " + enableData.ToString());
                    await BMS.Service.EnableData(enableData);
                    _checkReadingSettings = false;
                }
                else
                {
                    _log.Trace("CheckReadSettingsGen3: stop data, check authorization or read settings and start data " + enableData.ToString());
                    _notificationService.ShowOverlay("Reading state...", true);

                    // The data stream is stopped before reading settings; if stopping or reading
                    // fails, the pass waits 500 ms and retries.
                    Exception exception = await BMS.Service.EnableData(false);
                    if (exception != null)
                    {
                        await Task.Delay(500);
                        _log.Trace("CheckReadSettingsGen3: FAILURE stop data  try again " + enableData.ToString());
                        _checkReadingSettings = false;
                        CheckReadSettingsGen3(enableData);
                        return;
                    }

                    _log.Trace("CheckReadSettingsGen3: Authorized, start read settings:");

                    exception = await BMS.Service.ReadSettings();
                    if (exception != null)
                    {
                        await Task.Delay(500);
                        _log.Trace("CheckReadSettingsGen3: FAILURE reading settings, try again " + enableData.ToString());
                        _checkReadingSettings = false;
                        CheckReadSettingsGen3(enableData);
                        return;
                    }

                    // After a good read, the clock is set if not yet synced and the cell log is
                    // read. The battery profile is then matched, before SettingsRead is set and
                    // the ping interval chosen.
                    if (!BMS.TimeSynced)
                    {
                        await BMS.Service.SetTime(DateTime.Now);
                    }
                    await BMS.Service.ReadCellLog();

                    _log.Trace("CheckReadSettingsGen3: Enable data: " + enableData.ToString());

                    BatteryChemistryEnum batteryChemistry = BatteryParametersPreset.MatchProfile(BMS, BMS.FirmwareVersion);

                    // If changing to profile earlier than 3.30, it does not send Cells and Thermistors
                    // in profileWrite
                    // We change cell values in firmware 3.30
                    BMS.CustomCellParameters = batteryChemistry == BatteryChemistryEnum.Unknown;
                    // Firmware below 3.3.0 gets the matched chemistry written to the model; for
                    // 3.3.0 and later only CustomCellParameters records whether a preset matched.
                    if (BMS.FirmwareVersion < BMS.Firmware3_3_0)
                    {
                        BMS.BatteryChemistry = batteryChemistry;
                    }

                    BMS.SettingsRead = true;

                    SetPingInterval();

                    await BMS.Service.EnableData(enableData);
                    _checkReadingSettings = false;

                    _notificationService.HideOverlay(true);

                    await RequestAppReview();
                }
            }
            catch (Exception e)
            {
                _checkReadingSettings = false;
                _log.Trace("CheckReadSettingsGen3: exception " + e.Message);
                _notificationService.ShowToast("Error reading settings: " + e.Message);
                _notificationService.HideOverlay(true);
            }
        }

        /// <summary>
        /// Each 10th counted connection triggers a review request and resets the count. For
        /// example, reaching 10, then 10 again, gives the two requests ShouldCheckConnectedCount
        /// allows, after which counting stops.
        /// </summary>
        private Task RequestAppReview()
        {
            if (ShouldCheckConnectedCount)
            {
                if (Settings.ConnectedCount >= 10)
                {
                    Settings.ConnectedCount = 0;
                    _storeReviewService.RequestReview(Debugger.IsAttached);
                    Settings.RequestCountReviews++;
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// A null result counts as a finished detection. In bootloader, pinging stays paused and
        /// the firmware update command runs on the main thread. Otherwise pinging resumes, and for
        /// a normal device the Gen3 read starts from here.
        /// </summary>
        private async Task DetectBootLoaderState()
        {
            // Pause ping in connection BEFORE DetectBootLoaderState
            BMS.Service.Connection.IsPinging = false;
            var result = await BMS.Service.DetectBootLoaderState();
            if (result == null)
            {
                if (BMS.State == BMSStateEnum.Bootloader)
                {
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                    {
                        SettingsViewModel.FirmwareUpdateCommand.Execute(null);
                    });
                }
                else
                {
                    BMS.Service.Connection.IsPinging = true;
                    CheckReadSettingsGen3(true);
                }
            }
            else
            {
                BMS.Service.Connection.IsPinging = true;
            }
        }

        /// <summary>
        /// async void like the Gen3 read, but with no retry budget: a failed data stop restarts the
        /// whole check through CheckReadSettings, waited on synchronously. Authorization compares
        /// the PIN read from the device with the locally saved one and asks the user when they
        /// differ.
        /// </summary>
        public async void CheckReadSettingsGen2(bool enableData)
        {
            try
            {
                if (!BMS.SettingsRead)
                {
                    _log.Trace("CheckReadSettings: stop data, check authorization or read settings and start data " + enableData.ToString());
                    _notificationService.ShowOverlay("Authorizing", true);

                    if (_waitBeforeAuthorization)
                    {
                        await Task.Delay(3000); // wait for battery protections ....
                        _waitBeforeAuthorization = false;
                    }

                    Exception exception = await BMS.Service.EnableData(false);
                    if (exception != null)
                    {
                        _log.Trace("CheckReadSettings: FAILURE stop data  try again " + exception.Message);
                        _checkReadingSettings = false;
                        CheckReadSettings().GetAwaiter().GetResult();
                        return;
                    }

                    if (!BMS.Authorized)
                    {
                        _log.Trace("CheckReadSettings: read PIN");
                        // Read PIN from device, the device itself normally handles authorization from the PIN cache,
                        // here it's important to verify local authorization in case the user has tapped to switch connection from list
                        await BMS.Service.ReadPIN();
                        // On a match the model is marked authorized and the check re-entered,
                        // which now takes the settings-read branch.
                        if (AuthorizedDevices.IsDeviceAuthorized(BMS.SerialNumber, BMS.PIN))
                        {
                            _log.Trace("CheckReadSettings: Authorized!");
                            BMS.Authorized = true;
                            _checkReadingSettings = false;
                            CheckReadSettings().GetAwaiter().GetResult();
                        }
                        else
                        {
                            _log.Trace("CheckReadSettings: NOT authorized, ask user PIN");
                            // AskPinUser returns at its first await, so the guard flag is cleared
                            // while the PIN dialog is still open.
                            AskPinUser(enableData);
                            _checkReadingSettings = false;
                        }
                    }
                    else
                    {
                        _log.Trace("CheckReadSettings: Authorized, start read settings:");
                        _notificationService.ShowOverlay("Reading state...", true);

                        // On success the order is: mark settings read, set the ping interval, sync
                        // the clock if needed, then switch the data stream to the requested state.
                        exception = await BMS.Service.ReadSettings();
                        if (exception == null)
                        {
                            BMS.SettingsRead = true;

                            SetPingInterval();

                            if (!BMS.TimeSynced)
                            {
                                await BMS.Service.SetTime(DateTime.Now);
                            }

                            _log.Trace("CheckReadSettings: Enable data: " + enableData.ToString());

                            await BMS.Service.EnableData(enableData);

                            // We must not call AutodetectBatteryChemistry in firmwares newer or equal than 2.8.9 !!
                            // we must change profilewrite to include another two bytes with 0 (smokes) in Q16 temperatures
                            // but it changes the cell voltage values (as is stated in the documentation)
                            // so we set something not matching
                            BMS.BatteryChemistry = BatteryChemistryEnum.Unknown;
                            BMS.CustomCellParameters = true;

                            _checkReadingSettings = false;
                            _notificationService.HideOverlay(true);
                            return;
                        }
                        // A failed read ends as the exceptions below do: reported, overlay hidden.
                        throw exception;
                    }
                }
                else // Enable /Disable DATA when read settings is already performed !
                {
                    // Settings already read: the data stream is switched only when the device is
                    // authorized.
                    if (BMS.Authorized)
                    {
                        _log.Trace("CheckReadSettings: data " + enableData.ToString());
                        await BMS.Service.EnableData(enableData);
                        _checkReadingSettings = false;
                    }
                }
            }
            catch (Exception e)
            {
                _log.Trace("CheckReadSettings: exception " + e.Message);
                _checkReadingSettings = false;
                _notificationService.ShowToast("Error reading settings: " + e.Message);
                _notificationService.HideOverlay(true);
            }
        }

        private void SetPingInterval()
        {
            // Gen2 and newer poll every 330 ms, older models every 1650 ms.
            Connection.SetPingInterval(BMS.IsGen2OrNewer ? 330 : 1650); // 1500 + 150 to compensate measurement MinCell and MaxCell update
        }

        /// <summary>
        /// Any change of the connection's State property restarts the device search in the
        /// background; that search returns early when connected, connecting or discovering.
        /// IsDiscovering changes are ignored.
        /// </summary>
        private void OnConnectionPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "IsDiscovering":
                    break;
                case "State":
                    Task.Run(StartFindingDevice).ConfigureAwait(false);
                    break;
            }
        }

        /// <summary>
        /// The UI and model are reset first: overlay, any open dialog, the guard flag, the pending
        /// command and BMS.Device. What follows depends on the flags. After a user disconnect or
        /// PIN cancel, the preferred device is cleared and the search restarts. With a queued
        /// device, the preference moves to it and it is connected. Otherwise the search restarts
        /// only while started.
        /// </summary>
        private void OnDeviceDisconnectedEvent(Device device)
        {
            _notificationService.HideOverlay(false);
            CancelModalAlert();
            _notificationService.ShowToast("Disconnected");

            _checkReadingSettings = false;
            BMS.ResetModel();
            BMS.Service.CancelCommand();

            BMS.Device = null;

            BMS.Connected = Connection.IsConnected;
            if (_userTriesDisconnect)
            {
                _log.Trace("User disconnected, reset preferred device");

                // Clearing IsPreferred, the persisted serial and the connection's serial together
                // leaves the restarted search nothing to auto-connect to.
                device.IsPreferred = false;

                // Clear preferred device from settings
                Settings.PreferredDeviceSerial = string.Empty;
                Connection.PreferredSerialNumber = string.Empty;

                _userTriesDisconnect = false;
                Task.Run(async () =>
                {
                    await StartFindingDevice();
                });
            }
            else
            {
                if (_connectToAfterDisconnect != null)
                {
                    _log.Trace("User disconnected, switch to device " + _connectToAfterDisconnect.SerialNumber);

                    // Switch configured preferred device
                    device.IsPreferred = false;
                    _connectToAfterDisconnect.IsPreferred = true;
                    Settings.PreferredDeviceSerial = _connectToAfterDisconnect.SerialNumber;
                    Connection.PreferredSerialNumber = _connectToAfterDisconnect.SerialNumber;

                    // The link is already down here, so ConnectDevice takes its connect path;
                    // _connectToAfterDisconnect stays set until OnDeviceConnectedEvent clears it.
                    ConnectDevice(_connectToAfterDisconnect);
                }
                else
                {
                    if (IsStarted)
                    {
                        Task.Run(async () =>
                        {
                            await StartFindingDevice();
                        });
                    }
                }
            }
        }

        private void OnDeviceDiscoveredEvent(Device device)
        {
            CheckAutoConnectDevice(device);
        }

        private void OnDeviceRediscoveredEvent(Device device)
        {
            CheckAutoConnectDevice(device);
        }

        /// <summary>
        /// Auto-connects only to the preferred serial, and only when no PIN was cancelled, nothing
        /// is connected or connecting, and a preferred serial is set. In simulator mode any
        /// discovered device is connected while disconnected.
        /// </summary>
        private void CheckAutoConnectDevice(Device device)
        {
            if (!_userHasCanceledPin
                && Connection.ConnectedDevice == null
                && !Connection.IsConnecting
                && !string.IsNullOrEmpty(Connection.PreferredSerialNumber)
                && device.SerialNumber == Connection.PreferredSerialNumber
                )
            {
                _log.Trace("Auto connect to device: " + device.SerialNumber);
                ConnectDevice(device);
            }
            else if (Connection.IsEmulator && !Connection.IsConnected)
            {
                // Emulator does not scan advertised devices
                ConnectDevice(device);
            }
        }

        /// <summary>
        /// async void and recursive. A wrong PIN, checked against BMS.PIN as read from the device,
        /// shows an alert and asks again with no attempt limit. OK with an empty field, or Cancel,
        /// disconnects through CancelPin. A correct PIN is saved, then the read restarts for the
        /// device's generation. Authorizing is on while a non-empty entry is handled.
        /// </summary>
        private async void AskPinUser(bool enableData)
        {
            _notificationService.HideOverlay(false);

            ModalDialogResult result = await DisplayTextInputAsync("PIN required", "Please enter your PIN", "*", 4, true, "Enter", "Cancel");
            if (result.Ok)
            {
                if (string.IsNullOrEmpty(result.Input1))
                {
                    CancelPin();
                }
                else
                {
                    Authorizing = true;
                    if (result.Input1 == BMS.PIN)
                    {
                        _log.Trace("PIN ok, cache it");

                        AuthorizedDevices.AddOrUpdateAuthorizedDevice(BMS.SerialNumber, BMS.PIN);

                        BMS.Authorized = true;

                        if (BMS.IsGen3OrNewer)
                        {
                            CheckReadSettingsGen3(enableData);
                        }
                        else
                        {
                            CheckReadSettings().GetAwaiter().GetResult();
                        }
                    }
                    else
                    {
                        _log.Trace("Invalid PIN");
                        await AlertAsync("Invalid PIN", "Invalid PIN, please try again", "OK", "");
                        AskPinUser(enableData);
                    }
                    Authorizing = false;
                }
            }
            else
            {
                CancelPin();
            }
        }

        /// <summary>
        /// Leaves the device for good. Resetting the model and setting both flags makes the
        /// disconnect handler clear the preferred device and restart the search, and blocks
        /// auto-connect until the user taps a device again.
        /// </summary>
        private void CancelPin()
        {
            _log.Trace("Cancel PIN");

            BMS.ResetModel();
            _userTriesDisconnect = true;
            _userHasCanceledPin = true;
            BMS.Service.CancelCommand();

            Connection.Disconnect(BMS.Device);
        }
    }
}
