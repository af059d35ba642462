/*
 * Base for BMS commands: it ties a BMS model and a command kind to the shared connection command,
 * leaves the input buffer uncleared, and passes start and data events on to the base class.
 */
using System;
using _123Connection;
using _123Helpers;
using _lorvaVia.Model;

namespace _lorvaVia.Service
{
    public class BMSServiceCommand : BaseServiceCommand
    {
        public BMSStateEnum ResultState { get; set; } = BMSStateEnum.Running;

        public BMSServiceCommand(BMS bms, DeviceConnection connection, BMSCommandEnum commandEnum, int timeOut, bool isBlocking = true) : base(connection, timeOut, isBlocking)
        {
            CommandEnum = commandEnum;
            BMS = bms;
            ClearInputBuffer = false;
        }

        public BMSCommandEnum CommandEnum { get; private set; }

        protected BMS BMS { get; private set; }

        public override void OnStart(Action<Exception> callback)
        {
            base.OnStart(callback);
        }

        /// <summary>
        /// Puts the value first and then the address, e.g. value "5" and address "X@" give "5-X@!".
        /// </summary>
        protected static string GetCommand(string address, string value)
        {
            return $"{value}-{address}!";
        }

        public override void OnCurrentDataChanged(string data)
        {
            base.OnCurrentDataChanged(data);
        }

        /// <summary>
        /// Overrides the base handling with nothing, so a received echo causes no action here.
        /// </summary>
        public override void OnReceivedCommandEcho()
        {
        }
    }
}
