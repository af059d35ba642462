/*
 * Keeps the list of discovered devices, the device being connected and the device that is
 * connected, and raises an event for each change. Subclasses supply the transport through
 * StartDiscovering, StopDiscovering, Reset and the overridable Connect, Disconnect and Write
 * methods. Discovery results enter through OnDiscoverDevice or OnRediscoverDevice, are filtered by
 * FilterDeviceTypes and are stored by serial number. Connect records AttemptConnectDevice, and
 * setting ConnectedDevice to that device clears the attempt. OnDeviceConnected then starts the
 * keep-alive timer and OnDeviceDisconnected stops it. Incoming text goes through ParseData or
 * ReadCharacter, which turn BEL into BellEvent and form feed into ClearScreenEvent.
 */
#region

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using _123Helpers;

#endregion

namespace _123Connection
{
	// ReSharper disable once ClassWithVirtualMembersNeverInherited.Global
	// ReSharper disable once ConvertPropertyToExpressionBody
	public abstract class DeviceConnection : BaseObject
	{
		readonly SystemLog _log = new SystemLog(typeof(DeviceConnection));

		/// <summary>
		/// Seconds a device may go unseen before RemoveTimedOutDevices drops it.
		/// </summary>
		public int RemoveTimeoutDevices { get; set; } = 4;
		/// <summary>
		/// Ping period in milliseconds, used by the ping timer.
		/// </summary>
		public int PingInterval { get; private set; } = 1650;

		/// <summary>
		/// Keyed by SerialNumber. The AttemptConnectDevice setter and RemoveTimedOutDevices
		/// enumerate it.
		/// </summary>
		public ConcurrentDictionary<string, Device> Devices { get; set; } = new ConcurrentDictionary<string, Device>();

		/// <summary>
		/// A new connection starts powered off, with sounds on and pinging off.
		/// </summary>
		protected DeviceConnection()
		{
			State = ConnectionStateEnum.PoweredOff;
			PlaySounds = true;
			IsPinging = false;

			// The timer is created stopped. SetPingInterval starts it.
			_pingTimer = new Timer(Ping, null, Timeout.Infinite, Timeout.Infinite);
		}

		public virtual int GetDriverVersion()
		{
			return 1;
		}

		ConnectionStateEnum _state;

		public ConnectionStateEnum State
		{
			get => _state;
			set
			{
				// Assigning the current state again raises no change.
				if (_state == value)
					return;

				_state = value;
				RaisePropertyChanged("State");
			}
		}

		public List<DeviceType> FilterDeviceTypes { get; set; }

		Device _connectedDevice;

		public Device ConnectedDevice
		{
			get => _connectedDevice; set
			{
				if (_connectedDevice == value)
					return;

				// Before the new device is set, the previous device is marked disconnected.
				if (_connectedDevice != null)
					_connectedDevice.IsConnected = false;

				_connectedDevice = value;

				if (_connectedDevice != null)
				{
					_connectedDevice.IsConnected = true;
					_connectedDevice.IsConnecting = false;
				}

				if (AttemptConnectDevice != null)
				{
					// A finished attempt is cleared when the attempted device becomes connected or
					// the connection is dropped.
					if (value == null || AttemptConnectDevice == value)
						AttemptConnectDevice = null;
				}

				RaisePropertyChanged("ConnectedDevice");
			}
		}

		Device _attemptConnectDevice;
		public Device AttemptConnectDevice
		{
			get => _attemptConnectDevice;
			set
			{
				if (_attemptConnectDevice == value)
					return;

				// Only one listed device shows as connecting at a time.
				foreach (var e in Devices)
					e.Value.IsConnecting = false;

				_attemptConnectDevice = value;

				if (_attemptConnectDevice != null)
				{
					_attemptConnectDevice.IsConnected = false;
					_attemptConnectDevice.IsConnecting = true;
				}

				RaisePropertyChanged("AttemptConnectDevice");
			}
		}

		/// <summary>
		/// These two are derived, so no change notification of their own is raised. Watch the
		/// AttemptConnectDevice and ConnectedDevice changes instead.
		/// </summary>
		public bool IsConnecting => AttemptConnectDevice != null;

		public bool IsConnected => ConnectedDevice != null;

		private bool _isDiscovering;

		public bool IsDiscovering
		{
			get => _isDiscovering; set => SetProperty(ref _isDiscovering, value);
		}

		private string _preferredSerialNumber;

		public string PreferredSerialNumber
		{
			get => _preferredSerialNumber;
			set => SetProperty(ref _preferredSerialNumber, value);
		}

