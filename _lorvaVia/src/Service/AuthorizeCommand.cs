/*
 * Sends the PIN to the BMS as a blocking command that expects an echo of the command and a result,
 * with Ping set.
 */
using System;
using _123Connection;
using _lorvaVia.Model;

namespace _lorvaVia.Service
{
    public class AuthorizeCommand : BMSServiceCommand
    {
        readonly string _pin;

        public AuthorizeCommand(BMS bms, DeviceConnection connection, int timeOut, string pin) : base(bms, connection, BMSCommandEnum.Authorize, timeOut)
        {
            ExpectCommandEcho = true;
            ExpectResult = true;
            _pin = pin;
            _isBlocking = true;
            Ping = true;
        }

        public override void OnStart(Action<Exception> callback)
        {
            base.OnStart(callback);
            // The PIN sits between the fixed prefix and the '!' terminator, e.g. pin 1234 gives
            // "PW1234!".
            WriteCommand($"PW{_pin}!");
        }
    }
}
