using System;
using System.Threading;

namespace Teltavan.Win32
{
	/// <summary>
	/// A thread pool timer that starts disabled; TT.Change switches it on and off.
	/// </summary>
	public class ThreadTimer : IDisposable
	{
		public Timer TT;

		public ThreadTimer(TimerCallback Callback)
		{
			TT = new Timer(Callback, null, Timeout.Infinite, Timeout.Infinite);
		}

		public void Dispose()
		{
			using (ManualResetEvent Done = new ManualResetEvent(false))
			{
				if (TT.Dispose(Done))
					Done.WaitOne();
			}
		}
	}
}
