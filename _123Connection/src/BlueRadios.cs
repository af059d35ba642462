/*
 * Base for a Bluetooth LE serial radio link. It holds the GATT service and characteristic
 * identifiers, a device list, the current mode and state, and two byte queues for input and
 * output. Subclasses implement SetMode and call the protected internal On... methods, which update
 * Mode or State where one applies and then raise the matching event. The size values only feed the
 * AvailableBytes figures, because enqueuing never checks them. Clearing a buffer swaps in a new
 * queue rather than emptying the old one, so a reference taken earlier keeps the old contents.
 */
#region

using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Linq;
using _123Helpers;

#endregion

namespace _123Connection
{
	public abstract class BlueRadios
	{
		public const int PacketSize = 20;

		public static Guid BlueRadiosServiceId = Guid.Parse("DA2B84F1-6279-48DE-BDC0-AFBEA0226079");
		/// <summary>
		/// The standard Battery Service (0x180F) written as a full 128-bit UUID on the Bluetooth
		/// base UUID.
		/// </summary>
		public static Guid BatteryServiceId = Guid.Parse("0000180f-0000-1000-8000-00805f9b34fb");

		public static Guid InfoCharacteristicId = Guid.Parse("99564A02-DC01-4D3C-B04E-3BB1EF0571B2");
		public static Guid ModeCharacteristicId = Guid.Parse("A87988B9-694C-479C-900E-95DFA6C00A24");
		public static Guid RxCharacteristicId = Guid.Parse("BF03260C-7205-4C25-AF43-93B1C299D159");
		public static Guid TxCharacteristicId = Guid.Parse("18CDA784-4BD3-4370-85BB-BFED91EC86AF");
		public static Guid CtsCharacteristicId = Guid.Parse("0A1934F5-24B8-4F13-9842-37BB167C6AFF");
		public static Guid RtsCharacteristicId = Guid.Parse("FDD6B4D3-046D-4330-BDEC-1FD0C90CB43B");
		/// <summary>
		/// The standard Client Characteristic Configuration descriptor (0x2902), which a client
		/// writes to turn notifications on.
		/// </summary>
		public static Guid NotificationDescriptorCharacteristicId = Guid.Parse("00002902-0000-1000-8000-00805f9b34fb");

		public ObservableCollection<Device> Devices { get; set; }

		public BlueRadiosState State { get; set; }

		public BlueRadiosMode Mode { get; protected set; }
		public int InputBufferSize { get; private set; }
		public int OutputBufferSize { get; private set; }

		public ConcurrentQueue<byte> InputBuffer { get; private set; }
		public ConcurrentQueue<byte> OutputBuffer { get; private set; }

		/// <summary>
		/// IsEmpty and IsSending are exact opposites, both judged only by the output queue.
		/// </summary>
		public bool IsEmpty => OutputBufferCount == 0;

		public bool IsSending => OutputBuffer.Count > 0;

		public int RSSI { get; private set; }

		public BlueRadios(int inputBufferSize = 1024, int outputBufferSize = 1024)
		{
			if (inputBufferSize < 0 || OutputBufferSize < 0)
				throw new ArgumentException("buffer sizes must be positive");

			Devices = new ObservableCollection<Device>();

			// A requested size of zero falls back to 1024.
			inputBufferSize = inputBufferSize <= 0 ? 1024 : inputBufferSize;
			outputBufferSize = outputBufferSize <= 0 ? 1024 : outputBufferSize;

			Clear(inputBufferSize, outputBufferSize);
		}

		private void Clear(int inputBufferSize, int outputBufferSize)
		{
			InputBufferSize = inputBufferSize;
			OutputBufferSize = outputBufferSize;

			InputBuffer = new ConcurrentQueue<byte>();
			OutputBuffer = new ConcurrentQueue<byte>();
		}

		/// <summary>
		/// Get or set current security level.
		/// </summary>
		/// <value>
		/// Security level.
		/// </value>
		public int SecurityLevel { get; set; }

		public int InputBufferCount => InputBuffer.Count;

