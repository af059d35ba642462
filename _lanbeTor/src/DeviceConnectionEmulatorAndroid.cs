/*
 * Simulates a device connection without radio hardware. StartDiscovering and Connect each set a
 * one-shot flag and start a shared 500 ms timer, and ConnectionWaitTimer acts on those flags on a
 * later tick. A pending connect moves AttemptConnectDevice into ConnectedDevice and raises the
 * connected event. A pending discovery reports SimulatedDevice once, marking it preferred when its
 * serial number matches PreferredSerialNumber. Disconnect stops the timer and raises the
 * disconnect notifications directly.
 */
using _123Connection;
using System;
using System.Threading;

namespace _lanbeTor
{
    public class DeviceConnectionEmulatorAndroid : DeviceConnection
    {
        /// <summary>
        /// Created stopped, because both its due time and period are infinite. Completing an action
        /// does not stop it, so it keeps ticking with nothing to do until Disconnect stops it.
        /// </summary>
        private readonly Timer _actionTimer;
        /// <summary>
        /// Each of these flags asks for one action on the next tick, and ConnectionWaitTimer clears
        /// the flag when it acts.
        /// </summary>
        private bool _invokeConnect;
        private bool _invokeDiscovered;

        public DeviceConnectionEmulatorAndroid()
        {
            State = ConnectionStateEnum.PoweredOn;
            IsEmulator = true;

            _actionTimer = new Timer(ConnectionWaitTimer, null, Timeout.Infinite, Timeout.Infinite);
        }

        public override void StartDiscovering(bool updateConnectionInfo = false, bool force = false)
        {
            ClearDevices();

            IsDiscovering = true;
            _invokeDiscovered = true;
            _actionTimer.Change(500, 500);
        }

        public override void StopDiscovering()
        {
            IsDiscovering = false;
            _invokeDiscovered = false;
        }

        public override void Reset() => ClearDevices();

        public override void Connect(Device device)
        {
            base.Connect(device);

            // A device that is not simulated gets only the base handling, and no timer action is
            // scheduled.
            if (!(device is SimulatedDevice simulatedDevice))
            {
                return;
            }

            StopDiscovering();
            AttemptConnectDevice = simulatedDevice;
            // The connection completes on a later timer tick, not within this call; the timer
            // runs again if a disconnect stopped it.
            _invokeConnect = true;
            _actionTimer.Change(500, 500);
        }

        public override void Disconnect(Device device, bool hardDisconnect, Action onDisconnected)
        {
            // With no simulated device connected, only the disconnected event for the passed
            // device is raised, and the callback is not stored.
            if (!(ConnectedDevice is SimulatedDevice simulatedDevice))
            {
                OnDeviceDisconnectedEvent(device);
                return;
            }

            _onDeviceDisconnected = onDisconnected;
            // Cancelling the pending report and stopping the timer first keeps a later tick from
            // announcing the device again after it disconnects.
            _invokeDiscovered = false;
            _actionTimer.Change(Timeout.Infinite, Timeout.Infinite);
            simulatedDevice.Disconnect();
            OnDeviceDisconnected();
        }

        private void ConnectionWaitTimer(object state)
        {
            if (_invokeConnect)
            {
                _invokeConnect = false;
                ConnectedDevice = AttemptConnectDevice;
                AttemptConnectDevice = null;

                // If the attempted device is not simulated, for example null, this tick ends here
                // and also skips the discovery check below.
                if (!(ConnectedDevice is SimulatedDevice connectedDevice))
                {
                    return;
                }

                connectedDevice.Connect();
                OnDeviceConnected();
            }

            // StopDiscovering before the next tick cancels the report, because both conditions
            // must still hold.
            if (_invokeDiscovered && IsDiscovering)
            {
                _invokeDiscovered = false;

                if (SimulatedDevice != null)
                {
                    SimulatedDevice.IsPreferred = SimulatedDevice.SerialNumber == PreferredSerialNumber;
                    OnDiscoverDevice(SimulatedDevice);
                }
            }
        }
    }
}
