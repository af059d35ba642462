/*
 * List-row view model for one connection device. It copies the device's description, a composed
 * subtitle and its connection flags into bindable properties. Assigning Device moves the
 * PropertyChanged subscription from the old device to the new one and copies the current values.
 * Later device changes are handled on the main thread and routed to the matching update. Tapping
 * the row runs the supplied command with the device.
 */
using _123Connection;
using _velreRia.ViewModels;
using Xamarin.Forms;
using Device = _123Connection.Device;

namespace _velreRia.ViewModels
{
	public class DeviceEntryViewModel : BaseEntryViewModel
	{
		private bool _isConnected;
		private bool _isConnecting;
		private Device _device;
		
		public DeviceEntryViewModel()
		{
			
		}
			
		/// <summary>
		/// selectDevice runs on tap with this entry's device as its parameter.
		/// </summary>
		public DeviceEntryViewModel(Device device, Command<Device> selectDevice)
		{
			this.Device = device;
			Command = selectDevice;
			Icon = BaseApp.DeviceGlyph;
		}
		
		public Command<Device> Command { get; set; }
		
		public override void OnTapped()
		{
			base.OnTapped();
			Command?.Execute(Device);
		}
		
		public bool IsConnected
		{
			get { return _isConnected; }
			set { SetProperty(ref _isConnected, value); }
		}
		
		public bool IsConnecting
		{
			get { return _isConnecting; }
			set { SetProperty(ref _isConnecting, value); }
		}

		public Device Device
		{
			get { return _device; }
			set
			{
				// Unsubscribing before the replacement matters. The list view model sets Device to
				// null to drop this handler, so the old device no longer keeps this entry alive.
				if (_device != null)
				{
					_device.PropertyChanged -= OnDevicePropertyChanged;
				}
				// Setting null only removes the subscription; title, subtitle and flags keep their
				// last values.
				_device = value;
				if (_device != null)
				{
					_device.PropertyChanged += OnDevicePropertyChanged;
					UpdateTitle();
					UpdateSubTitle();
					IsConnected = _device.IsConnected;
					IsConnecting = _device.IsConnecting;
				}
			}
		}

		/// <summary>
		/// Overridable so a subclass can choose a different title. It reads Device.Description, so
		/// Device must not be null here.
		/// </summary>
		protected virtual void UpdateTitle()
		{
			Title = Device.Description;
		}
		
		private void UpdateSubTitle()
		{
			if (Device == null)
			{
				SubTitle = "";
				return;
			}
			
			// Without a device subtitle a line is composed, e.g. "#01024 - v2.1, last seen:
			// 14:05:09". The version part is left out when the major version is 0.
			if (string.IsNullOrEmpty(Device.SubTitle))
				SubTitle = "#" + Device.SerialNumber + (Device.FirmwareVersion.Major == 0 ? string.Empty : " - v" + Device.FirmwareVersion.ToString(Device.FirmwareVersionLength)) + ", last seen: " + Device.LastSeenTime.ToString("HH:mm:ss");
			else
				SubTitle = Device.SubTitle;
		}
		
		/// <summary>
		/// Handling runs on the main thread because the bound properties drive the UI. Device is
		/// re-read at that point, since it may have been set to null after the event was raised.
		/// </summary>
		private void OnDevicePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
		{
			Xamarin.Forms.Device.BeginInvokeOnMainThread(()=>
			{
				switch (args.PropertyName)
				{
						case "IsConnecting":
							IsConnecting = (this.Device != null) && Device.IsConnecting;
							break;
						case "IsConnected":
							IsConnected = (this.Device != null) && Device.IsConnected;
							break;
						case "Description":
							if (this.Device != null)
								UpdateTitle();
							break;
						case "LastSeenTime":
						case "DiscoverTime":
						case "SerialNumber":
						case "SubTitle":
						case "FirmwareVersion":
							UpdateSubTitle();
							break;
				}
			});
		}
	}
}