		public bool PlaySounds { get; set; }


		/// <summary>
		/// IsPinging gates both Ping and SetPingInterval. IsPingingCommand makes
		/// BaseServiceCommand.WriteCommand append "$" to each command.
		/// </summary>
		public bool IsPinging { get; set; }
		public bool IsPingingCommand { get; set; }

		public virtual bool IsMaster { get; set; }
		public virtual bool SimulateDeviceInterference { get; set; }
		public virtual DateTime LastWriteDateTime { get; set; }
		public virtual DateTime LastTimeStartDiscovering { get; set; }
		public virtual bool HardwareControl { get; set; }
		public bool IsEmulator { get; set; }

		/// <summary>
		/// Calls Ping on a timer callback every PingInterval milliseconds once SetPingInterval has
		/// started it.
		/// </summary>
		private readonly Timer _pingTimer;

		/// <summary>
		/// Set by subclasses and run once by OnDeviceDisconnected after the disconnect event.
		/// </summary>
		protected Action _onDeviceDisconnected;
		public Device SimulatedDevice { get; set; }

		/// <summary>
		/// Replaces any earlier filter. Calling it with no arguments leaves an empty list, which
		/// rejects every type.
		/// </summary>
		public void SetFilterDevices(params DeviceType[] deviceTypes)
		{
			FilterDeviceTypes = new List<DeviceType>();
			FilterDeviceTypes.AddRange(deviceTypes);
		}

		public bool IsRightDevice(DeviceType deviceType)
		{
			// A null filter accepts every type. An empty list accepts none.
			return FilterDeviceTypes == null || FilterDeviceTypes.Contains(deviceType);
		}

		public abstract void StartDiscovering(bool updateConnectionInfo = false,
		    bool force = false);

		public abstract void StopDiscovering();

		/// <summary>
		/// The object parameter matches the timer callback signature, so the timer can call this
		/// directly.
		/// </summary>
		public void Ping(object sender = null)
		{
			if (ConnectedDevice == null || !IsPinging)
				return;

			// A keep-alive is a single "$", sent only while a device is connected and pinging is
			// on.
			Write("$");
		}

		/// <summary>
		/// Uses zero for baud rate and latency and asks for reading to start. The base overload
		/// only records the attempt.
		/// </summary>
		public virtual void Connect(Device device)
		{
			Connect(device, 0, 0, true);
		}

		public virtual void Connect(Device device, int baudRate, byte latency, bool startReading)
		{
			AttemptConnectDevice = device;
		}

		public virtual void Disconnect(Device device, bool hardDisconnect = false, Action onDisconnected = null)
		{

		}

		public virtual void PlayConnect()
		{
		}

		public virtual void PlayDisconnect()
		{
		}

		public virtual void PlayBell()
		{
		}

		public void ClearDevices()
		{
			Devices.Clear();
			RaisePropertyChanged(nameof(Devices));
		}

		/// <summary>
		/// TryAdd leaves an existing entry in place, yet the Devices change is raised either way. A
		/// null SerialNumber makes ConcurrentDictionary throw.
		/// </summary>
		public void AddDevice(Device device)
		{
			// Devices are keyed by serial number, so a second device with the same serial is not
			// added.
			Devices.TryAdd(device.SerialNumber, device);
			RaisePropertyChanged(nameof(Devices));
		}

		public void RemoveDevice(Device device)
		{
			Devices.TryRemove(device.SerialNumber, out _);
			RaisePropertyChanged(nameof(Devices));
		}

		/// <summary>
		/// When the serial number is already listed, the stored entry is kept but
		/// DeviceDiscoveredEvent still carries the new object. Handlers can then hold a different
		/// instance from the one in Devices.
		/// </summary>
		public void OnDiscoverDevice(Device device)
		{
			if (FilterDeviceTypes != null && !FilterDeviceTypes.Contains(device.DeviceType))
				return;

			device.IsPreferred = device.SerialNumber == PreferredSerialNumber;
			AddDevice(device);
			OnDeviceDiscoveredEvent(device);
		}

		/// <summary>
		/// Rediscovery does not touch Devices or LastSeenTime. It only refreshes IsPreferred and
		/// raises the event.
		/// </summary>
		public void OnRediscoverDevice(Device device)
		{
			if (FilterDeviceTypes != null && !FilterDeviceTypes.Contains(device.DeviceType))
				return;

			device.IsPreferred = device.SerialNumber == PreferredSerialNumber;
			OnDeviceRediscoveredEvent(device);
		}

