/*
 * Connects second-generation devices through a BlueRadiosAndroid instance and turns its events
 * into calls on the owning DeviceConnectionBLEAndroid. Connect and StartDisconnect are forwarded
 * to that instance. The connection is reported as made only once the state becomes Ready, which
 * copies AttemptConnectDevice into ConnectedDevice. Connect failures, and profile disconnects
 * during an attempt, go through OnAttemptConnectionTimeOut, so they are handled like a timed-out
 * attempt.
 */
using System;
using _123Connection;
using Android.Bluetooth;
using _123Helpers;

namespace _lanbeTor;

/// <summary>
/// Device adapter for second generation devices using texas instrumentation chip cc2540 with BlueRadios proceeding.
/// </summary>
public class DeviceBleAdapterBlueRadios : IDeviceAdapter
{
    private DateTime _startConnectingTime;

    private readonly DeviceConnectionBLEAndroid _connection;
    private readonly BlueRadiosAndroid _blueRadios;
    private readonly SystemLog _log = new SystemLog(typeof(DeviceBleAdapterBlueRadios));

    public DeviceBleAdapterBlueRadios(DeviceConnectionBLEAndroid connection, BluetoothManager bluetoothManager)
    {
        _connection = connection;
        _blueRadios = new BlueRadiosAndroid(bluetoothManager, 1024, 1024);
        _blueRadios.StateChangedEvent += BlueRadiosOnStateChangedEvent;
        _blueRadios.ModeChangedEvent += BlueRadiosOnModeChangedEvent;
        _blueRadios.DataReceivedEvent += BlueRadiosOnDataReceivedEvent;
        _blueRadios.ConnectFailedEvent += BlueRadiosOnConnectFailedEvent;
        _blueRadios.ProfileStateDisconnectedEvent += BlueRadiosOnProfileStateDisconnectedEvent;
    }

    public bool Connect(DeviceBLEAndroid device, ConnectionThread connectionThread)
    {
        // The start time is kept only to log how long the connection took once the state reaches
        // Ready.
        _startConnectingTime = DateTime.Now;
        return _blueRadios.Connect(device, connectionThread);
    }

    public void StartDisconnect()
    {
        _blueRadios.StartDisconnect();
        // The connection is told about the disconnect right away, without waiting for a callback
        // from the radio.
        _connection.OnDeviceDisconnected();
    }

    public void OnDisconnected()
    {
        _blueRadios.OnDisconnected();
    }

    public bool Write(byte[] data)
    {
        // Writes are refused, returning false, until the link has switched into data mode.
        if (_blueRadios == null || _blueRadios.Mode != BlueRadiosMode.Data)
        {
            return false;
        }

        return _blueRadios.Write(data);
    }

    private void BlueRadiosOnDataReceivedEvent(byte[] data)
    {
        _connection.OnAdapterDataReceived(data);
    }

    private void BlueRadiosOnConnectFailedEvent()
    {
        // Null matches the timer callback signature; the connection ignores this report if a
        // device is already connected or no attempt is pending.
        _connection.OnAttemptConnectionTimeOut(null);
    }


    private void BlueRadiosOnModeChangedEvent(BlueRadiosMode mode)
    {
    }

    private void BlueRadiosOnStateChangedEvent(BlueRadiosState state)
    {
        if (state == BlueRadiosState.Ready)
        {
            _connection.Disconnecting = false;
            _connection.ConnectedDevice = _connection.AttemptConnectDevice;

            _log.Debug("Device connecting time: " + (DateTime.Now - _startConnectingTime));

            _connection.OnDeviceConnected();
        }
    }

    private void BlueRadiosOnProfileStateDisconnectedEvent()
    {
        // With no attempt pending, the link to a connected device was lost, so it is torn down;
        // during an attempt, the lost link ends that attempt instead.
        if (!_connection.IsConnecting)
        {
            _log.Debug("BlueRadiosOnProfileStateDisconnectedEvent: device has disappeared! " + _connection.ConnectedDevice);
            _blueRadios.StartDisconnect();
            _connection.OnDeviceDisconnected();
        }
        else if (_connection.IsConnecting)
        {
            _log.Trace("BlueRadiosOnProfileStateDisconnectedEvent: existing device disconnected, re-attempt to connect! " + _connection.AttemptConnectDevice);
            _connection.ConnectedDevice = null;
            _connection.OnAttemptConnectionTimeOut(null);
        }
    }
}
