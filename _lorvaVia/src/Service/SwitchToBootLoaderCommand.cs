/*
 * Sends "BTLDR!" to the BMS and expects both an echo of the command and a result reply.
 */
using System;
using _123Connection;
using _123Helpers;
using _lorvaVia.Model;

namespace _lorvaVia.Service
{
    public class SwitchToBootLoaderCommand : BMSServiceCommand
    {
        public SwitchToBootLoaderCommand(BMS bms, DeviceConnection connection, int timeOut)
            : base(bms, connection, BMSCommandEnum.SwitchToBootLoader, timeOut)
        {
            ExpectCommandEcho = true;
            ExpectResult = true;
            // Unlike the other commands here, this one also sets the blocking flag.
            _isBlocking = true;
        }

        public override void OnStart(Action<Exception> callback)
        {
            base.OnStart(callback);
            WriteCommand("BTLDR!");
        }
    }
}