		/// <summary>
		/// An exception from any step, including event handlers, is logged and swallowed. It skips
		/// the steps after it, so a throwing PlayConnect means no ping timer and no connected
		/// event.
		/// </summary>
		public void OnDeviceConnected()
		{
			try
			{
				// Stale entries are pruned on connect. This does nothing while an attempt is still
				// in progress.
				RemoveTimedOutDevices(DateTime.Now);

				if (ConnectedDevice != null)
					ConnectedDevice.IsConnecting = false;

				PlayConnect();
				SetPingInterval(PingInterval);
				OnDeviceConnectedEvent(ConnectedDevice);
			}
			catch (Exception ex)
			{
				_log.Error(nameof(OnDeviceConnected) + ": Exception: " + ex.Message);
			}
		}

		/// <summary>
		/// When the conditions are not met, an already running timer keeps its old period, because
		/// this method never stops it.
		/// </summary>
		public void SetPingInterval(int newInterval)
		{
			PingInterval = newInterval;

			// The timer starts only if pinging is on and the connected device needs pings.
			// Otherwise only the interval is stored.
			if (IsPinging && ConnectedDevice != null && ConnectedDevice.NeedsPing)
				_pingTimer.Change(PingInterval, PingInterval);
		}

		/// <summary>
		/// With RemoveTimeoutDevices at 4, a device last seen 5 seconds before compareSince is
		/// removed. One seen exactly 4 seconds before stays, because the test is strictly greater.
		/// Removals are collected during the scan and applied afterwards.
		/// </summary>
		public void RemoveTimedOutDevices(DateTime compareSince)
		{
			if (IsConnecting)
				return;

			var removedDevices = new List<Device>();

			// Connected or connecting devices are never pruned.
			foreach (var device in Devices.Values)
				if (!device.IsConnected && !device.IsConnecting)
					if ((compareSince - device.LastSeenTime).TotalSeconds > RemoveTimeoutDevices)
						removedDevices.Add(device);

			foreach (var device in removedDevices)
			{
				_log.Debug(nameof(RemoveTimedOutDevices) + ": #" + device.SerialNumber);
				RemoveDevice(device);
			}
		}

		/// <summary>
		/// Does nothing if no device is connected, so a repeated disconnect raises no second event.
		/// </summary>
		public void OnDeviceDisconnected()
		{
			if (ConnectedDevice == null)
				return;

			var connectedDevice = ConnectedDevice;

			// The ping timer stops before the device is cleared, so no ping follows the
			// disconnect.
			_pingTimer.Change(Timeout.Infinite, Timeout.Infinite);
			PlayDisconnect();

			// Going through the setter marks the old device disconnected, clears
			// AttemptConnectDevice and raises the ConnectedDevice change.
			ConnectedDevice = null;
			connectedDevice.IsConnected = false;
			connectedDevice.IsConnecting = false;
			ConnectedDevice = null;
			OnDeviceDisconnectedEvent(connectedDevice);

			// Runs after the DeviceDisconnectedEvent handlers, so they see the device already
			// cleared.
			if (_onDeviceDisconnected != null)
			{
				_onDeviceDisconnected.Invoke();
				// A one-shot callback, cleared after it runs.
				_onDeviceDisconnected = null;
			}
		}

		public virtual void CyclePort(Device device)
		{
		}

		public abstract void Reset();

		public virtual void Purge()
		{
		}

		/// <summary>
		/// The base version does no I/O. It encodes the text as ASCII, raises DataWrittenEvent and
		/// reports success. Characters outside ASCII become '?' in the written bytes.
		/// </summary>
		public virtual bool Write(string data)
		{
			var dataBytes = Encoding.ASCII.GetBytes(data);
			InvokeDataWrittenEvent(dataBytes);
			return true;
		}

		public bool IsWritingCommand { get; set; }

		/// <summary>
		/// BaseServiceCommand treats a false result here as a failed command.
		/// </summary>
		public virtual bool WriteCommand(string data)
		{
			return Write(data);
		}

		public virtual bool Write(byte[] data)
		{
			InvokeDataWrittenEvent(data);
			return true;
		}

		protected bool IsDeviceListed(string serialNumber)
		{
			foreach (var device in Devices.Values)
				if (device.SerialNumber == serialNumber)
					return true;

			return false;
		}

