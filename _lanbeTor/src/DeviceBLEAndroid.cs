/*
 * Wraps an Android BluetoothDevice found by a BLE scan as a Device. It keeps the task scheduler
 * that was current at discovery so later connection work can run on it.
 */
using System;
using Android.Bluetooth;
using _123Connection;
using System.Threading.Tasks;

namespace _lanbeTor;

public class DeviceBLEAndroid : Device
{
    public DeviceBLEAndroid(DeviceConnection connection, BluetoothDevice device, TaskScheduler scheduler, ManufacturerData manufacturerData) : base(connection, manufacturerData)
    {
        Scheduler = scheduler;
        Native = device;
        NeedsPing = true;
        Source = DeviceSource.Bluetooth;
        DiscoverTime = DateTime.Now;
        LastSeenTime = DateTime.Now;
    }

    public BluetoothDevice Native { get; set; }

    public TaskScheduler Scheduler { get; private set; }
}
