// Stand-in for the Android host (Mono.Android): a plain Bluetooth LE stack. A caller adds the
// peripherals and plays them: a scan reports them, a GATT connects, discovers and hands out the
// services and characteristics asked for, acknowledges each write and delivers what the caller
// notifies. Callbacks arrive in order on a worker thread, as Android's binder threads do.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.Bluetooth.LE;
using Android.Content;
using Java.Util;

namespace Android.Bluetooth
{
	public enum State
	{
		Disconnected = 0,
		Connecting = 1,
		Connected = 2,
		Off = 10,
		TurningOn = 11,
		On = 12,
		TurningOff = 13
	}

	public enum ProfileState
	{
		Disconnected = 0,
		Connecting = 1,
		Connected = 2,
		Disconnecting = 3
	}

	public enum ProfileType
	{
		Gatt = 7
	}

	public enum GattStatus
	{
		Success = 0,
		Failure = 257
	}

	public enum GattFormat
	{
		Uint8 = 17,
		Sint8 = 33
	}

	public enum BluetoothTransports
	{
		Le = 2
	}

	public class BluetoothManager : Java.Lang.Object
	{
		internal static readonly BluetoothManager Instance = new BluetoothManager();

		public BluetoothAdapter Adapter => BluetoothAdapter.DefaultAdapter;

		public ProfileState GetConnectionState(BluetoothDevice device, ProfileType profile) => device.ConnectionState;
	}

	public class BluetoothAdapter : Java.Lang.Object
	{
		public const string ActionStateChanged = "android.bluetooth.adapter.action.STATE_CHANGED";
		public const string ActionRequestEnable = "android.bluetooth.adapter.action.REQUEST_ENABLE";

		public static BluetoothAdapter DefaultAdapter { get; } = new BluetoothAdapter();

		internal readonly List<BluetoothDevice> Peripherals = new List<BluetoothDevice>();

		public State State { get; private set; } = State.On;

		public bool IsEnabled => State == State.On;

		public BluetoothLeScanner BluetoothLeScanner { get; } = new BluetoothLeScanner();

		/// <summary>
		/// Adds a peripheral that scans report with this scan record until it is removed.
		/// </summary>
		public BluetoothDevice AddPeripheral(string address, byte[] scanRecord, int rssi = -60)
		{
			var device = new BluetoothDevice(address, scanRecord, rssi);
			lock (Peripherals)
				Peripherals.Add(device);
			return device;
		}

		public void RemovePeripheral(BluetoothDevice device)
		{
			lock (Peripherals)
				Peripherals.Remove(device);
		}

		public bool Enable() => SetState(State.On);

		public bool Disable() => SetState(State.Off);

		/// <summary>
		/// Enable and Disable switch at once, with no TurningOn or TurningOff step. The broadcast
		/// also carries none of the extras, such as the new state, that Android's state-change
		/// broadcast includes.
		/// </summary>
		bool SetState(State state)
		{
			State = state;
			Context.SendBroadcast(new Intent(ActionStateChanged));
			return true;
		}

		public bool CancelDiscovery() => true;
	}

	public class BluetoothDevice : Java.Lang.Object
	{
		internal BluetoothDevice(string address, byte[] scanRecord, int rssi)
		{
			Address = address;
			ScanRecord = scanRecord;
			Rssi = rssi;
		}

		public string Address { get; }
		internal byte[] ScanRecord { get; }
		internal int Rssi { get; }
		internal ProfileState ConnectionState { get; set; }
		internal BluetoothGatt Gatt { get; private set; }

		/// <summary>
		/// Every characteristic write the app makes, in order.
		/// </summary>
		public ConcurrentQueue<(UUID Characteristic, byte[] Value)> Writes { get; } = new ConcurrentQueue<(UUID, byte[])>();

		/// <summary>
		/// Raised for each characteristic write, so the caller can answer as the device.
		/// </summary>
		public event Action<UUID, byte[]> CharacteristicWritten;

		public BluetoothGatt ConnectGatt(Context context, bool autoConnect, BluetoothGattCallback callback, BluetoothTransports transport) =>
			ConnectGatt(context, autoConnect, callback);

		public BluetoothGatt ConnectGatt(Context context, bool autoConnect, BluetoothGattCallback callback)
		{
			Gatt = new BluetoothGatt(this, callback);
			Gatt.Connect();
			return Gatt;
		}

		/// <summary>
		/// Sends a notification of the characteristic with this value to the connected app.
		/// </summary>
		public void Notify(UUID characteristic, byte[] value)
		{
			var gatt = Gatt;
			var target = gatt.GetService(characteristic).GetCharacteristic(characteristic);
			gatt.Post(() =>
			{
				target.SetValue(value);
				gatt.Callback.OnCharacteristicChanged(gatt, target);
			});
		}