		/// <summary>
		/// For "AB\aC\f" this raises the bell first, then the clear screen, and returns "ABC". Each
		/// check runs once per call, however many BEL or FF characters appear.
		/// </summary>
		protected string ParseData(byte[] data)
		{
			var messageParsed = Encoding.ASCII.GetString(data);

			// BEL (\a) in the data means the device rejected a command, and it is reported as a
			// bell event. FF (\f) clears the screen. Both are removed from the returned text.
			if (messageParsed.IndexOf("\a", StringComparison.Ordinal) != -1)
			{
				InvalidCommand();
				messageParsed = messageParsed.Replace("\a", "");
			}

			if (messageParsed.IndexOf("\f", StringComparison.Ordinal) != -1)
			{
				FormFeed();
				messageParsed = messageParsed.Replace("\f", "");
			}

			return messageParsed;
		}

		protected virtual void InvalidCommand()
		{
			OnBellEvent(ConnectedDevice);
		}

		protected virtual void FormFeed()
		{
			OnFormFeedEvent(ConnectedDevice);
		}

		/// <summary>
		/// The per-character form of ParseData. The form feed branch raises ClearScreenEvent
		/// directly instead of calling FormFeed, so an override of FormFeed is not used here.
		/// </summary>
		public string ReadCharacter(char c)
		{
			if (c == AsciiTable.BELL)
			{
				InvalidCommand();
				return "";
			}

			if (c == 12)
			{
				OnFormFeedEvent(ConnectedDevice);
				return "";
			}

			return c.ToString();
		}

		public event DataReceived DataReceivedEvent;

		/// <summary>
		/// Public, so transport code outside the class can push received bytes to subscribers.
		/// </summary>
		public void InvokeDataReceivedEvent(byte[] data)
		{
			DataReceivedEvent?.Invoke(data);
		}

		public delegate void DataReceived(byte[] data);

		public event DataWritten DataWrittenEvent;

		protected void InvokeDataWrittenEvent(byte[] data)
		{
			DataWrittenEvent?.Invoke(data);
		}

		public delegate void DataWritten(byte[] data);

		public event DeviceConnected DeviceConnectedEvent;

		protected void OnDeviceConnectedEvent(Device device)
		{
			DeviceConnectedEvent?.Invoke(device);
		}

		public delegate void DeviceConnected(Device device);

		public event DeviceDisconnected DeviceDisconnectedEvent;

		protected void OnDeviceDisconnectedEvent(Device device)
		{
			DeviceDisconnectedEvent?.Invoke(device);
		}

		public delegate void DeviceDisconnected(Device device);

		public event DeviceDiscovered DeviceDiscoveredEvent;

		protected void OnDeviceDiscoveredEvent(Device device)
		{
			DeviceDiscoveredEvent?.Invoke(device);
		}

		public delegate void DeviceDiscovered(Device device);

		public event DeviceRediscovered DeviceRediscoveredEvent;

		protected void OnDeviceRediscoveredEvent(Device device)
		{
			DeviceRediscoveredEvent?.Invoke(device);
		}

		public delegate void DeviceRediscovered(Device device);

		public event DeviceAttemptConnectTimeout DeviceAttemptConnectTimeoutEvent;

		protected void OnDeviceAttemptConnectTimeoutEvent(Device device)
		{
			DeviceAttemptConnectTimeoutEvent?.Invoke(device);
		}

		public delegate void DeviceAttemptConnectTimeout(Device device);

		public event DeviceUnplugged DeviceUnpluggedEvent;

		protected void OnDeviceUnpluggedEvent(Device device)
		{
			DeviceUnpluggedEvent?.Invoke(device);
		}

		public delegate void DeviceUnplugged(Device device);

		public event DeviceError DeviceErrorEvent;

		protected void OnDeviceErrorEvent(Device device, string message)
		{
			DeviceErrorEvent?.Invoke(device, message);
		}

		public delegate void DeviceError(Device device, string message);

		/// <summary>
		/// BellEvent and ClearScreenEvent share the DeviceWriteError delegate. Both receive
		/// ConnectedDevice, which can be null.
		/// </summary>
		public event DeviceWriteError BellEvent;

		public void OnBellEvent(Device device)
		{
			_log.Debug(nameof(OnBellEvent));
			BellEvent?.Invoke(device);
		}

		public delegate void DeviceWriteError(Device device);

		public event DeviceWriteError ClearScreenEvent;

		protected void OnFormFeedEvent(Device device)
		{
			ClearScreenEvent?.Invoke(device);
		}

		/// <summary>
		/// Raised only through the protected method, so subclasses decide when the device is ready
		/// to receive data.
		/// </summary>
		public event ReadyToReceiveData ReadyToReceiveDataEvent;

		protected void OnReadyToReceiveDataEvent(Device device)
		{
			ReadyToReceiveDataEvent?.Invoke(device);
		}

		public delegate void ReadyToReceiveData(Device device);
	}
}
