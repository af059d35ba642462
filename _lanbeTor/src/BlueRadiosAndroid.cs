/*
 * Runs a serial-style data link to a BLE peripheral over Android GATT. Connect opens the GATT
 * client, and BlueRadiosCallback then discovers services and walks a fixed setup sequence: RTS
 * indications, Tx indications, an Info read, then a Data mode write whose completion moves the
 * link to Ready. Bytes from Write are queued in the base class's output buffer and sent one
 * PacketSize chunk at a time through the Rx characteristic. Each Rx write completion or RTS
 * notification tries to send the next chunk, which only happens while RTS is 0 and no write is in
 * flight. Tx characteristic changes are handed to OnDataReceived, and the IsSendingPacket, LastRTS
 * and IsDisconnecting flags are shared between caller threads and GATT callbacks.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using _123Connection;
using _123Helpers;
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.OS;

namespace _lanbeTor {
    public class BlueRadiosAndroid : BlueRadios {

        readonly _123Helpers.SystemLog _log = new _123Helpers.SystemLog(typeof(BlueRadiosAndroid));
        /// <summary>
        /// Queried by ConnectionState for the live GATT profile state of the connected device.
        /// </summary>
        readonly BluetoothManager _manager;

        /// <summary>
        /// Application context captured at construction and passed to ConnectGatt.
        /// </summary>
        readonly Context _context;


        /// <summary>
        /// A new callback is created on every Connect, so its setup-step counter starts at zero for
        /// each connection.
        /// </summary>
        BlueRadiosCallback _callback;


        /// <summary>
        /// Set by each Connect; decides whether SetMode and packet writes run inline or are posted
        /// to the main synchronization context.
        /// </summary>
        ConnectionThread _connectionThread;

        /// <summary>
        /// Guards the check-and-take of the next outgoing packet in SendPacket.
        /// </summary>
        readonly object _sendLock = new object();


        /// <summary>
        /// Buffer sizes go to the base class; the context comes from Application.Context rather
        /// than from the caller.
        /// </summary>
        public BlueRadiosAndroid(BluetoothManager manager, int inputBufferSize = 1024,
            int outputBufferSize = 1024) : base(inputBufferSize,outputBufferSize) {
            _manager = manager;
            _context = Application.Context;
        }

        /// <summary>
        /// Set by Connect and set to null by StartDisconnect, OnDisconnected or the Disconnected
        /// callback, which is why many members null-check it.
        /// </summary>
        internal BluetoothGatt Gatt { get; private set; }

        /// <summary>
        /// True while one Rx characteristic write is in flight; cleared by the Rx write callback or
        /// after a write fails twice.
        /// </summary>
        internal bool IsSendingPacket { get; set; }

        /// <summary>
        /// Asks the manager instead of tracking state locally, so a null Gatt reads as
        /// Disconnected.
        /// </summary>
        internal ProfileState ConnectionState {
            get {
                return Gatt != null ? _manager.GetConnectionState(Gatt.Device, ProfileType.Gatt) : ProfileState.Disconnected;
            }
        }
        /// <summary>
        /// Last RTS value from the peripheral, read as a signed byte; any non-zero value stops
        /// SendPacket from taking another packet.
        /// </summary>
        internal int LastRTS { get; set; } 
        /// <summary>
        /// Set while a disconnect is under way, so a Connected report arriving in that window is
        /// ignored by the callback.
        /// </summary>
        internal bool IsDisconnecting { get; set; }

        /// <summary>
        /// Returns true once the GATT client object exists and a connect has been requested; the
        /// connection itself is reported later through BlueRadiosCallback.
        /// </summary>
        public bool Connect(DeviceBLEAndroid device, ConnectionThread connectionThread) {
            if (Application.Context == null) {
                throw new ArgumentException("Context can not be null");
            }
            if (device == null) {
                throw new ArgumentException("BluetoothDevice can not be null and must be android device");
            }
            var bluetoothDevice = device.Native;
            _connectionThread = connectionThread;

            _callback = new BlueRadiosCallback(this);

            // autoConnect is false, so this is a direct connection attempt; a null result means no
            // client could be created and Connect returns false.
            Gatt = bluetoothDevice.ConnectGatt(_context, false, _callback);

            IsDisconnecting = false;
            if (Gatt == null) {
                return false;
            }

            var tokenSource = new CancellationTokenSource(); // new cancellation token

            // MainThread posts Connect to the application's main synchronization context,
            // ScanThread runs it on the device's task scheduler, and any other value calls it
            // inline on the current thread.
            switch (connectionThread) {
                case ConnectionThread.MainThread:
                    Application.SynchronizationContext.Post(_ => {
                        Gatt.Connect();
                    }, null);
                    break;

                case ConnectionThread.ScanThread:
                    Task.Factory.StartNew(() => {
                        return Gatt.Connect();
                    }, tokenSource.Token, TaskCreationOptions.None, device.Scheduler);
                    break;

                default:
                    Gatt.Connect();
                    break;
            }
            // Clears an in-flight flag left from a previous connection so the first packet can be
            // sent.
            IsSendingPacket = false;
            return true;
        }

        /// <summary>
        /// Sets IsDisconnecting first so a Connected callback during teardown is ignored. It then
        /// clears both buffers, turns off Tx notifications, and disconnects and closes the client.
        /// Finally it reports NotReady through OnDisconnected, even if teardown threw.
        /// </summary>
        public void StartDisconnect() {
            IsDisconnecting = true;
            try {
                if (Gatt != null) {
                    _log.Debug($"Disconnect Gatt");
                    ClearInputBuffer();
                    ClearOutputBuffer();

                    Unsubscribe();
                    Gatt.Disconnect();
                    Gatt.Close();
                }

            } catch (Exception e) {
                IsDisconnecting = false;
                _log.Error("Disconnect exception: ", e);
            }
            // Set to null after the try, so later calls see no client whether or not Close
            // succeeded.
            Gatt = null;
            OnDisconnected();
        }

        /// <summary>
        /// Closes any client still held (none after StartDisconnect, which already set Gatt to
        /// null) and raises the NotReady state change.
        /// </summary>
        public void OnDisconnected() {
            IsDisconnecting = false;
            try {
                if (Gatt != null) {
                    Gatt.Close();
                    Gatt = null;
                    
                }
                OnStateChanged(BlueRadiosState.NotReady);
            } catch (Exception e) {
                _log.Error("Disconnect exception: ", e);
            }
        }

        /// <summary>
        /// Turns off local notification delivery for the Tx characteristic; does nothing when the
        /// service or characteristic is absent.
        /// </summary>
        void Unsubscribe() {
            var service = Gatt?.GetService(BlueRadiosServiceId.ToUuid());
            var txCharacteristic = service?.GetCharacteristic(TxCharacteristicId.ToUuid());
            if (txCharacteristic == null) {
                return;
            }
            Gatt.SetCharacteristicNotification(txCharacteristic, false);
        }

        /// <summary>
        /// When the connection thread is not MainThread, the mode write runs now and its start
        /// result is returned. On MainThread it is posted and true is returned at once, before the
        /// write is attempted.
        /// </summary>
        public override bool SetMode(BlueRadiosMode mode) {
            // don't modify Modes on ScanThread, switch Thread Context to main Thread!
            if (_connectionThread!=ConnectionThread.MainThread) {
                return SetModeImpl(mode);
            }
// send mode via dispatcher
            Application.SynchronizationContext.Post(_ => {
                SetModeImpl(mode);
            }, null);
            return true;
        }

        /// <summary>
        /// Writes the mode as one unsigned byte; the confirmation arrives in OnCharacteristicWrite,
        /// which raises OnModeChanged and moves the state to Ready.
        /// </summary>
        bool SetModeImpl(BlueRadiosMode mode) {
            var service = Gatt.GetService(BlueRadiosServiceId.ToUuid());
            var modeCharacteristic = service?.GetCharacteristic(ModeCharacteristicId.ToUuid());
            if (modeCharacteristic != null) {
                modeCharacteristic.SetValue((int) mode, GattFormat.Uint8, 0);
                return Gatt.WriteCharacteristic(modeCharacteristic);
            }
            return false;
        }

        // Append data to outgoing buffer and begin process of sending
        public bool Write(byte[] bytes) {
            // Null or empty input counts as an immediate success, and nothing is queued.
            if (bytes == null || bytes.Length == 0) {
                return true;
            }

            // Data is refused, not buffered, until the mode write has made the link Ready.
            if (State != BlueRadiosState.Ready) {
                return false;
            }

            // True when IsSending was false before the bytes were added, so the sending-state
            // change is raised only on that transition.
            bool wasSending = !IsSending;

            AddToBuffer(OutputBuffer, bytes);

            if (wasSending) {
                OnSendingStateChanged(IsSending);
            }

            // Only starts a send; the rest of the buffer drains through the write and RTS
            // callbacks.
            SendPacket();
            return true;
        }

        void SendPacket() {
            if (Gatt == null || State == BlueRadiosState.NotReady) {
                return;
            }

            // Only one packet is written at a time. The next one is sent from the Rx write
            // callback, or from an RTS notification once RTS is 0. The lock keeps a Write and a
            // callback from both taking a packet.
            byte[] bytes;
            lock (_sendLock) {
                // Example: after an RTS notification of 1, LastRTS is 1 and nothing is sent until
                // a later notification sets it back to 0.
                if (IsSendingPacket || LastRTS != 0) {
                    return;
                }

                // Takes at most PacketSize bytes from the output buffer; null means the buffer is
                // empty, and the in-flight flag stays false.
                bytes = BlueRadios.ReadBytes(OutputBuffer, PacketSize);
                if (bytes == null) {
                    return;
                }

                IsSendingPacket = true;
            }

            // The value is set outside the lock because IsSendingPacket already keeps any other
            // caller from reaching this point.
            var service = Gatt.GetService(BlueRadiosServiceId.ToUuid());
            var rx = service?.GetCharacteristic(RxCharacteristicId.ToUuid());
            rx?.SetValue(bytes);
            if (_connectionThread == ConnectionThread.MainThread) {

                // Already on the main context, so the write runs inline instead of being posted.
                if (Application.SynchronizationContext == SynchronizationContext.Current) {
                    WritePacket(rx);
                    return;
                }

                Application.SynchronizationContext.Post(_ => {
                    WritePacket(rx);
                }, null);
                return;
            }
            WritePacket(rx);
            
        }

        void WritePacket(BluetoothGattCharacteristic rx) {
            if (Gatt == null || rx == null) {
                return;
            }
            try {
                var success = Gatt.WriteCharacteristic(rx);
                if (!success) {
                    _log.Debug("SendPacket write failure");
                    // A failed write is retried once after 100 ms; after a second failure no
                    // write callback comes, so the next packet may be sent.
                    Thread.Sleep(100);
                    if (!Gatt.WriteCharacteristic(rx)) {
                        // No write is pending, so the flag is cleared to let a later SendPacket
                        // take the next packet.
                        IsSendingPacket = false;
                    }
                }
            } catch (Exception e) {
                _log.Error("Error writing packet characteristic: " + e.Message, e);
            }
        }

        /// <summary>
        /// Receives GATT events for one connection, drives the setup sequence, and relays Rx write
        /// completions, Tx data and RTS changes to the owning BlueRadiosAndroid.
        /// </summary>
        class BlueRadiosCallback : BluetoothGattCallback {

            readonly BlueRadiosAndroid _blueRadios;

            /// <summary>
            /// Number of setup steps started by NextInitStep: 1 enables Tx indications, 2 reads
            /// Info, 3 writes Data mode.
            /// </summary>
            int _initState;

            readonly _123Helpers.SystemLog _log = new _123Helpers.SystemLog(typeof(BlueRadiosCallback));

            readonly int _initStepCount = 3;
  /// <summary>
  /// Captured when the callback is created in Connect; used only to log how long the connection
  /// took.
  /// </summary>
  readonly DateTime _startConnecting = DateTime.Now;

            public BlueRadiosCallback(BlueRadiosAndroid blueRadios) {
                _blueRadios = blueRadios;
            }

            #region BluetoothGattCallback overrides

            public override void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status,
                ProfileState profileState) {
                try {
                    base.OnConnectionStateChange(gatt, status, profileState);

                    if (_blueRadios == null) {
                        _log.Debug("OnConnectionStateChange BRSP null and ProfileState:" + profileState.ToString());
                        return;
                    }

                    // Switches on the manager's state for the current Gatt, not on the
                    // profileState argument, so a Gatt set to null reads as Disconnected.
                    var connectState = _blueRadios.ConnectionState;

                    // Patch for some Android devices which will incorrectly send a Connected BluetoothGatt call in reply to a disconnect call
                    if (_blueRadios.IsDisconnecting && connectState == ProfileState.Connected) {
                        _blueRadios.IsDisconnecting = false;
                        _log.Error(
                            "Internal Gatt Connection State changed to BluetoothGatt.STATE_CONNECTED after a disconnect sent. Bluetooth may have become unstable!");
                        return;
                    }
                    switch (connectState) {
                        case ProfileState.Connecting:
                            _log.Debug("OnConnectionStateChange CONNECTING!");

                            break;
                        case ProfileState.Connected:
                            // Waits 1.2 s on the callback thread, then skips discovery if a
                            // disconnect started during the wait.
                            Thread.Sleep(1200);
                            if (_blueRadios.IsDisconnecting) {
                                return;
                            }
                            _log.Debug($"OnConnectionStateChange CONNECTED!, time: {(DateTime.Now-_startConnecting).TotalMilliseconds}" + "start discovering services");
                            _blueRadios?.Gatt?.DiscoverServices();
                            break;
                        case ProfileState.Disconnecting:
                            _log.Debug("OnConnectionStateChange DISCONNECTING!");

                            break;
                        case ProfileState.Disconnected:
                            try {
                                _log.Debug("OnConnectionStateChange DISCONNECTED!");
                                // Closed by user
                                // Or Errored out and maybe we need to group same errors together.
                                if (_blueRadios?.Gatt != null) {
                                    _log.Debug("OnConnectionStateChange DISCONNECTED!, disconnect / close Gatt");
                                    _blueRadios.Gatt.Close();
                                    _blueRadios.Gatt = null;
                                }
                                _blueRadios?.OnProfileStateDisconnected();
                            } catch (Exception e) {
                                _log.Warning("Error when disconnecting: ", e);
                            }
                            break;
                        default:
                            break;
                    }
                } catch (Exception e) {
                    _log.Error("OnConnectionStateChange EXCEPTION", e);
                }
            }


            public override void OnServicesDiscovered(BluetoothGatt gatt, GattStatus status) {
                base.OnServicesDiscovered(gatt, status);
                // Setup starts only on successful discovery; with any other status, nothing
                // further happens on this connection.
                if (status == GattStatus.Success) {
                    InitStep1(gatt);
                }
            }

            /// <summary>
            /// Completion of the step-2 Info read advances setup to step 3 while fewer than three
            /// steps have run.
            /// </summary>
            public override void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic,
                GattStatus gattStatus) {
                if (_initState < _initStepCount)
                    NextInitStep();
                base.OnCharacteristicRead(gatt, characteristic, gattStatus);
            }

            public override void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic,
                GattStatus status) {
                base.OnCharacteristicWrite(gatt, characteristic, status);
                // The step-3 mode write also completes here, but with _initState already at 3 it
                // does not advance.
                if (_initState < _initStepCount)
                    NextInitStep();
                if (characteristic.Uuid == null) {
                    return;
                }
                if (characteristic.Uuid.Equals(RxCharacteristicId.ToUuid())) {
                    // Raises the sending-state change with true when the write succeeded and the
                    // buffer is now empty.
                    if (status == GattStatus.Success && _blueRadios.IsEmpty) {
                        _blueRadios.OnSendingStateChanged(_blueRadios.IsEmpty);
                    }
                    // Cleared for any status so the send loop keeps going; SendPacket then takes
                    // the next chunk if RTS allows.
                    _blueRadios.IsSendingPacket = false;
                    _blueRadios.SendPacket();
                }
                if (characteristic.Uuid.Equals(ModeCharacteristicId.ToUuid())) {
                    // Reads back the byte written by SetModeImpl; the first completed mode write
                    // moves the link to Ready.
                    var mode = (BlueRadiosMode) characteristic.GetIntValue(GattFormat.Uint8, 0).IntValue();
                    _blueRadios.OnModeChanged(mode);
                    if (_blueRadios.State != BlueRadiosState.Ready) {
                        _blueRadios.OnStateChanged(BlueRadiosState.Ready);
                    }
                }
            }

            public override void OnCharacteristicChanged(BluetoothGatt gatt,
                BluetoothGattCharacteristic characteristic) {

                if (_blueRadios == null) {
                    _log.Trace("OnCharacteristicChanged : BRSP null");
                    return;
                }
                // Any notification that arrives before step 3 also advances setup.
                if (_initState < _initStepCount)
                    NextInitStep();
                if (characteristic.Uuid == null) {
                    return;
                }
                if (characteristic.Uuid.Equals(TxCharacteristicId.ToUuid())) {
                    var bytes = characteristic.GetValue();
                    _blueRadios.OnDataReceived(bytes);
                } else if (characteristic.Uuid.Equals(RtsCharacteristicId.ToUuid())) {
                    // read the RTS
                    _blueRadios.LastRTS =
                        characteristic.GetIntValue(GattFormat.Sint8, 0).IntValue();
                    _blueRadios.SendPacket();
                }
                base.OnCharacteristicChanged(gatt, characteristic);
            }


            public override void OnDescriptorRead(BluetoothGatt gatt, BluetoothGattDescriptor descriptor,
                GattStatus status) {
                // Advances setup on every descriptor read; past step 3, NextInitStep does nothing.
                NextInitStep();
                base.OnDescriptorRead(gatt, descriptor, status);
            }

            public override void OnDescriptorWrite(BluetoothGatt gatt, BluetoothGattDescriptor descriptor,
                GattStatus status) {
                // Descriptor writes drive setup: the RTS descriptor written by InitStep1 completes
                // into step 1, and the Tx descriptor completes into step 2.
                NextInitStep();
                base.OnDescriptorWrite(gatt, descriptor, status);
            }

            #endregion
            #region private Services

            /// <summary>
            /// Enables RTS indications before anything else. If the RTS characteristic or its
            /// descriptor is missing, no descriptor write is made, and setup then waits for some
            /// other callback.
            /// </summary>
            void InitStep1(BluetoothGatt gatt) {
                try {
                    var service = gatt.GetService(BlueRadiosServiceId.ToUuid());
                    if (service != null) {
                        var rtsCharacteristic = service.GetCharacteristic(RtsCharacteristicId.ToUuid());
                        if (rtsCharacteristic != null) {

                            // Local delivery must be turned on as well as the descriptor written,
                            // or changes would not reach OnCharacteristicChanged.
                            _blueRadios.Gatt.SetCharacteristicNotification(rtsCharacteristic, true);

                            var descriptor = rtsCharacteristic.GetDescriptor(NotificationDescriptorCharacteristicId.ToUuid());
                            if (descriptor != null) {
                                descriptor.SetValue(BluetoothGattDescriptor.EnableIndicationValue.ToArray());
                                gatt.WriteDescriptor(descriptor);
                            }
                        }
                    } else {
                        // A missing service ends the attempt through OnConnectFailed.
                        _log.Debug("Can't locate the BRSP service, FAIL connect.");
                        _blueRadios?.OnConnectFailed();
                    }

                } catch (Exception e) {
                    _log.Error("InitStep1 error: " + e.Message, e);
                    _blueRadios?.OnConnectFailed();
                }
            }

            void NextInitStep() {
                // Returns without counting a step when the link is already disconnected.
                if (_blueRadios.ConnectionState == ProfileState.Disconnected) {
                    return;
                }
                // Example: a descriptor callback at state 3 raises it to 4 and logs an unknown
                // step; at 4, every later call returns here.
                if (_initState > _initStepCount) {
                    return;
                }
                // Counted before the service lookup, so a missing service still uses up a step.
                _initState++;
                var gatt = _blueRadios.Gatt;
                var service = gatt?.GetService(BlueRadiosServiceId.ToUuid());
                if (service == null)
                    return;
                switch (_initState) {
                    case 1:
                        var txCharacteristic = service.GetCharacteristic(TxCharacteristicId.ToUuid());
                        if (txCharacteristic == null) {
                            _log.Debug($"NextInitStep {_initState} TX is null!!!!");
                            return;
                        }
                        gatt.SetCharacteristicNotification(txCharacteristic, true);
                        var descriptor =
                            txCharacteristic.GetDescriptor(
                                NotificationDescriptorCharacteristicId.ToUuid());
                        descriptor.SetValue(BluetoothGattDescriptor.EnableIndicationValue.ToArray());
                        var success = gatt.WriteDescriptor(descriptor);
                        // When no write starts, no descriptor callback follows, so step 2 waits
                        // for another callback.
                        if (!success) {
                            _log.Debug("NextInitStep WriteDescriptor tx failed");
                            return;
                        }
                        break;
                    case 2:
                        var infoCharacteristic = service.GetCharacteristic(InfoCharacteristicId.ToUuid());
                        // This read's completion drives step 3 through OnCharacteristicRead.
                        gatt.ReadCharacteristic(infoCharacteristic);
                        break;
                    case 3:
                        // The completion of SetMode's write makes the link Ready in
                        // OnCharacteristicWrite.
                        _blueRadios.SetMode(BlueRadiosMode.Data);
                        break;
                    default:
                        _log.Debug($"NextInitStep {_initState} UNKNOWN INIT STEP");
                        break;
                }
            }
            #endregion

        }
    }
}
