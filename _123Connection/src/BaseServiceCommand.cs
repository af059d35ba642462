/*
 * Runs one text command over a DeviceConnection, from writing it to reporting its outcome. OnStart
 * stores the caller's callback and stamps the receive time, and WriteCommand frames and sends the
 * command. OnDataReceived gathers ASCII input, strips the echoed command, then either passes the
 * data on or looks for result markers. Success, failure and timeout all end in OnFinish, which
 * calls the stored callback with null or with an Exception carrying the message.
 * CheckTimeOutCommand must be polled from outside, and a timeout or bell event re-sends the
 * command once when Retry is set.
 */
#region

using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using _123Helpers;

#endregion

namespace _123Connection
{
	public class BaseServiceCommand
	{
		protected readonly SystemLog _log = new SystemLog(typeof(BaseServiceCommand));
		public const string CommandOk = "OK";
		public const string CommandNotAuthorized = "Not authorized";
		public const string CommandTimeOut = "Timout executing command";
		public const string CommandNoConnection = "No connection";

		protected Action<Exception> _callback;
		protected readonly DeviceConnection _deviceConnection;
		protected DateTime _lastTimeDataReceived;
		protected bool _receivedCommandEcho = false;
		protected string _receivedData = string.Empty;
		protected bool _isBlocking = false;

		string currentCommand = string.Empty;
		string command = string.Empty;

		protected bool ExpectCommandEcho { get; set; } = true;

		public BaseServiceCommand(DeviceConnection connection, int timeOut, bool isBlocking = false)
		{
			_deviceConnection = connection;
			TimeOut = timeOut;
			_isBlocking = isBlocking;
			Retry = false;
		}

		public int TimeOut {get; private set;}

		protected bool ExpectResult { get; set; }
		protected bool ClearInputBuffer { get; set; }
		public bool Retry { get; set; }
		public bool Ping { get; set; }

		/// <summary>
		/// Returns the character code as two uppercase hex digits, so '7' (code 55) gives "37"; any
		/// character that char.IsDigit rejects throws.
		/// </summary>
		protected static string GetHexInt(char intValue)
		{
			if (!char.IsDigit(intValue))
				throw new Exception("Invalid char digit: " + intValue);

			return ((int)intValue).ToString("X2");
		}

		/// <summary>
		/// Joins value, a hyphen and address, so address "A1" and value "5" give "5-A1".
		/// </summary>
		protected static string GetCommand(string address, string value)
		{
			return value + '-' + address;
		}

		public virtual void OnStart(Action<Exception> callback)
		{
			// With no connected device the callback gets the failure at once and none is stored
			// (a retry's stored one is dropped), so later OnFinish calls reach nothing.
			if (_deviceConnection.ConnectedDevice == null)
			{
				_callback = null;
				callback.Invoke(new Exception(CommandNoConnection));
				return;
			}

			_callback = callback;

			_lastTimeDataReceived = DateTime.Now;
		}

		/// <summary>
		/// If OnStart found no device, it has already invoked the callback and cleared it, so the
		/// OnFailure reached through WriteCommand's own check notifies nobody a second time.
		/// </summary>
		public virtual void OnStart(string command, Action<Exception> callback)
		{
			OnStart(callback);
			WriteCommand(command);
		}

		public void WriteCommand(string command)
		{
			if (string.IsNullOrEmpty(command))
				throw new ArgumentException("Command cannot be empty");

			if (_deviceConnection.ConnectedDevice == null)
			{
				OnFailure("Failure executing command");
				return;
			}

			this.command = command;
			this._receivedCommandEcho = false;
			_receivedData = string.Empty;
			// currentCommand holds the exact framed text that OnDataReceived matches as the echo,
			// and when it is empty CheckTimeOutCommand sees no command pending; "AT" with
			// ClearInputBuffer set becomes "\rAT\r".
			currentCommand = string.Empty;

			currentCommand = (ClearInputBuffer ? "\r" : string.Empty) + command + '\r';

			_log.Debug("Writing command: '" + this.command + "'");

			// The "$" is added only to the text sent, not to currentCommand, so echo matching
			// ignores it.
			if (!_deviceConnection.WriteCommand(currentCommand + (_deviceConnection.IsPingingCommand || Ping ? "$" : "")))
				OnFailure("Failure executing command");
		}

		public void Write(char character)
		{
			if (_deviceConnection.ConnectedDevice == null)
				throw new Exception("Connected device is null!");

			_deviceConnection.Write(character.ToString());
		}

