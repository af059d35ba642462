/*
 * Writes "NAME", at most the first 12 characters of the name, and "!", so "Battery bank one"
 * becomes "NAMEBattery bank!".
 */
using _lorvaVia.Model;
using System;
using _lorvaVia.Service;

namespace _lorvaVia.Service
{
    public class SetNameCommand : BMSServiceCommand
    {
        private readonly string _name;

        public SetNameCommand(BMS bms, _123Connection.DeviceConnection connection, int timeOut, string name) : base(bms, connection, BMSCommandEnum.SetTime, timeOut)
        {
            ExpectResult = true;
            _name = name;
        }

        public override void OnStart(Action<Exception> callback)
        {
            base.OnStart(callback);
            // name must not be null, since its Length is read.
            WriteCommand("NAME" + _name.Substring(0, Math.Min(_name.Length, 12)) + "!");
        }
    }
}
