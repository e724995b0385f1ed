using System;

namespace Teltavan.Time
{
	/// <summary>
	/// File time comparison at the resolution of a file system.
	/// </summary>
	public static class CS
	{
		public enum FileTimeResolution
		{
			FAT,   // 2 seconds
			UNIX,  // 1 second
			NTFS,  // 100 nanoseconds
		}

		public static readonly DateTime DosMinDateTime = new DateTime(1980, 1, 1, 0, 0, 0, DateTimeKind.Utc);
		public static readonly DateTime DosMaxDateTime = new DateTime(2107, 12, 31, 23, 59, 58, DateTimeKind.Utc);

		/// <summary>
		/// -1 when t1 is older than t2, 0 when both are equal at the resolution, +1 when t1 is newer.
		/// </summary>
		public static int CompareFileTime(DateTime t1, DateTime t2, FileTimeResolution Resolution)
		{
			long Granularity;

			switch (Resolution)
			{
				case FileTimeResolution.FAT:  Granularity = 2 * TimeSpan.TicksPerSecond; break;
				case FileTimeResolution.UNIX: Granularity = TimeSpan.TicksPerSecond; break;
				default:                      Granularity = 1; break;
			}

			long Delta = t1.Ticks - t2.Ticks;
			if (Delta <= -Granularity)
				return -1;
			if (Delta >= Granularity)
				return 1;
			return 0;
		}
	}
}
