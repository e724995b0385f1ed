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
		}

		private const uint ES_CONTINUOUS      = 0x80000000;
		private const uint ES_SYSTEM_REQUIRED = 0x00000001;

		[DllImport("kernel32.dll", ExactSpelling = true)]
		private static extern uint SetThreadExecutionState(uint esFlags);

		public static void RequestBegin(Resource Res)
		{
			SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED);
		}

		public static void RequestEndAll(Resource Res)
		{
			SetThreadExecutionState(ES_CONTINUOUS);
		}
	}
}
