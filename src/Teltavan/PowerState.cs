using System;
using System.Runtime.InteropServices;

namespace Teltavan
{
	/// <summary>
	/// Keeps the system from going to sleep while a command runs.
	/// </summary>
	public static class PowerState
	{
		public enum Resource
		{
			System,
			Display,
		}

		private const uint ES_CONTINUOUS       = 0x80000000;
		private const uint ES_SYSTEM_REQUIRED  = 0x00000001;
		private const uint ES_DISPLAY_REQUIRED = 0x00000002;

		[DllImport("kernel32.dll", ExactSpelling = true)]
		private static extern uint SetThreadExecutionState(uint esFlags);

		private static uint Requests;

		public static void RequestBegin(Resource Res)
		{
			Requests |= (Res == Resource.Display) ? ES_DISPLAY_REQUIRED : ES_SYSTEM_REQUIRED;
			Set();
		}

		public static void RequestEndAll(Resource Res)
		{
			Requests &= ~((Res == Resource.Display) ? ES_DISPLAY_REQUIRED : ES_SYSTEM_REQUIRED);
			Set();
		}

		// Never throws: the state is only a wish to the system.
		private static void Set()
		{
			try
			{
				SetThreadExecutionState(ES_CONTINUOUS | Requests);
			}
			catch (Exception)
			{
			}
		}
	}
}
