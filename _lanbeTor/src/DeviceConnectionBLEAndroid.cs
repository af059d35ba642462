/*
 * Runs BLE scanning and connection on Android for the shared DeviceConnection model. Scanning
 * turns advertisements with usable manufacturer data into DeviceBLEAndroid entries keyed by serial
 * number, and a one-second timer prunes stale ones while scanning. Connect stops scanning, picks
 * an adapter by the device's chip type and hands it the attempt; the adapters call back
 * OnDeviceConnected, OnDeviceDisconnected, OnAttemptConnectionTimeOut and OnAdapterDataReceived.
 * AttemptConnectDevice, ConnectedDevice and Disconnecting are shared with the adapters and form
 * the connection state. A broadcast receiver feeds radio state changes into UpdateState, which
 * tears everything down when the radio goes off.
 */
using System;
using Android.Bluetooth;
using Android.Bluetooth.LE;
using Android.Content;
using _123Connection;
using _123Helpers;
using Timer = System.Threading.Timer;
using System.Text;
using System.Collections.Generic;
using Android.App;
using System.Threading.Tasks;
using System.Threading;

namespace _lanbeTor;

public class DeviceConnectionBLEAndroid : DeviceConnection
{
    private readonly BluetoothManager _bluetoothManager;
    private IDeviceAdapter _deviceAdapter;
    private BluetoothLeScanner _scanner;
    private BLEScanCallback _scanCallback;
    private readonly Timer _attemptConnectionTimeoutTimer;
    private readonly Timer _timeoutStaleDevicesTimer;
    /// <summary>
    /// When true, UpdateState skips normal state handling and only re-enables the radio once it is
    /// off and disconnected.
    /// </summary>
    private bool _cyclingAdapter;
    private DeviceBleAdapterBlueRadios _blueRadiosAdapter;
    private DeviceBleAdapterRaytac _raytacAdapter;

    /// <summary>
    /// Set by a disconnect of a connected device and cleared by Connect, an adapter's ready report
    /// or radio-off; while true, Write discards data and Disconnect does nothing.
    /// </summary>
    public bool Disconnecting { get; set; }

    private readonly SystemLog _log = new SystemLog(typeof(DeviceConnectionBLEAndroid));

    public DeviceConnectionBLEAndroid(BluetoothManager manager)
    {
        ConnectionThread = AndroidConfig.SuggestedConnectionThread;
        IsPinging = true;
        IsPingingCommand = true;
        _bluetoothManager = manager;

        var stateReceiver = new BluetoothStateReceiver(this);
        var filter = new IntentFilter(BluetoothAdapter.ActionStateChanged);
        // The receiver is registered on the application context, and the current radio state is
        // applied at once, because no broadcast arrives for a state already in place.
        Application.Context.RegisterReceiver(stateReceiver, filter);
        UpdateState(manager.Adapter.State);

        // Both timers are created stopped and started only when needed.
        _attemptConnectionTimeoutTimer = new Timer(OnAttemptConnectionTimeOut, null, Timeout.Infinite, Timeout.Infinite);
        _timeoutStaleDevicesTimer = new Timer(RemoveTimedOutDevicesTimer, null, Timeout.Infinite, Timeout.Infinite);
    }

    private void RemoveTimedOutDevicesTimer(object state)
    {
        RemoveTimedOutDevices(DateTime.Now);
    }

    public ConnectionThread ConnectionThread { get; set; }

    public override void StartDiscovering(bool updateConnectionInfo = false, bool force = false)
    {
        try
        {
            // Scanning needs the radio on; with force an ongoing scan is restarted, otherwise a
            // repeated call is ignored.
            if (State != ConnectionStateEnum.PoweredOn)
            {
                return;
            }

            if (IsDiscovering && !force)
            {
                return;
            }

            // Stopping first ends the previous scanner callback so only one scan reports at a
            // time.
            StopDiscovering();

            _log.Debug("StartDiscovering");
            LastTimeStartDiscovering = DateTime.Now;

            IsDiscovering = true;

            // Stale devices are checked every second only while scanning; StopDiscovering stops
            // the timer again.
            _timeoutStaleDevicesTimer.Change(1000, 1000);

            _scanner = _bluetoothManager.Adapter.BluetoothLeScanner;
            _scanCallback = new BLEScanCallback(OnScanCallback);
            var settings = new ScanSettings.Builder()
                .SetScanMode(Android.Bluetooth.LE.ScanMode.Balanced)
                .SetCallbackType(ScanCallbackType.AllMatches)
                .Build();

            // An empty filter list reports every advertisement; the filtering happens in
            // OnDeviceDiscoveredEvent.
            var filters = new List<ScanFilter>();

            _scanner.StartScan(filters, settings, _scanCallback);

            // A simulated device, if set, is added at each scan start as if it had just been
            // discovered.
            if (SimulatedDevice != null)
            {
                Devices.TryAdd(SimulatedDevice.SerialNumber, SimulatedDevice);
                OnDeviceDiscoveredEvent(SimulatedDevice);
            }
        }
        catch (Exception e)
        {
            _log.Error("StartDiscovering error", e);
        }
    }

