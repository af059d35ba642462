/*
 * Sends the "D!" command to the BMS as a command that expects a result reply and may be retried,
 * set up the same way as the start command.
 */
using System;
using _123Connection;
using _123Helpers;
using _lorvaVia.Model;

namespace _lorvaVia.Service
{
    public class StopDataCommand : BMSServiceCommand
    {
        private readonly SystemLog _log = new SystemLog(typeof(StopDataCommand));

        public StopDataCommand(BMS bms, DeviceConnection connection, int timeOut)
            : base(bms, connection, BMSCommandEnum.StopData, timeOut)
        {
            // Set in the constructor, before OnStart writes the command.
            ExpectResult = true;
            Retry = true;            
        }
        
        public override void OnStart(Action<Exception> callback)
        {
            base.OnStart(callback);

            WriteCommand("D!");
        }
    }
}
