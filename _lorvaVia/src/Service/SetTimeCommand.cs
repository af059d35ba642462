/*
 * Sends the hour and minute as two-digit hex, so 14:30 becomes "T0E:1E!"; seconds and the date are
 * not sent.
 */
using _lorvaVia.Model;
using System;
using _lorvaVia.Service;

namespace _lorvaVia.Service
{
    public class SetTimeCommand : BMSServiceCommand
    {
        private DateTime _time;

        public SetTimeCommand(BMS bms, _123Connection.DeviceConnection connection, int timeOut, DateTime time) : base(bms, connection, BMSCommandEnum.SetTime, timeOut)
        {
            ExpectResult = true;
            _time = time;
        }

        public override void OnStart(Action<Exception> callback)
        {
            base.OnStart(callback);
            WriteCommand("T" + _time.Hour.ToString("X2") + ":" + _time.Minute.ToString("X2") + "!");
        }

    }
}