    public override void StopDiscovering()
    {
        if (!IsDiscovering)
        {
            return;
        }

        _log.Debug("StopDiscovering");
        IsDiscovering = false;

        _timeoutStaleDevicesTimer?.Change(Timeout.Infinite, Timeout.Infinite);

        // Any error here is only traced, since IsDiscovering is already false.
        try
        {
            _scanner.StopScan(_scanCallback);
            _scanner.FlushPendingScanResults(_scanCallback);
            _bluetoothManager.Adapter.CancelDiscovery();
        }
        catch (Exception ex)
        {
            _log.Trace("Error stop discovering: " + ex.Message);
        }
    }

    private void OnScanCallback(BluetoothDevice device, int rssi, ScanRecord scanRecord)
    {
        OnDeviceDiscoveredEvent(device, scanRecord.GetBytes());
    }


    private void OnDeviceDiscoveredEvent(BluetoothDevice bluetoothDevice, byte[] scanRecord)
    {
        // Results that arrive after StopDiscovering are dropped.
        if (!IsDiscovering)
            return;

        AdvertisementPacket parsed = AdvertisementPacket.Parse(scanRecord);

        // Only advertisements with manufacturer data from a usable company identifier and a
        // non-empty serial number become devices.
        if (parsed == null || parsed.ManufacturerData == null || !ManufacturerDataParser.IsUsableCompanyIdentifier(parsed.CompanyIdentifierCode))
            return;

        ManufacturerData manufacturerData = ManufacturerDataParser.Parse(parsed.ManufacturerData);

        if (string.IsNullOrEmpty(manufacturerData.SerialNumber))
            return;
        // A name in the advertisement overrides the one in the manufacturer data.
        if (!string.IsNullOrEmpty(parsed.Name))
            manufacturerData.DeviceName = parsed.Name;

        DeviceBLEAndroid device = GetDevice(manufacturerData.SerialNumber);

        // A new serial creates a device bound to the current task scheduler; a known one gets the
        // latest BluetoothDevice and a fresh seen time.
        if (device == null)
        {
            device = new DeviceBLEAndroid(this, bluetoothDevice, TaskScheduler.Current, manufacturerData);

            OnDiscoverDevice(device);
        }
        else
        {
            device.LastSeenTime = DateTime.Now;
            device.Native = bluetoothDevice;
            OnRediscoverDevice(device);
        }
    }

    private DeviceBLEAndroid GetDevice(string serialNr)
    {
        foreach (var device in Devices.Values)
        {
            // An empty serial never matches, so the search returns null for it.
            if (device is DeviceBLEAndroid deviceBle && string.IsNullOrEmpty(serialNr) == false && deviceBle.SerialNumber == serialNr)
            {
                return deviceBle;
            }
        }
        return null;
    }

    private IDeviceAdapter GetAdapter(Device device)
    {
        IDeviceAdapter adapter;
        // Chip types other than Raytac get the BlueRadios adapter; a held adapter is reused,
        // otherwise a new one is made.
        switch (device.ChipType)
        {
            case DeviceChipType.BlueRadios:
                adapter = _blueRadiosAdapter ?? new DeviceBleAdapterBlueRadios(this, _bluetoothManager);
                break;
            case DeviceChipType.Raytac:
                adapter = _raytacAdapter ?? new DeviceBleAdapterRaytac(this, _bluetoothManager);
                break;
            default:
                adapter = _blueRadiosAdapter ?? new DeviceBleAdapterBlueRadios(this, _bluetoothManager);
                break;
        }
        return adapter;
    }

    public override void Connect(Device device)
    {
        // A pending attempt is cancelled, and the method then calls itself again with the new
        // device.
        if (IsConnecting)
        {
            _log.Debug("Already trying to connect to device");

            Disconnect(AttemptConnectDevice, false, null);

            Connect(device);

            return;
        }

        if (device == null)
            return;

        StopDiscovering();

        // Only DeviceBLEAndroid devices can be connected; others are ignored after scanning has
        // already stopped.
        DeviceBLEAndroid deviceBle = device as DeviceBLEAndroid;
        if (deviceBle == null)
            return;
        _log.Debug("Connect " + deviceBle.Native.Address);
        // Set before the adapter starts, because the adapters copy it into ConnectedDevice when
        // the link is ready.
        AttemptConnectDevice = device;
        Disconnecting = false;

        _deviceAdapter = GetAdapter(device);

        bool success = _deviceAdapter.Connect(deviceBle, ConnectionThread);
        if (!success)
        {
            HandleFailedToConnect();
        }
    }

    public void OnAttemptConnectionTimeOut(object state)
    {
        // Serves as both the timer callback and the adapters' failure report; the timer is stopped
        // first so it cannot fire again for this attempt.
        _attemptConnectionTimeoutTimer.Change(Timeout.Infinite, Timeout.Infinite);

        // With a device already connected or no attempt pending, there is nothing to fail, so late
        // reports after success or cancellation are ignored.
        if (ConnectedDevice != null || AttemptConnectDevice == null)
        {
            return;
        }
       
        // The device is captured before HandleFailedToConnect clears AttemptConnectDevice, so the
        // timeout event still gets it.
        var device = AttemptConnectDevice;
        _log.Debug("OnAttemptConnectionTimeOut: " + ((DeviceBLEAndroid)device).Native.Address);

        HandleFailedToConnect();

        OnDeviceAttemptConnectTimeoutEvent(device);
    }

