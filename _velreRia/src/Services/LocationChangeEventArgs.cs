/*
 * Event payload that carries a single speed value for location change notifications.
 */
using System;

namespace _velreRia.Services
{
	public class LocationChangeEventArgs : EventArgs
	{
		public LocationChangeEventArgs(double speed)
		{
			Speed = speed;
		}

		public double Speed { get; set; }
	}
}
