using System;

namespace Teltavan
{
	/// <summary>
	/// An error that the user made: its message is shown as it is.
	/// </summary>
	public class UserException : Exception
	{
		public UserException(string Message) : base(Message)
		{
		}
	}

	/// <summary>
	/// An error that cannot happen unless the program itself is wrong.
	/// </summary>
	public class InternalException : Exception
	{
		public InternalException() : base("Internal error.")
		{
		}

		public InternalException(string Message) : base(Message)
		{
		}
	}
}
