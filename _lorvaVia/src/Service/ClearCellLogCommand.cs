/*
 * Asks the BMS to clear its cell log by sending one fixed command and waiting for its result, with
 * no further parsing here.
 */
using System;
using _123Connection;
using _lorvaVia.Model;

namespace _lorvaVia.Service
{
    public class ClearCellLogCommand : BMSServiceCommand
    {
        public ClearCellLogCommand(BMS bms, DeviceConnection connection, int timeOut) : base(bms, connection, BMSCommandEnum.ClearCellLog, timeOut)
        {
            ExpectResult = true;
        }

        public override void OnStart(Action<Exception> callback)
        {
            base.OnStart(callback);
            WriteCommand("L!");
        }
    }
}
