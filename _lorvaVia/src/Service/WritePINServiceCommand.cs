/*
 * Writes a four-digit PIN to the BMS one digit at a time, each digit to its own address. OnStart
 * validates the PIN and writes digit 0. Every command echo advances to the next digit. After the
 * fourth echo the PIN is stored on the BMS model and the command succeeds.
 */
using System;
using System.Threading;
using _123Connection;
using _123Helpers;
using _lorvaVia.Model;

namespace _lorvaVia.Service
{
    public class WritePINServiceCommand : BMSServiceCommand
    {
        /// <summary>
        /// Digit i of the PIN is written to _addresses[i].
        /// </summary>
        private readonly string[] _addresses = {"026", "027", "028", "029"};
        private readonly string _newPIN;
        private int _digitNr;
        
        public WritePINServiceCommand(BMS bms, DeviceConnection connection, int timeOut, string pin)
            : base(bms, connection, BMSCommandEnum.SetPIN, timeOut)
        {
            Retry = true;
            _newPIN = pin;
        }
        
        public override void OnStart(Action<Exception> callback)
        {
            base.OnStart(callback);

            if (_newPIN.Length != 4)
            {
                // Validation errors go straight to the callback rather than through OnFailure.
                callback(new Exception("PIN is not 4 digits"));
                return;
            }

            if (int.TryParse(_newPIN, out var pinNumber) == false)
            {
                callback(new Exception("PIN is not 4 digits"));
                return;
            }

            // Catches input such as "-123", which is four characters long and parses, but is
            // negative.
            if (pinNumber < 0 || pinNumber > 9999)
            {
                callback(new Exception("PIN is invalid"));
                return;
            }

            _digitNr = 0;
            string hexValue = BaseServiceCommand.GetHexInt(_newPIN[_digitNr]);
            string command = GetCommand(_addresses[_digitNr], hexValue);
            WriteCommand(command);
        }
        
        public override void OnReceivedCommandEcho()
        {
            _digitNr++;
            if (_digitNr < 4)
            {
                // Pauses the calling thread for 50 ms before writing each later digit.
                Thread.Sleep(50);
                
                string command = GetCommand(_addresses[_digitNr], BaseServiceCommand.GetHexInt(_newPIN[_digitNr]));
                WriteCommand(command);
            }
            else
            {
                BMS.PIN = _newPIN;
                
                OnSuccess();
            }
        }

        public override void OnFailure(string message = "Failure executing command")
        {
            base.OnFailure("Failure writing PIN: " + message);
        }
    }
}