		public int OutputBufferCount => OutputBuffer.Count;

		/// <summary>
		/// Goes negative when more bytes are queued than the size allows: with size 1024 and 1030
		/// queued it gives -6.
		/// </summary>
		public int InputBufferAvailableBytes => InputBufferSize - InputBuffer.Count;

		public int OutputBufferAvailableBytes => OutputBufferSize - OutputBuffer.Count;

		public void ClearInputBuffer()
		{
			InputBuffer = new ConcurrentQueue<byte>();
		}

		public void ClearOutputBuffer()
		{
			OutputBuffer = new ConcurrentQueue<byte>();
		}

		/// <summary>
		/// Asks for every byte queued at this moment.
		/// </summary>
		public byte[] ReadBytes()
		{
			var nrBytes = InputBuffer.Count();
			return ReadBytes(nrBytes);
		}

		public byte[] ReadBytes(int nrBytes)
		{
			return null;
		}

		/// <summary>
		/// Dequeues in FIFO order into a new array. The request is capped at the queue count, so 5
		/// queued and 8 requested reads 5. It returns null when the queue is empty or nrToRead is
		/// zero or negative.
		/// </summary>
		public static byte[] ReadBytes(ConcurrentQueue<byte> queue, int nrToRead)
		{
			var countQueue = queue.Count();

			nrToRead = countQueue >= nrToRead ? nrToRead : countQueue;

			if (nrToRead <= 0)
				return null;

			var buffer = new byte[nrToRead];

			for (var i = 0; i < nrToRead; i++)
			{
				queue.TryDequeue(out var value);
				buffer[i] = value;
			}

			return buffer;
		}

		/// <summary>
		/// Appends each byte in order to whichever queue is passed in, not only this instance's
		/// buffers.
		/// </summary>
		public void AddToBuffer(ConcurrentQueue<byte> queue, byte[] bytes)
		{
			for (var i = 0; i < bytes.Length; i++)
				try
				{
					queue.Enqueue(bytes[i]);
				}
				catch (Exception)
				{
				}
		}

		#region Events + Methods
		public event ModeChanged ModeChangedEvent;

		protected internal void OnModeChanged(BlueRadiosMode mode)
		{
			// Mode is set before the event fires, so handlers that read Mode see the new value.
			Mode = mode;

			ModeChangedEvent?.Invoke(mode);
		}

		public delegate void ModeChanged(BlueRadiosMode mode);

		public event StateChanged StateChangedEvent;

		protected internal void OnStateChanged(BlueRadiosState state)
		{
			// State is set before the event fires, so handlers that read State see the new value.
			State = state;

			StateChangedEvent?.Invoke(state);
		}

		public delegate void StateChanged(BlueRadiosState state);

		public event SendingStateChanged SendingStateChangedEvent;

		protected internal void OnSendingStateChanged(bool isSending)
		{
			// The sending flag is only passed to handlers and is not stored here.
			SendingStateChangedEvent?.Invoke(isSending);
		}

		public delegate void SendingStateChanged(bool isSending);

		public event DataReceived DataReceivedEvent;

		protected internal void OnDataReceived(byte[] data)
		{
			DataReceivedEvent?.Invoke(data);
		}

		public delegate void DataReceived(byte[] data);


		public event Error ErrorEvent;

		protected internal void OnError(string message)
		{
			ErrorEvent?.Invoke(message);
		}

		public delegate void Error(string message);

		public event ConnectFailed ConnectFailedEvent;

		protected internal void OnConnectFailed()
		{
			ConnectFailedEvent?.Invoke();
		}

		public delegate void ConnectFailed();

		public event ProfileStateDisconnected ProfileStateDisconnectedEvent;

		protected internal void OnProfileStateDisconnected()
		{
			ProfileStateDisconnectedEvent?.Invoke();
		}

		public delegate void ProfileStateDisconnected();

		#endregion

		/// <summary>
		/// Each subclass decides how to switch the radio mode and reports success as a bool.
		/// </summary>
		public abstract bool SetMode(BlueRadiosMode mode);
	}
}
