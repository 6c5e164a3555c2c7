using System;
using System.Windows.Threading;

namespace IXMELIX
{
	static class Delayed
	{
		/// <summary>
		/// Runs action once on the current (UI) thread after ms milliseconds.
		/// </summary>
		public static void Call(int ms, Action action)
		{
			DispatcherTimer timer = new DispatcherTimer();
			timer.Interval = TimeSpan.FromMilliseconds(ms);
			timer.Tick += (sender, e) =>
			{
				timer.Stop();
				action();
			};
			timer.Start();
		}
	}
}
