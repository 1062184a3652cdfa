namespace TimerHWSim
{
	using System;
	using System.Runtime.InteropServices;
	using System.Timers;

	/// <summary>
	/// Drives the firmware tick handler either from a 30 ms one-shot timer or by explicit test
	/// calls, both under the firmware interrupt lock.
	/// </summary>
	public class TimerHW : IDisposable
	{
		private static Timer tickTimer;
		public TimerHW()
		{
			tickTimer = new Timer(30.0);
			tickTimer.Elapsed += OnTimedEvent;
			tickTimer.AutoReset = false;
		}

		private void disposeTimer()
		{
			if (tickTimer != null)
			{
				tickTimer.Dispose();
			}
		}

		public static void TimerHWEnable()
		{
			tickTimer.Enabled = true;
		}

		public static void AdvanceTicks(int ticksToAdvance)
		{
			Module1.disable_interrupts();
			// Counts ticksToAdvance down to zero; zero or negative input reports no ticks.
			while (0 < ticksToAdvance)
			{
				Module1.TimerHwTickReportFunc();
				ticksToAdvance -= 1;
			}
			Module1.enable_interrupts();
		}

		private static void OnTimedEvent(object source, ElapsedEventArgs e)
		{
			Module1.disable_interrupts();

			// Each timer expiry reports three ticks, not one.
			uint ticks = 3;
			do
			{
				Module1.TimerHwTickReportFunc();
				ticks = ticks - 1;
			} while (ticks > 0);

			// Rearmed by hand because AutoReset is false, so the next expiry cannot overlap this
			// one; after the lock is released, as a disposed timer throws here.
			Module1.enable_interrupts();
			tickTimer.Start();
		}

		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				disposeTimer();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
