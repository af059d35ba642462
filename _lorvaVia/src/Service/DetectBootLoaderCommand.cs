/*
 * Probes whether the device is in its bootloader: on start it writes "$", then ENQ with CR, and a
 * timer repeats ENQ every 100 ms. An ACK sets ResultState to Bootloader and stops pinging; an
 * echoed ENQ, or 5 s without either, ends the command as a success without changing ResultState.
 */
using System;
using System.Linq;
using System.Text;
using _123Connection;
using _lorvaVia.Model;
using _lorvaVia.Service;

namespace _lorvaVia.Service
{
    public class DetectBootLoaderCommand : BMSServiceCommand
    {
        /// <summary>
        /// Set on success so that timer callbacks already queued stop writing.
        /// </summary>
        private bool _break = false;
        private System.Threading.Timer _timer;
        private DateTime _start;

        /// <summary>
        /// timeOut is not used; the base receives 0, and the 5 s limit is kept by OnWriteCommand
        /// instead.
        /// </summary>
        public DetectBootLoaderCommand(BMS bms, DeviceConnection connection, int timeOut) : base(bms, connection, BMSCommandEnum.Authorize, 0, true)
        {
            ExpectCommandEcho = false;
            ExpectResult = true;
            _isBlocking = true;
        }

        public override void OnStart(Action<Exception> callback)
        {
            base.OnStart(callback);
            _start = DateTime.UtcNow;
            _timer = new System.Threading.Timer(OnWriteCommand);
            _timer.Change(100, 100);
            _log.Trace("OnStart write ENQ");
            _deviceConnection.WriteCommand("$");
            _deviceConnection.WriteCommand(AsciiTable.ENQ + "\r");

        }

        private void OnWriteCommand(object state)
        {
            if (_break)
                return;
            if ((DateTime.UtcNow - _start).TotalSeconds > 5)
            {
                _log.Trace("OnWriteCommand timeout");
                OnSuccess();
                return;
            }
            _log.Trace("OnWriteCommand write ENQ");
            _deviceConnection.WriteCommand(AsciiTable.ENQ + "\r");
        }


        public override void OnDataReceived(byte[] data)
        {
            var dataStr = Encoding.ASCII.GetString(data);

            if (dataStr.Contains(AsciiTable.ENQ.ToString()))
            {
                _log.Trace("OnDataReceived receive ENQ echo");
                OnSuccess();
            }
            if (dataStr.Contains(AsciiTable.ACK.ToString()))
            {
                _log.Trace("OnDataReceived receive ACK!!");
                ResultState = BMSStateEnum.Bootloader;
                _deviceConnection.IsPinging = false;
                OnSuccess();
            }
        }

        /// <summary>
        /// Declared without override, so it hides the base method; calls from this class reach it,
        /// and it also disposes the timer.
        /// </summary>
        protected void OnSuccess()
        {
            base.OnSuccess();
            _break = true;
            _timer?.Dispose();
        }
    }
}