		internal void OnWritten(UUID characteristic, byte[] value)
		{
			Writes.Enqueue((characteristic, value));
			CharacteristicWritten?.Invoke(characteristic, value);
		}
	}

	public class BluetoothGatt : Java.Lang.Object
	{
		readonly ConcurrentDictionary<UUID, BluetoothGattService> _services = new ConcurrentDictionary<UUID, BluetoothGattService>();
		readonly object _lock = new object();
		// Setting up the link takes a moment, so no callback comes before ConnectGatt returns.
		Task _callbacks = Task.Delay(100);
		bool _closed;

		internal BluetoothGatt(BluetoothDevice device, BluetoothGattCallback callback)
		{
			Device = device;
			Callback = callback;
		}

		public BluetoothDevice Device { get; }
		internal BluetoothGattCallback Callback { get; }

		/// <summary>
		/// Runs the callback after the earlier ones, unless the GATT is closed by then.
		/// </summary>
		internal void Post(Action callback)
		{
			lock (_lock)
				_callbacks = _callbacks.ContinueWith(_ =>
				{
					if (!_closed)
						callback();
				});
		}

		void SetState(ProfileState state, GattStatus status = GattStatus.Success)
		{
			Device.ConnectionState = state;
			Post(() => Callback.OnConnectionStateChange(this, status, state));
		}

		/// <summary>
		/// Connects while the adapter is on and the peripheral is still added; else the attempt
		/// fails with a disconnected state.
		/// </summary>
		public bool Connect()
		{
			if (Device.ConnectionState != ProfileState.Disconnected)
				return true;
			var adapter = BluetoothAdapter.DefaultAdapter;
			bool reachable;
			lock (adapter.Peripherals)
				reachable = adapter.IsEnabled && adapter.Peripherals.Any(p => p.Address == Device.Address);
			if (reachable)
				SetState(ProfileState.Connected);
			else
				SetState(ProfileState.Disconnected, GattStatus.Failure);
			return true;
		}

		public void Disconnect()
		{
			if (Device.ConnectionState != ProfileState.Disconnected)
				SetState(ProfileState.Disconnected);
		}

		public void Close() => _closed = true;

		public bool DiscoverServices()
		{
			Post(() => Callback.OnServicesDiscovered(this, GattStatus.Success));
			return true;
		}

		/// <summary>
		/// Any UUID gives a service here, created on first request, where Android returns null for
		/// a service the device does not have.
		/// </summary>
		public BluetoothGattService GetService(UUID uuid) => _services.GetOrAdd(uuid, id => new BluetoothGattService());

		/// <summary>
		/// The characteristic and the flag are ignored and the result is always true. Notify
		/// delivers changes whether or not notification was enabled.
		/// </summary>
		public bool SetCharacteristicNotification(BluetoothGattCharacteristic characteristic, bool enable) => true;

		public bool WriteCharacteristic(BluetoothGattCharacteristic characteristic)
		{
			var value = characteristic.GetValue();
			Post(() =>
			{
				Device.OnWritten(characteristic.Uuid, value);
				Callback.OnCharacteristicWrite(this, characteristic, GattStatus.Success);
			});
			return true;
		}

		public bool ReadCharacteristic(BluetoothGattCharacteristic characteristic)
		{
			// The device is not asked for a value. The callback reports whatever value was last
			// set on the characteristic object, which is null if none was set.
			Post(() => Callback.OnCharacteristicRead(this, characteristic, GattStatus.Success));
			return true;
		}

		public bool WriteDescriptor(BluetoothGattDescriptor descriptor)
		{
			Post(() => Callback.OnDescriptorWrite(this, descriptor, GattStatus.Success));
			return true;
		}
	}

	public class BluetoothGattService : Java.Lang.Object
	{
		readonly ConcurrentDictionary<UUID, BluetoothGattCharacteristic> _characteristics = new ConcurrentDictionary<UUID, BluetoothGattCharacteristic>();

		public BluetoothGattCharacteristic GetCharacteristic(UUID uuid) => _characteristics.GetOrAdd(uuid, id => new BluetoothGattCharacteristic(id));
	}

	public class BluetoothGattCharacteristic : Java.Lang.Object
	{
		readonly ConcurrentDictionary<UUID, BluetoothGattDescriptor> _descriptors = new ConcurrentDictionary<UUID, BluetoothGattDescriptor>();
		byte[] _value;

		internal BluetoothGattCharacteristic(UUID uuid)
		{
			Uuid = uuid;
		}

		public UUID Uuid { get; }

		public bool SetValue(byte[] value)
		{
			_value = value;
			return true;
		}

