/*
 * Terminal-style view model for a device connection. Text received from the device and messages
 * written through ILogger are appended to one Text buffer, which keeps only its last 1024
 * characters. Typed commands are sent to the device. Connection events update IsConnected and
 * whether the send command is enabled.
 */
using System;
using System.ComponentModel;
using System.Text;
using _123Connection;
using _velreRia.ViewModels;
using _123Helpers;
using Xamarin.Forms;

namespace _velreRia.ViewModels
{
	public class TerminalViewModel : BaseViewModel, ILogger
	{
		private readonly DeviceConnection _connection;
		private string _text;
		private bool _isConnected;
		private string _commandText;
		private Command _sendCommand;

		public TerminalViewModel(DeviceConnection connection)
		{
			_connection = connection;
			_connection.PropertyChanged += ConnectionOnPropertyChanged;
			_connection.DataReceivedEvent += OnDataReceived;
			// Copied once here, because no event reports the state the connection already has.
			IsConnected = connection.IsConnected;
		}
		
		/// <summary>
		/// Only the message is appended, followed by a newline; the buffer is then trimmed to its
		/// last 1024 characters.
		/// </summary>
		public void Write(LogLevelEnum level, string tag, string message)
		{
			Text += message + Environment.NewLine;
			if (Text.Length > 1024)
			{
				Text = Text.Substring(Text.Length - 1024);
			}
		}

		private void ConnectionOnPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			Xamarin.Forms.Device.BeginInvokeOnMainThread(()=>
			{
				// Only ConnectedDevice changes update the flag, which is re-read from the
				// connection.
				if (e.PropertyName == "ConnectedDevice")
				{
					IsConnected = _connection.IsConnected;
					SendCommand.ChangeCanExecute();
				}
			});
		}

		public string Text
		{
			get { return _text; }
			set
			{
				SetProperty(ref _text, value);
			}
		}

		public bool IsConnected
		{
			get { return _isConnected; }
			set
			{
				SetProperty(ref _isConnected, value);
			}
		}

		public string CommandText
		{
			get { return _commandText; }
			set
			{
				SetProperty(ref _commandText, value);
			}
		}
		
		public Command SendCommand
		{
			get { return _sendCommand ?? (_sendCommand = new Command(OnSendCommand, CanSendCommand)); }
		}

		private bool CanSendCommand(object parameter = null)
		{
			return IsConnected;
		}
		
		private void OnSendCommand(object parameter = null)
		{
			if (!CanSendCommand()) return;
			
			// The command comes from the parameter and is wrapped in carriage returns, so "status"
			// is sent as "\rstatus\r". The input box is then cleared.
			if (parameter is string command)
			{
				if (string.IsNullOrEmpty(command)) return;
				
				_connection.WriteCommand("\r" + command + "\r");
				CommandText = string.Empty;
			}
		}

		private void OnDataReceived(byte[] data)
		{
			// Bytes are decoded as ASCII and carriage returns become newlines, so "OK\r" appends
			// "OK\n".
			var value = System.Text.Encoding.ASCII.GetString(data);
			value = value.Replace('\r', '\n');
			Text += value;
			// The trim keeps only the newest 1024 characters.
			if (Text.Length > 1024)
			{
				Text = Text.Substring(Text.Length - 1024);
			}
		}
	}
}
