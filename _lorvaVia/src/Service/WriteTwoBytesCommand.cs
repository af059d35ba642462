/*
 * Writes a 16-bit value to the BMS as two one-byte writes. The high byte goes to the high address
 * first, and after an OK result the low byte goes to the low address.
 */
using System;
using _123Connection;
using _123Helpers;
using _lorvaVia.Model;

namespace _lorvaVia.Service
{
    public class WriteTwoBytesCommand  : BMSServiceCommand
    {
        private string _addressLow;
        private string _addressHigh;
        private int _value;
        private string _hexValue;
        private bool _lowPending;
        
        public WriteTwoBytesCommand(BMS bms, DeviceConnection connection, int timeOut, string addressHigh, string addressLow, int value)
            : base(bms, connection, BMSCommandEnum.WriteTwoBytes, timeOut)
        {
            _addressLow = addressLow;
            _addressHigh = addressHigh;
            _value = value;

            // Formats the value as four hex digits. For example, 1000 becomes "03E8": "03" goes to
            // the high address and "E8" to the low address.
            _hexValue = _value.ToString("X4");

            ExpectResult = true;
        }

        public override void OnStart(Action<Exception> callback)
        {
            base.OnStart(callback);

            // Reset on each start, so a restarted command begins again with the high byte.
            _lowPending = true;
            _log.Trace("Writing '" + _value + "' as '" + _hexValue + "' to addresses '" + _addressHigh + "' '" + _addressLow + "'");
            WriteCommand(GetCommand(_addressHigh, _hexValue.Substring(0, 2)));
        }

        public override void OnReceivedCommandResult(bool ok, string message = "")
        {
            if (!ok)
            {
                // A failed result at either step ends the sequence before the low byte is written
                // or success is reported.
                OnFailure(message);
                return;
            }

            if (_lowPending)
            {
                _lowPending = false;
                WriteCommand(GetCommand(_addressLow, _hexValue.Substring(2)));
            }
            else
            {
                OnSuccess();
            }
        }
    }
}
