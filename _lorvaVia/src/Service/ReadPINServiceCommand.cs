/*
 * Reads the PIN from the device: it sends "S1@", waits for a reply containing a CR, and stores the
 * fourth underscore field, decoded as four hex-coded characters, in BMS.PIN.
 */
using _lorvaVia.Model;
using System;
using System.Globalization;
using System.Linq;
using _lorvaVia.Service;

namespace _lorvaVia.Service
{
    public class ReadPINServiceCommand : BMSServiceCommand
    {
        private const string _settings1Address = "S1@";
        private readonly _123Helpers.SystemLog _log = new _123Helpers.SystemLog(typeof(ReadPINServiceCommand));

        public ReadPINServiceCommand(BMS bms, _123Connection.DeviceConnection connection, int timeOut) : base(bms, connection, BMSCommandEnum.ReadConfiguration, timeOut)
        {
            Retry = true;
        }

        public override void OnStart(Action<Exception> callback)
        {
            base.OnStart(callback);
            WriteCommand(_settings1Address);
        }

        public override void OnCurrentDataChanged(string data)
        {
            if (string.IsNullOrEmpty(data))
                return;

            // 13 is CR; the reply counts as complete once one appears.
            if (data.Any((char fChar) => fChar == 13))
            {
                if (!ParseSettings1(data.Trim()))
                {
                    _log.Trace("_settings 1 could not be parsed: " + data);
                    OnFailure("Failure executing command");
                    return;
                }
                OnSuccess();
            }
        }

        /// <summary>
        /// The reply must have exactly five '_' fields. The fourth holds two hex digits per
        /// character, so "31323334" gives "1234"; fewer than eight digits or non-hex text throws
        /// instead of returning false.
        /// </summary>
        private bool ParseSettings1(string data)
        {
            var items = data.Split(new[] { '_' });
            if (items.Length != 5)
                return false;
            char c1 = (char)int.Parse(items[3].Substring(0, 2), NumberStyles.HexNumber);
            char c2 = (char)int.Parse(items[3].Substring(2, 2), NumberStyles.HexNumber);
            char c3 = (char)int.Parse(items[3].Substring(4, 2), NumberStyles.HexNumber);
            char c4 = (char)int.Parse(items[3].Substring(6, 2), NumberStyles.HexNumber);
            BMS.PIN = c1.ToString() + c2 + c3 + c4;
            return true;
        }
    }
}
