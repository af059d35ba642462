using System;
using System.Diagnostics;
using System.Threading;

namespace lorvaVia.Tests
{
	static class Wait
	{
		/// <summary>
		/// Polls the condition until it holds or the timeout passes; returns whether it held.
		/// </summary>
		public static bool Until(Func<bool> condition, int timeoutMs = 5000)
		{
			var watch = Stopwatch.StartNew();
			while (!condition())
			{
				if (watch.ElapsedMilliseconds > timeoutMs)
					return false;
				Thread.Sleep(20);
			}
			return true;
		}
	}
}