		/// <summary>
		/// Android writes into the current value and keeps its other bytes. This stub builds a
		/// fresh array of offset + 1 bytes holding only the low byte of the value, and ignores the
		/// format. For example, value 5 at offset 2 gives {0, 0, 5}.
		/// </summary>
		public bool SetValue(int value, GattFormat format, int offset)
		{
			var bytes = new byte[offset + 1];
			bytes[offset] = (byte)value;
			return SetValue(bytes);
		}

		public byte[] GetValue() => _value;

		public Java.Lang.Integer GetIntValue(GattFormat format, int offset) =>
			new Java.Lang.Integer(format == GattFormat.Sint8 ? (sbyte)_value[offset] : _value[offset]);

		public BluetoothGattDescriptor GetDescriptor(UUID uuid) => _descriptors.GetOrAdd(uuid, id => new BluetoothGattDescriptor());
	}

	public class BluetoothGattDescriptor : Java.Lang.Object
	{
		public static IList<byte> EnableNotificationValue { get; } = new byte[] { 1, 0 };
		public static IList<byte> EnableIndicationValue { get; } = new byte[] { 2, 0 };
		public static IList<byte> DisableNotificationValue { get; } = new byte[] { 0, 0 };

		/// <summary>
		/// The value is dropped and the result is always true, unlike Android, which stores it on
		/// the descriptor.
		/// </summary>
		public bool SetValue(byte[] value) => true;
	}

	public abstract class BluetoothGattCallback : Java.Lang.Object
	{
		public virtual void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status, ProfileState newState)
		{
		}

		public virtual void OnServicesDiscovered(BluetoothGatt gatt, GattStatus status)
		{
		}

		public virtual void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
		{
		}

		public virtual void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
		{
		}

		public virtual void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic)
		{
		}

		public virtual void OnDescriptorRead(BluetoothGatt gatt, BluetoothGattDescriptor descriptor, GattStatus status)
		{
		}

		public virtual void OnDescriptorWrite(BluetoothGatt gatt, BluetoothGattDescriptor descriptor, GattStatus status)
		{
		}
	}
}

namespace Android.Bluetooth.LE
{
	public enum ScanMode
	{
		Balanced = 1
	}

	public enum ScanCallbackType
	{
		AllMatches = 1
	}

	public class ScanFilter : Java.Lang.Object
	{
	}

	public class ScanSettings : Java.Lang.Object
	{
		public class Builder : Java.Lang.Object
		{
			public Builder SetScanMode(ScanMode scanMode) => this;

			public Builder SetCallbackType(ScanCallbackType callbackType) => this;

			public ScanSettings Build() => new ScanSettings();
		}
	}

	public class ScanRecord : Java.Lang.Object
	{
		readonly byte[] _bytes;

		internal ScanRecord(byte[] bytes)
		{
			_bytes = bytes;
		}

		public byte[] GetBytes() => _bytes;
	}

	public class ScanResult : Java.Lang.Object
	{
		internal ScanResult(BluetoothDevice device)
		{
			Device = device;
			Rssi = device.Rssi;
			ScanRecord = new ScanRecord(device.ScanRecord);
		}

		public BluetoothDevice Device { get; }
		public int Rssi { get; }
		public ScanRecord ScanRecord { get; }
	}

	public abstract class ScanCallback : Java.Lang.Object
	{
		public virtual void OnScanResult(ScanCallbackType callbackType, ScanResult result)
		{
		}
	}

	/// <summary>
	/// Reports every peripheral of the adapter to each running scan twice a second.
	/// </summary>
	public class BluetoothLeScanner : Java.Lang.Object
	{
		readonly ConcurrentDictionary<ScanCallback, Timer> _scans = new ConcurrentDictionary<ScanCallback, Timer>();

		public void StartScan(IList<ScanFilter> filters, ScanSettings settings, ScanCallback callback)
		{
			// The filters and settings are ignored, so every added peripheral is reported to every
			// scan while the adapter is on. Android reports only the devices that match the
			// filters.
			_scans[callback] = new Timer(_ =>
			{
				BluetoothDevice[] peripherals;
				lock (BluetoothAdapter.DefaultAdapter.Peripherals)
					peripherals = BluetoothAdapter.DefaultAdapter.Peripherals.ToArray();
				if (BluetoothAdapter.DefaultAdapter.IsEnabled)
					foreach (var device in peripherals)
						callback.OnScanResult(ScanCallbackType.AllMatches, new ScanResult(device));
			}, null, 0, 500);
		}

		public void StopScan(ScanCallback callback)
		{
			if (_scans.TryRemove(callback, out var timer))
				timer.Dispose();
		}

		public void FlushPendingScanResults(ScanCallback callback)
		{
		}
	}
}
