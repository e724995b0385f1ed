/*
 * Wraps a set of CE flags, as SerialStream.GetComErr collects them, and gives each line error as a
 * bool property.
 */
using Teltavan.Serial;

namespace Teltavan.File
{
	public static partial class API
	{
		/// <summary>The line errors of a serial port since they were cleared.</summary>
		public struct CommErr
		{
			public CE Errors;

			public CommErr(CE Errors)
			{
				this.Errors = Errors;
			}

			/// <summary>
			/// True for any set flag, including flags that have no property of their own.
			/// </summary>
			public bool IsAnyError { get { return Errors != 0; } }
			public bool RxOver     { get { return (Errors & CE.RxOver) != 0; } }
			public bool Overrun    { get { return (Errors & CE.Overrun) != 0; } }
			public bool RxParity   { get { return (Errors & CE.RxParity) != 0; } }
			public bool Frame      { get { return (Errors & CE.Frame) != 0; } }
			public bool Break      { get { return (Errors & CE.Break) != 0; } }
		}
	}
}
