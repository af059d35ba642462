/*
 * Connects first-generation devices directly through Android's GATT API: data is written to an RX
 * characteristic and received through notifications on a TX characteristic. Connect opens the GATT
 * client, and the nested callback drives the rest. Once connected, it waits, discovers services,
 * enables TX notifications, and only then reports the device as connected. Writes are queued as
 * deferred commands and sent one at a time, since the next write starts only after
 * OnCharacteristicWrite reports the previous one. Incoming values are copied and passed to the
 * connection on a pool thread, and any disconnect closes and drops the GATT object.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.Bluetooth;
using Android.OS;
using _123Connection;
using _123Helpers;
using Android.App;
using Android.Content;

namespace _lanbeTor;

/// <summary>
/// Device adapter for first generation devices using Raytac MDBT40 chip with own proceeding.
/// </summary>
public class DeviceBleAdapterRaytac : IDeviceAdapter
{
    private static readonly SystemLog _log = new SystemLog(typeof(DeviceBleAdapterRaytac));

    private DateTime _startConnectingTime;

    private readonly DeviceConnectionBLEAndroid _connection;
    private readonly Context _context;
    private RaytacGattCallback _callback;
    /// <summary>
    /// True while ProcessQueue is looping or a sent write awaits its OnCharacteristicWrite; it is
    /// set under a lock on Commands.
    /// </summary>
    private bool _running;

    public DeviceBleAdapterRaytac(DeviceConnectionBLEAndroid connection, BluetoothManager bluetoothManager)
    {
        _connection = connection;
        BluetoothManager = bluetoothManager;
        _context = Application.Context;
    }

    private BluetoothGatt Gatt { get; set; }
    private BluetoothManager BluetoothManager { get; set; }
    /// <summary>
    /// Asks BluetoothManager for the live GATT state of the current device instead of using the
    /// callback's argument; with no Gatt it reads as Disconnected.
    /// </summary>
    private ProfileState ConnectionState => Gatt != null ? BluetoothManager.GetConnectionState(Gatt.Device, ProfileType.Gatt) : ProfileState.Disconnected;
    /// <summary>
    /// Each entry does one GATT write and tells whether it was sent; ProcessQueue runs them in
    /// order so only one write is in flight at a time.
    /// </summary>
    public ConcurrentQueue<Func<Task<bool>>> Commands { get; } = new ConcurrentQueue<Func<Task<bool>>>();

    public bool Connect(DeviceBLEAndroid device, ConnectionThread connectionThread)
    {
        // Both checks throw ArgumentException instead of returning false, so a null device is a
        // caller error rather than a failed attempt.
        if (Application.Context == null)
        {
            throw new ArgumentException("Context can not be null");
        }

        if (device == null)
        {
            throw new ArgumentException("BluetoothDevice can not be null and must be android device");
        }

        BluetoothDevice btDevice = device.Native;
        _startConnectingTime = DateTime.Now;
        // A fresh callback per attempt, so its start timestamp and closing flag begin clean.
        _callback = new RaytacGattCallback(this);

        // From Android M on, the BLE transport has to be specified in the ConnectGatt method
        Gatt = Build.VERSION.SdkInt >= BuildVersionCodes.M ? btDevice.ConnectGatt(_context, false, _callback, BluetoothTransports.Le) : btDevice.ConnectGatt(_context, false, _callback);

        // A null from ConnectGatt counts as a failed connect. Otherwise true only means the
        // attempt has started, and the callbacks report the outcome.
        if (Gatt == null)
        {
            return false;
        }

        var cancelConnectToken = new CancellationTokenSource();
        // Gatt.Connect is also issued on the requested thread. MainThread posts it to the app's
        // synchronization context, ScanThread queues it on the scheduler stored with the device at
        // discovery, and any other value calls it inline.
        switch (connectionThread)
        {
            case ConnectionThread.MainThread:
                Application.SynchronizationContext.Post(_ => Gatt.Connect(), null);
                break;
            case ConnectionThread.ScanThread:
                Task.Factory.StartNew(() => Gatt.Connect(), cancelConnectToken.Token, TaskCreationOptions.None, device.Scheduler);
                break;
            default:
                Gatt.Connect();
                break;
        }

        return true;
    }

    public void StartDisconnect()
    {
        // Notifications are turned off before the link is dropped and the GATT object closed; an
        // exception here is logged and the reset below still runs.
        try
        {
            if (Gatt == null)
            {
                // With no Gatt the method leaves here, skipping the reset and the
                // OnDeviceDisconnected call below.
                return;
            }

            _log.Debug("Disconnect Gatt");
            DisableTxNotification();
            Gatt.Disconnect();
            Gatt.Close();
        }
        catch (Exception e)
        {
            _log.Error("Disconnect exception: ", e);
        }

        // Reached after a normal or failed teardown, so ConnectionState reads Disconnected
        // afterwards.
        Gatt = null;
        _connection.OnDeviceDisconnected();
    }

    private void OnAdapterDataReceived(byte[] data)
    {
        // The copy and Task.Run let the GATT callback return at once, while parsing and event
        // handlers run on a pool thread with their own bytes.
        var dataCopy = new byte[data.Length];
        Array.Copy(data, dataCopy, data.Length);

        Task.Run(() =>
        {
            _connection.OnAdapterDataReceived(dataCopy);
        });
    }

    public bool Write(byte[] data)
    {
        // Copied because the command runs later, after the caller may have changed its array.
        var dataCopy = new byte[data.Length];
        Array.Copy(data, dataCopy, data.Length);
        // Each command returns true only when Android accepted the write, which tells ProcessQueue
        // to stop and wait for OnCharacteristicWrite.
        Commands.Enqueue(async () =>
        {
            try
            {
                var service = Gatt.GetService(RaytacUuids.RaytacServiceId.ToUuid());
                if (service == null)
                {
                    _log.Error("Raytac service not found!");
                    return false;
                }

                // writing on characteristic
                var rxChar = service.GetCharacteristic(RaytacUuids.RxCharacteristicId.ToUuid());

                if (rxChar == null)
                {
                    _log.Error("RX characteristic not found!");
                    return false;
                }

                rxChar.SetValue(dataCopy);
                var result = Gatt.WriteCharacteristic(rxChar);
                // A failed write is retried once after 50 ms; a second failure is not logged.
                if (!result)
                {
                    _log.Error("WriteCharacteristic ERROR");
                    await Task.Delay(50);
                    result = Gatt.WriteCharacteristic(rxChar);
                }
                return result;
            }
            catch (Exception e)
            {
                _log.Error("Error writing packet characteristic: " + e.Message, e);
                return false;
            }
        });

        ProcessQueue();

        // Returns true once the write is queued; whether it is sent is not reported to the caller.
        return true;
    }

    /// <summary>
    /// Async void, so exceptions must be caught inside. _running stays set while a sent write
    /// awaits OnCharacteristicWrite.
    /// </summary>
    private async void ProcessQueue()
    {
        // Only one loop may run. A caller that finds _running set leaves, and its command stays
        // queued for the running loop or the next write callback.
        lock (Commands)
        {
            if (_running)
            {
                return;
            }

            _running = true;
        }

        try
        {
            // Commands returning false are dropped and the next is tried; the first accepted write
            // ends the loop with _running still set. Example: with three writes queued, the first
            // is sent and the loop returns, then OnCharacteristicWrite clears _running and
            // restarts the loop, which sends the second.
            while (Commands.TryDequeue(out Func<Task<bool>> comm) && _running)
            {
                if (await comm())
                {
                    return;
                }
            }
        }
        catch (TaskCanceledException)
        {
            // connection is closed
        }
        catch (Exception e)
        {
            _log.Error("ProcessQueue exception: " + e.Message, e);
        }

        // Reached when the queue is empty or an exception ended the loop, so the next Write can
        // start a new loop.
        _running = false;
    }

    /// <summary>
    /// If the service or TX characteristic is missing, reports the attempt as timed out and returns
    /// false; otherwise returns whether Android started the descriptor write.
    /// </summary>
    private bool EnableTxNotification()
    {
        var service = Gatt.GetService(RaytacUuids.RaytacServiceId.ToUuid());
        if (service == null)
        {
            _connection.OnAttemptConnectionTimeOut(null);
            return false;
        }

        var txCharacteristic = service.GetCharacteristic(RaytacUuids.TxCharacteristicId.ToUuid());

        if (txCharacteristic == null)
        {
            _connection.OnAttemptConnectionTimeOut(null);
            return false;
        }
        Gatt.SetCharacteristicNotification(txCharacteristic, true);
        // Enabling notification locally is not enough: the client characteristic configuration
        // descriptor must also be written on the device before notifications arrive.
        var desc = txCharacteristic.GetDescriptor(RaytacUuids.ClientCharacteristicConfigurationDescriptorId.ToUuid());
        desc.SetValue(BluetoothGattDescriptor.EnableNotificationValue.ToArray());
        return Gatt.WriteDescriptor(desc);
    }

    /// <summary>
    /// Called only after TX notifications were enabled, so the device is reported connected once
    /// data can flow both ways.
    /// </summary>
    private void OnConnected()
    {
        _connection.Disconnecting = false;
        _connection.ConnectedDevice = _connection.AttemptConnectDevice;
        _log.Debug("Device connecting time: " + (DateTime.Now - _startConnectingTime));
        _connection.OnDeviceConnected();
    }

    /// <summary>
    /// Mirrors EnableTxNotification for teardown, and its write result is ignored. A missing
    /// service or characteristic is reported as an attempt timeout, which the connection ignores
    /// while a device is connected.
    /// </summary>
    private void DisableTxNotification()
    {
        var service = Gatt.GetService(RaytacUuids.RaytacServiceId.ToUuid());
        if (service == null)
        {
            _connection.OnAttemptConnectionTimeOut(null);
            return;
        }

        var txCharacteristic = service?.GetCharacteristic(RaytacUuids.TxCharacteristicId.ToUuid());

        if (txCharacteristic == null)
        {
            _connection.OnAttemptConnectionTimeOut(null);
            return;
        }

        Gatt.SetCharacteristicNotification(txCharacteristic, false);
        var desc = txCharacteristic.GetDescriptor(RaytacUuids.ClientCharacteristicConfigurationDescriptorId.ToUuid());
        desc.SetValue(BluetoothGattDescriptor.DisableNotificationValue.ToArray());
        Gatt.WriteDescriptor(desc);
    }

    /// <summary>
    /// Event if bluetooth device disconnected, e.g. user switch off device.
    /// </summary>
    private void OnProfileStateDisconnected()
    {
        // During an attempt, the lost link ends it through the timeout path so the attempt is
        // reported as failed; otherwise the connected device is reported gone.
        if (_connection.IsConnecting)
        {
            _log.Debug("RaytacOnProfileStateDisconnectedEvent: existing device disconnected, re-attempt to connect! " + _connection.AttemptConnectDevice);
            _connection.ConnectedDevice = null;
            _connection.OnAttemptConnectionTimeOut(null);
        }
        else
        {
            _log.Debug("RaytacOnProfileStateDisconnectedEvent: device has disappeared! " + _connection.ConnectedDevice);
            _connection.OnDeviceDisconnected();
        }
    }

    /// <summary>
    /// Receives GATT events for one connection attempt and forwards them to the owning adapter,
    /// reaching its private members.
    /// </summary>
    private class RaytacGattCallback : BluetoothGattCallback
    {
        private readonly DeviceBleAdapterRaytac _adapter;
        private bool _isClosing;
        private readonly DateTime _startConnecting = DateTime.Now;

        public RaytacGattCallback(DeviceBleAdapterRaytac adapter)
        {
            _adapter = adapter;
        }

        public override void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status, ProfileState profileState)
        {
            // Exceptions are caught and logged here because this runs as an Android callback with
            // no caller to handle them.
            try
            {
                base.OnConnectionStateChange(gatt, status, profileState);

                if (_adapter == null)
                {
                    _log.Debug("OnConnectionStateChange adapter null and ProfileState:" + profileState.ToString());
                    return;
                }

                // The reported profileState is only logged; the branch below uses the state read
                // back from BluetoothManager.
                var newState = _adapter.ConnectionState;

                // A Connected report while closing clears the flag and is otherwise ignored, so no
                // service discovery starts.
                if (_isClosing && newState == ProfileState.Connected)
                {
                    _isClosing = false;
                    _log.Error("Internal Gatt Connection State changed to BluetoothGatt.STATE_CONNECTED after a disconnect sent. Bluetooth may have become unstable!");

                    return;
                }

                switch (newState)
                {
                    case ProfileState.Connecting:
                        _log.Debug("OnConnectionStateChange CONNECTING!");
                        break;
                    case ProfileState.Connected:
                        // Discovering services in the same thread right after Connected might result in failure
                        Thread.Sleep(750);
                        _log.Debug($"OnConnectionStateChange CONNECTED!, time: {(DateTime.Now - _startConnecting).TotalMilliseconds}start discovering services");
                        _adapter.Gatt?.DiscoverServices();
                        break;
                    case ProfileState.Disconnecting:
                        _log.Debug("OnConnectionStateChange Disconnecting");
                        break;
                    case ProfileState.Disconnected:
                        try
                        {
                            _log.Debug("OnConnectionStateChange DISCONNECTED!");
                            if (_adapter?.Gatt != null)
                            {
                                _log.Debug("OnConnectionStateChange DISCONNECTED!, disconnect / close Gatt");

                                // Gatt is closed and cleared before the adapter is told, so a
                                // later StartDisconnect finds no Gatt and returns early.
                                _adapter.Gatt.Close();
                                _adapter.Gatt = null;
                            }
                            _adapter?.OnProfileStateDisconnected();
                        }
                        catch (Exception e)
                        {
                            _log.Warning("Error when disconnecting: ", e);
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                _log.Error("OnConnectionStateChange EXCEPTION", e);
            }
        }

        public override void OnServicesDiscovered(BluetoothGatt gatt, GattStatus status)
        {
            base.OnServicesDiscovered(gatt, status);
            if (status != GattStatus.Success)
            {
                return;
            }

            // The device is reported connected only after the notification descriptor write was
            // started.
            var ok = _adapter.EnableTxNotification();
            if (!ok)
            {
                return;
            }

            _adapter.OnConnected();
        }

        public override void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
        {
            base.OnCharacteristicRead(gatt, characteristic, status);

            if (status != GattStatus.Success)
            {
                return;
            }

            ReadData(characteristic);
        }

        public override void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
        {
            base.OnCharacteristicWrite(gatt, characteristic, status);
            // Cleared on every write callback, successful or not. After a failed write the queue
            // is not restarted here, and the next loop starts with the next Write call.
            _adapter._running = false;

            if (status != GattStatus.Success)
            {
                return;
            }

            _adapter.ProcessQueue();
        }

        public override void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic)
        {
            base.OnCharacteristicChanged(gatt, characteristic);
            ReadData(characteristic);
        }

        /// <summary>
        /// Only TX characteristic values are forwarded; the same path serves both reads and
        /// notifications.
        /// </summary>
        private void ReadData(BluetoothGattCharacteristic characteristic)
        {
            if (characteristic.Uuid.Equals(RaytacUuids.TxCharacteristicId.ToUuid()))
            {
                byte[] data = characteristic.GetValue();
                _adapter.OnAdapterDataReceived(data);
            }
        }
    }
}
