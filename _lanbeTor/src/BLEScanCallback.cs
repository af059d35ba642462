/*
 * Adapts Android's ScanCallback to a delegate: each scan result's device, RSSI and scan record go
 * to the supplied Action, and an ObjectDisposedException thrown during that call is swallowed.
 */
using Android.Bluetooth;
using Android.Bluetooth.LE;
using System;


namespace _lanbeTor {
    public class BLEScanCallback : ScanCallback {
        readonly Action<BluetoothDevice, int, ScanRecord> callback;

        public BLEScanCallback (Action<BluetoothDevice, int, ScanRecord> callback) {
            this.callback = callback;
        }

        public override void OnScanResult (ScanCallbackType callbackType, ScanResult result) {
            try { // Received empty object.
                callback (result.Device, result.Rssi, result.ScanRecord);
            } catch (ObjectDisposedException) { }
        }
    }
}