    private void HandleFailedToConnect()
    {
        AttemptConnectDevice = null;
        ConnectedDevice = null;
        PlayDisconnect();
        _log.Debug("Failed to connect.");
    }

    public override void Disconnect(Device device, bool hardDisconnect, Action onDisconnected)
    {
        // The callback is stored even when the method returns early below.
        _onDeviceDisconnected = onDisconnected;

        DeviceBLEAndroid deviceBle = device as DeviceBLEAndroid;
        if (deviceBle == null || Disconnecting)
        {
            return;
        }

        // With no connected device, the pending attempt is cancelled. With one, Disconnecting is
        // set first so writes and repeated disconnects stop during teardown.
        if (ConnectedDevice == null && AttemptConnectDevice != null)
        {
            _log.Debug("Cancel attempt connect to: " + deviceBle.Native.Address);
            _deviceAdapter.StartDisconnect();
            AttemptConnectDevice = null;

        }
        else if (ConnectedDevice != null)
        {
            _log.Debug("Disconnect device: " + deviceBle.Native.Address);
            Disconnecting = true;
            AttemptConnectDevice = null;
            _deviceAdapter.StartDisconnect();
        }
    }

    public override void Reset()
    {
        ClearDevices();
    }

    public override void PlayConnect()
    {
    }

    public override bool WriteCommand(string data)
    {
        return Write(data);
    }

    public override bool Write(string data)
    {
        // ASCII encoding turns any non-ASCII character into a question mark.
        var bytes = Encoding.ASCII.GetBytes(data);
        return Write(bytes);
    }

    public override bool Write(byte[] data)
    {
        // During a disconnect, writes are dropped but reported as sent.
        if (Disconnecting)
        {
            return true;
        }

        base.Write(data);

        if (ConnectedDevice is _123Connection.SimulatedDevice)
        {
            return true;
        }

        if (data == null || ConnectedDevice == null)
        {
            return false;
        }

        // The adapter's result is ignored; true only means the data was handed to it.
        _deviceAdapter.Write(data);
        LastWriteDateTime = DateTime.Now;

        return true;
    }

    public void OnAdapterDataReceived(byte[] data)
    {
        // Data is parsed before listeners are notified.
        ParseData(data);

        InvokeDataReceivedEvent(data);
    }

    private void UpdateState(State androidState)
    {
        _log.Debug("UpdateState: " + androidState.ToString() + " cycling: " + _cyclingAdapter.ToString());

        // While cycling, only Disconnected with the adapter disabled matters: the radio is turned
        // back on and cycling ends, and every other state is ignored.
        if (_cyclingAdapter)
        {
            if (BluetoothAdapter.DefaultAdapter != null && !BluetoothAdapter.DefaultAdapter.IsEnabled)
            {
                if (androidState == Android.Bluetooth.State.Disconnected)
                {
                    _cyclingAdapter = false;
                    BluetoothAdapter.DefaultAdapter.Enable();
                    _log.Debug("Cycling bluetooth: Turning bluetooth ON");
                }
            }

            return;
        }

        switch (androidState)
        {
            case Android.Bluetooth.State.Disconnected:
                OnDeviceDisconnected();
                break;
            case Android.Bluetooth.State.Connecting:
                State = ConnectionStateEnum.PoweredOn;
                break;
            case Android.Bluetooth.State.On:
                State = ConnectionStateEnum.PoweredOn;
                break;
            // Radio going off ends any pending attempt or connection. It also clears Disconnecting
            // so later connects are not blocked, stops scanning and forgets all devices before
            // reporting PoweredOff.
            case Android.Bluetooth.State.Off:
            case Android.Bluetooth.State.TurningOff:
                if (IsConnecting)
                {
                    Disconnect(AttemptConnectDevice, false, null);
                }
                else if (ConnectedDevice != null)
                {
                    Disconnect(ConnectedDevice, false, null);
                }

                Disconnecting = false;
                StopDiscovering();
                ClearDevices();

                State = ConnectionStateEnum.PoweredOff;
                break;
            case Android.Bluetooth.State.Connected:
            case Android.Bluetooth.State.TurningOn:
                break;
        }
    }

    /// <summary>
    /// Reads the adapter's current state on each broadcast rather than the state carried in the
    /// intent.
    /// </summary>
    [BroadcastReceiver]
    private class BluetoothStateReceiver : BroadcastReceiver
    {
        private readonly DeviceConnectionBLEAndroid _connection;

        public BluetoothStateReceiver()
        {
        }

        public BluetoothStateReceiver(DeviceConnectionBLEAndroid connection)
        {
            _connection = connection;
        }

        public override void OnReceive(Context context, Intent intent)
        {
            if (BluetoothAdapter.DefaultAdapter != null)
            {
                _connection.UpdateState(BluetoothAdapter.DefaultAdapter.State);
            }
        }
    }
}
