// filetest.cs
//
// 29jan23

using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using Teltavan.File;
using static Teltavan.Rand;

namespace EVVETIA
{
	/// <summary>
	/// Writes a file filled with random data and reports its size, write time and write speed.
	/// Without a size argument it writes for a limited time, pauses, reads the file back, reports
	/// read time and speed, and then deletes the file.
	/// </summary>
	public class filetest : ICommand
	{
		/// <summary>
		/// Every write and every read moves exactly one whole buffer, so the file size is always
		/// the block count times 262144 bytes.
		/// </summary>
		const int	BufferSize	=	1024 * 256;
		/// <summary>
		/// This value is the minimum number of blocks in timed mode, and also the number of blocks
		/// per size unit. A size argument of 10 gives 40 blocks, which is 10485760 bytes, so each
		/// unit is 1 MiB.
		/// </summary>
		const int	BlockMin	=	4;
		/// <summary>
		/// This caps timed mode at 2^25 blocks of 2^18 bytes, which is 2^43 bytes.
		/// </summary>
		const int	BlockMax	=	33554432;

		const string	Writing		= "Writing...";
		const string	Waiting		= "Waiting...";
		const string	Reading		= "Reading...";

		string	PathArg;
		/// <summary>
		/// A value of -1 (set in StartUp) means no size was given, which selects timed
		/// write-and-read mode.
		/// </summary>
		int		ArgSize;
		/// <summary>
		/// A value of 0 means a single file is written at PathArg itself.
		/// </summary>
		int		ArgNum;
		byte[]	FileBuffer;
		/// <summary>
		/// When this is true, progress messages are skipped, because ClearMessage erases them with
		/// backspaces, which only makes sense on a live console.
		/// </summary>
		bool	OutputRedirected;

		public int CmdExe()
		{
			StartUp();
			Initialize();

			if (ArgNum <= 0)
				CreateFile(PathArg);
			else
				NumFiles();

			return 0;
		}

		void Initialize()
		{
			OutputRedirected = false;
			try
			{
				// If setting cursor visibility throws, output is treated as redirected. Setting it
				// back to true leaves the cursor visible.
				Console.CursorVisible = false;
				Console.CursorVisible = true;
			}
			catch
			{
				OutputRedirected = true;
			}

			// The buffer is filled with random bytes once and reused for every write, and it also
			// serves as the read target.
			FileBuffer = new byte[BufferSize];

			Rand32	RR;

			RR = new Rand32();
			RR.NextBytes(FileBuffer);
		}

		void NumFiles()
		{
		int		I;
		string	DecStr, FmtStr, FileName;
		string	NameBase, NameExt;

			DecStr	= ArgNum.ToString();
			// Numbers are zero-padded to the digit count of ArgNum. For example, 120 files gives
			// "D3", so the names carry 001 through 120.
			FmtStr	= "D" + DecStr.Length;
			Teltavan.Str.SplitFileName(PathArg, out NameBase, out NameExt);
			for (I = 1; I <= ArgNum; I++)
			{
				DecStr	= I.ToString(FmtStr);
				FileName = NameBase + DecStr + NameExt;
				CreateFile(FileName);
			}
		}

