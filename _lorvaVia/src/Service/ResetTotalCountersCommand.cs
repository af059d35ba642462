/*
 * Writes "C!" on start with ExpectResult set; completion and timeout are left to the
 * BMSServiceCommand base.
 */
using _lorvaVia.Model;
using System;
using _lorvaVia.Service;

namespace _lorvaVia.Service
{
    public class ResetTotalCountersCommand : BMSServiceCommand
    {
        public ResetTotalCountersCommand(BMS bms, _123Connection.DeviceConnection connection, int timeOut) : base(bms, connection, BMSCommandEnum.ResetTotalCounters, timeOut)
        {
            ExpectResult = true;
        }
        public override void OnStart(Action<Exception> callback)
        {
            base.OnStart(callback);
            WriteCommand("C!");
        }
    }
}
