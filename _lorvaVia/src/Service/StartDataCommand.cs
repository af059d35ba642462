/*
 * Sends the "E!" command to the BMS as a command that expects a result reply and may be retried.
 */
using System;
using _123Connection;
using _123Helpers;
using _lorvaVia.Model;

namespace _lorvaVia.Service
{
    public class StartDataCommand : BMSServiceCommand
    {
        public StartDataCommand(BMS bms, DeviceConnection connection, int timeOut)
            : base(bms, connection, BMSCommandEnum.StartData, timeOut)
        {
            // Both flags are set in the constructor, so they already hold when OnStart writes the
            // command.
            ExpectResult = true;
            Retry = true;
        }
        
        public override void OnStart(Action<Exception> callback)
        {
            base.OnStart(callback);

            WriteCommand("E!");
        }
    }
}