		void CreateFile(string FilePath)
		{
		FileStream	FS;
		int			I, Count, BlockCount;
		long		TickBegin, TickDelta, TickMax, TickMaxWrite;
		double		TimeDelta, FileSize, XferRate;

			Console.WriteLine("Test file   = " + FilePath);

			FS = null;
			try
			{
				FS = Ext.Open(FilePath,
						FileMode.Create, FileAccess.Write, FileShare.None,
						256, FileOptions.SequentialScan);

				if (!OutputRedirected)
					Console.Write(Writing);

				BlockCount = 0;
				// Used only in fixed mode, where ArgSize is at least 1.
				Count = ArgSize * BlockMin;
				// Both limits are in Stopwatch ticks. The write stops at 120 s once BlockMin
				// blocks exist, and at 600 s regardless.
				TickMaxWrite = (long) (120 /*sec*/) * Stopwatch.Frequency;
				TickMax = (long) (600 /*sec*/) * Stopwatch.Frequency;
				TickDelta = 0;

				if (ArgSize <= 0)
				{
					try
					{
						TickBegin = Stopwatch.GetTimestamp();

						/* write until timeout or max blocks reached */
						do
						{
							FS.Write(FileBuffer, 0, BufferSize);
							TickDelta = Stopwatch.GetTimestamp() - TickBegin;
							BlockCount++;
						}
						// On a device so slow that 4 blocks take longer than 120 s, writing
						// continues past 120 s until the fourth block is written or 600 s have
						// passed.
						while (BlockCount < BlockMax
								&& TickDelta < TickMax
								&& (BlockCount < BlockMin || TickDelta < TickMaxWrite));
					}
					catch
					{
						// An error such as a full disk ends the write phase once at least one
						// block has succeeded. BlockCount and TickDelta then still describe the
						// last successful write, so the reported figures stay consistent.
						if (BlockCount == 0)
							throw;	//punt
						//ignore errors after some success
					}
				}
				else
				{
					TickBegin = Stopwatch.GetTimestamp();
					I = BlockCount = Count;

					/* write a fixed amount */
					while ((Count--) > 0)
						FS.Write(FileBuffer, 0, BufferSize);

					// The delta is taken before Close, so closing the file is not counted in the
					// write time.
					TickDelta = Stopwatch.GetTimestamp() - TickBegin;
				}

				FS.Close();
				// Setting this to null keeps the finally block from closing the stream a second
				// time.
				FS = null;

				if (!OutputRedirected)
					ClearMessage(Writing.Length);

				FileSize	= (double) BlockCount * BufferSize;
				Console.WriteLine("File size   = " + FileSize.SizeToString());

				TimeDelta = (double) TickDelta / (double) Stopwatch.Frequency;
				Console.WriteLine("Write time  = " + TimeDelta.ToString("F3", CultureInfo.InvariantCulture) + " s");

				// This avoids dividing by zero when the timer shows no elapsed ticks.
				if (TimeDelta == 0)
					TimeDelta = 0.00001;
				XferRate = FileSize / TimeDelta;
				Console.WriteLine("Write speed = " + XferRate.SizeToString() + "/s");

				// Only timed mode reads the file back and deletes it; fixed-size files are left on
				// disk.
				if (ArgSize <= 0)
				{
					if (!OutputRedirected)
						Console.Write(Waiting);
					Thread.Sleep(60000);	//wait 60 sec
					if (!OutputRedirected)
						ClearMessage(Waiting.Length);

					FS = Ext.Open(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
					if (!OutputRedirected)
						Console.Write(Reading);

					TickBegin = Stopwatch.GetTimestamp();

					// The same number of blocks that were written are read back. A false result
					// from ReadAll is treated as the file being shorter than expected.
					for (I = 0; I < BlockCount; I++)
					{
						if (!FS.ReadAll(FileBuffer, 0, FileBuffer.Length))
							throw new EndOfStreamException("Unexpected end of file.");
					}

					FS.Close();
					FS = null;

					if (!OutputRedirected)
						ClearMessage(Reading.Length);

					// Here the delta is taken after Close, so the read time includes closing the
					// file.
					TickDelta = Stopwatch.GetTimestamp() - TickBegin;

					API.DelFile(FilePath);

					TimeDelta = (double) TickDelta / (double) Stopwatch.Frequency;
					Console.WriteLine("Read time   = " + TimeDelta.ToString("F3", CultureInfo.InvariantCulture) + " s");

					if (TimeDelta == 0)
						TimeDelta = 0.00001;
					XferRate = FileSize / TimeDelta;
					Console.WriteLine("Read speed  = " + XferRate.SizeToString() + "/s");
				}
			}
			finally
			{
				if (FS != null)
					FS.Close();
			}
		}

		/// <summary>
		/// Moves back over the message, overwrites it with spaces and moves back again. The next
		/// output then starts where the message began.
		/// </summary>
		void ClearMessage(int Len)
		{
		string	Back, Blank;

			Back = new string('\x0008', Len);
			Blank = new string(' ', Len);

			Console.Write(Back);
			Console.Write(Blank);
			Console.Write(Back);
		}

		void StartUp()
		{
		int		ArgIndex, ArgCount;
		string	Arg;
		int		X;

			ArgIndex	= 0;
			ArgCount	= 0;
			ArgSize		= -1;
			ArgNum		= 0;

			while ((Arg = Args.GetNext()) != null)
			{
				ArgIndex++;

				X = Arg.Length;
				if (X <= 0)
					goto ArgError;
				// This command takes no switches, so any argument starting with '/' is rejected.
				if (Arg[0] == '/')
					goto ArgError;

				// Arguments are positional: a path, then an optional size in MiB units (1 to
				// 8388608), then an optional file count (1 to 1000000).
				switch (ArgCount)
				{
					case 0:
						PathArg = Arg;
						if (!Parse.CheckPathForName(ref PathArg, true, true))
							goto ArgError;
						break;
					case 1:
						if (!Format.Int32TryParseArgOptHex(Arg, out ArgSize))
							goto ArgError;
						if (ArgSize < 1 || ArgSize > 8 * 1024 * 1024)
							goto ArgError;
						break;
					case 2:
						if (!Format.Int32TryParseArgOptHex(Arg, out ArgNum))
							goto ArgError;
						if (ArgNum < 1 || ArgNum > 1 * 1000 * 1000)
							goto ArgError;
						break;
					default:
						goto ArgError;
				}
				ArgCount++;
				continue;

ArgError:
				throw new Teltavan.UserException("Error in argument #" + ArgIndex + " \"" + Arg + "\".");
			}

			// Only the path is required.
			if (ArgCount < 1)
				throw new Teltavan.UserException("Missing arguments.");
		}
	}
}
