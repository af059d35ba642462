/*
 * Holds the display state of one discovered device and the DeviceConnection that found it. Its
 * properties are stored through SetProperty from BaseObject so that bindings are told of changes.
 * The constructor copies the type, name, serial number and chip type from a ManufacturerData.
 * After that, DeviceConnection writes IsConnected and IsConnecting as connection attempts start
 * and end.
 */
#region

using System;
using _123Helpers;

#endregion

namespace _123Connection
{
	/// <summary>
	/// A discovered device as shown in the UI, with bindable properties and its connection.
	/// </summary>
	public class Device : BaseObject
	{
		int _signalStrength;
		string _description;
		string _subTitle;
		string _serialNumber;
		bool _isConnected;
		bool _isConnecting;
		bool _isPreferred;
		DateTime _discoverTime;
		DateTime _lastSeenTime;
		/// <summary>
		/// new Version() is 0.0, so ToString leaves the version out until a real one is assigned.
		/// </summary>
		Version _firmwareVersion = new Version();
		/// <summary>
		/// This is the field count passed to Version.ToString(int). It must not exceed the number
		/// of components the assigned version defines, or that call throws ArgumentException.
		/// </summary>
		public int FirmwareVersionLength { get; set; } = 2;

		/// <summary>
		/// Only subclasses can build a device, and manufacturerData must not be null. Source, Type
		/// and NeedsPing are not set here and keep their defaults until assigned.
		/// </summary>
		protected Device(DeviceConnection connection, ManufacturerData manufacturerData)
		{
			Connection = connection;
			DeviceType = manufacturerData.DeviceType;
			Description = manufacturerData.DeviceName;
			SerialNumber = manufacturerData.SerialNumber;
			ChipType = manufacturerData.ChipType;
		}

		public DeviceSource Source { get; set; }
		public DeviceChipType ChipType { get; set; }
		public DeviceConnection Connection { get; set; }
		public string Type { get; set; }
		public DeviceType DeviceType { get; set; }

		/// <summary>
		/// DeviceConnection.SetPingInterval starts the ping timer only when the connected device
		/// has this set.
		/// </summary>
		public bool NeedsPing { get; set; }

		public int SignalStrength
		{
			get => _signalStrength; set => SetProperty(ref _signalStrength, value);
		}

		public string Description
		{
			get => _description; set => SetProperty(ref _description, value);
		}

		public string SubTitle
		{
			get => _subTitle;
			set
			{
				SetProperty(ref _subTitle, value);
				// Also raises IsConnected so bindings that combine the two refresh.
				RaisePropertyChanged("IsConnected");
			}
		}

		public string SerialNumber
		{
			get => _serialNumber; set => SetProperty(ref _serialNumber, value);
		}

		public Version FirmwareVersion
		{
			get => _firmwareVersion; set => SetProperty(ref _firmwareVersion, value);
		}

		/// <summary>
		/// Virtual, so a subclass can derive the value. The ConnectedDevice and
		/// AttemptConnectDevice setters of DeviceConnection write it directly.
		/// </summary>
		public virtual bool IsConnected
		{
			get => _isConnected; set => SetProperty(ref _isConnected, value);
		}

		public bool IsConnecting
		{
			get => _isConnecting; set => SetProperty(ref _isConnecting, value);
		}

		public bool IsPreferred
		{
			get => _isPreferred; set => SetProperty(ref _isPreferred, value);
		}

		public DateTime DiscoverTime
		{
			get => _discoverTime; set => SetProperty(ref _discoverTime, value);
		}

		public DateTime LastSeenTime
		{
			get => _lastSeenTime; set => SetProperty(ref _lastSeenTime, value);
		}

		public override string ToString()
		{
			// Version is left out while Major is 0. With length 2, 1.4.0 shows as "v1.4".
			return Description + " - " + SerialNumber + (FirmwareVersion.Major == 0 ? string.Empty : " - v" + FirmwareVersion.ToString(FirmwareVersionLength));
		}

		#region Static

		/// <summary>
		/// Both SmartBMS generations share the same name as the original. Unlisted types fall to
		/// the TEST name.
		/// </summary>
		public static string GetDeviceName(DeviceType nr)
		{
			switch (nr)
			{
				case DeviceType._123Tune:
					return "torvolio\\TUNE";
				case DeviceType._123TunePlusBlueradios:
				case DeviceType._123TunePlusRaytac:
					return "torvolio\\TUNE+";
				case DeviceType._lorvaVia:
					return "torvolio\\SmartBMS";
				case DeviceType._123OffGrid:
					return "torvolio\\OFFGRID";
				case DeviceType._lorvaViaGen3Blueradios:
					return "torvolio\\SmartBMS";
				case DeviceType._lorvaViaGen3Raytac:
					return "torvolio\\SmartBMS";
				default:
					return "torvolio\\TEST";
			}
		}

		#endregion
	}
}