		public virtual void OnDataReceived(byte[] data)
		{
			string response = Encoding.ASCII.GetString(data);

			_receivedData += response;

			// Input is still added to _receivedData when no command is pending, for example after
			// OnCancel, and WriteCommand clears it later.
			if (string.IsNullOrEmpty(currentCommand))
			{
				_log.Debug("Received data but command is empty!" + command);
				return;
			}

			// A not-authorized marker anywhere in the buffer fails the command before any echo
			// check.
			if (_receivedData.Contains("NA\r"))
			{
				OnFailure(CommandNotAuthorized);
				return;
			}

			if (ExpectCommandEcho)
			{
				if (_receivedData.Contains(currentCommand))
				{
					_receivedCommandEcho = true;
					// Removing the echo leaves only the device's reply, so result markers are not
					// searched for inside the echoed command.
					_receivedData = _receivedData.Replace(currentCommand, string.Empty);
					_lastTimeDataReceived = DateTime.Now;
					OnReceivedCommandEcho();
				}
			}

			if (!ExpectCommandEcho || (ExpectCommandEcho && _receivedCommandEcho))
			{
				// Refreshing the timestamp on every chunk after the echo keeps CheckTimeOutCommand
				// from firing while data keeps arriving.
				_lastTimeDataReceived = DateTime.Now;

				if (!ExpectResult)
				{
					OnCurrentDataChanged(_receivedData);
					return;
				}

				if (_receivedData.Contains("NA\r"))
					OnReceivedCommandResult(false, CommandNotAuthorized);

				// Both the OK and the KO marker count as a finished command and are reported with
				// ok true.
				if (_receivedData.Contains(CommandOk + '\r') || _receivedData.Contains("KO\r"))
					OnReceivedCommandResult(true);
			}
		}

		/// <summary>
		/// When Retry is set, the first bell re-sends the same command and clears Retry, so a
		/// second bell fails. Without a retry, a command expecting a result fails through
		/// OnReceivedCommandResult, which also clears IsWritingCommand.
		/// </summary>
		public void OnConnectionBellEvent()
		{
			if (Retry)
			{
				_log.Debug("Retry command: " + command);
				Retry = false;
				WriteCommand(command);
				return;
			}

			if (ExpectResult)
			{
				OnReceivedCommandResult(false, "Device could not process command: " + command);
				return;
			}

			OnFailure("Device could not process command.");
		}

		public virtual void OnCurrentDataChanged(string data)
        {
        }

		public virtual void OnReceivedCommandEcho()
		{
		}

		public virtual void OnReceivedCommandResult(bool ok, string message = "")
		{
			// Clears the connection's writing flag before either outcome is reported.
			_deviceConnection.IsWritingCommand = false;

			if (ok)
			{
				OnSuccess();
				return;
			}

			OnFailure(message);
		}

		public virtual void OnSuccess()
		{
			_log.Debug("OnSuccess: " + command);
			OnFinish();
		}

		public virtual void OnTimeOut()
		{
			// On retry, OnStart resets the receive timestamp and the stored callback is passed
			// back in, then the command is written again.
			if (Retry)
			{
				_log.Debug("OnTimeOut retry command: " + command);
				Retry = false;
				OnStart(command, _callback);
				return;
			}

			_log.Debug("OnTimeOut: " + command);
			OnFinish(CommandTimeOut);
		}

		public virtual void OnFailure(string message = "Failure executing command")
		{
			_log.Debug("OnFailure: " + message + " : " + command);
			OnFinish(message);
		}

		/// <summary>
		/// Only clears currentCommand, which makes later data and timeout checks ignore this
		/// command; no callback is invoked.
		/// </summary>
		public void OnCancel()
		{
			_log.Debug("OnCancel: " + command);
			currentCommand = string.Empty;
		}

		protected void OnFinish(string message = "")
		{
			// An empty message means success and is reported as a null exception.
			_callback?.Invoke(!string.IsNullOrEmpty(message) ? new Exception(message) : null);
		}

		/// <summary>
		/// TimeOut is in milliseconds, and zero or less disables the check. With TimeOut 5000 and
		/// the last data 6 s ago, OnTimeOut runs and true is returned.
		/// </summary>
		public bool CheckTimeOutCommand(object sender)
		{
			if (string.IsNullOrEmpty(currentCommand) || TimeOut <= 0)
				return false;

			if (DateTime.Now - _lastTimeDataReceived > new TimeSpan(0, 0, 0, 0, TimeOut))
			{
				OnTimeOut();
				return true;
			}

			return false;
		}
	}
}
