/*
 * Sends one write of the hex-formatted value to one address and ends on the device's result: a
 * failed result passes its message to OnFailure, and any other result succeeds.
 */
using System;
using _123Connection;
using _123Helpers;
using _lorvaVia.Model;

namespace _lorvaVia.Service
{
    /// <summary>
    /// Writes one value as two hex digits to one address, for example 26 is written as "1A". Values
    /// above 255 produce more digits.
    /// </summary>
    public class WriteByteCommand  : BMSServiceCommand
    {
        private string _address;
        private int _value;
        private string _hexValue;
        
        public WriteByteCommand(BMS bms, DeviceConnection connection, int timeOut, string address, int value)
            : base(bms, connection, BMSCommandEnum.WriteByte, timeOut)
        {
            _address = address;
            _value = value;

            // Formatted once here, so the logged text and the sent text are the same.
            _hexValue = _value.ToString("X2");

            // Completion is decided in OnReceivedCommandResult below.
            ExpectResult = true;
        }
        
        public override void OnStart(Action<Exception> callback)
        {
            base.OnStart(callback);

            _log.Trace("Writing '" + _value + "' as '" + _hexValue + "' to address '" + _address + "'");
            WriteCommand(GetCommand(_address, _hexValue));
        }

        public override void OnReceivedCommandResult(bool ok, string message = "")
        {
            // A failed result ends the command with the device's message.
            if (!ok)
            {
                OnFailure(message);
                return;
            }

            OnSuccess();
        }
    }
}
