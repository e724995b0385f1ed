using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace Teltavan.File
{
	/// <summary>
	/// File helpers beside API: open, limits, compare, times, delete.
	/// Paths follow Windows rules: '\' separates, names match in any case.
	/// </summary>
	public static class Ext
	{
		/// <summary>Milliseconds that Open waits for a file that another program holds.</summary>
		public const int OpenBusyLongWait = 60000;

		// ------- Paths -------

		/// <summary>The path as this system reads it: '\' as separator, each existing name in its case on disk.</summary>
		public static string LocalPath(string PathName)
		{
			char Sep = Path.DirectorySeparatorChar;
			if (Sep == '\\' || PathName == null)
				return PathName;
			string p = PathName.Replace('\\', Sep);
			string Dir = p.StartsWith(Sep.ToString()) ? Sep.ToString() : String.Empty;
			string[] Names = p.Split(new char[] { Sep }, StringSplitOptions.RemoveEmptyEntries);
			for (int i = 0; i < Names.Length; i++)
			{
				string Name = Names[i];
				string Full = Dir + Name;
				string Parent = (Dir.Length > 0) ? Dir : ".";
				if (!System.IO.File.Exists(Full) && !Directory.Exists(Full) && Directory.Exists(Parent))
				{
					foreach (string e in Directory.GetFileSystemEntries(Parent))
					{
						if (String.Compare(Path.GetFileName(e), Name, StringComparison.OrdinalIgnoreCase) == 0)
						{
							Full = Dir + Path.GetFileName(e);
							break;
						}
					}
				}
				Dir = (i < Names.Length - 1) ? Full + Sep : Full;
			}
			if (p.EndsWith(Sep.ToString()) && !Dir.EndsWith(Sep.ToString()))
				Dir += Sep;
			return Dir;
		}

		// ------- Open -------

		public static FileStream Open(string PathName, FileMode Mode, FileAccess Access, FileShare Share)
		{
			return Open(PathName, Mode, Access, Share, 4096, FileOptions.None, 0);
		}

		public static FileStream Open(string PathName, FileMode Mode, FileAccess Access, FileShare Share, int BufferSize, FileOptions Options)
		{
			return Open(PathName, Mode, Access, Share, BufferSize, Options, 0);
		}

		/// <summary>Opens a file; while another program holds it, tries again for up to BusyWait milliseconds.</summary>
		public static FileStream Open(string PathName, FileMode Mode, FileAccess Access, FileShare Share, int BufferSize, FileOptions Options, int BusyWait)
		{
			if (PathName == null)
				throw new ArgumentNullException("PathName");
			string p = LocalPath(PathName);
			int Start = Environment.TickCount;
			while (true)
			{
				try
				{
					// Create truncates only once the open succeeded, as Windows does.
					FileStream fs = new FileStream(p, Mode == FileMode.Create ? FileMode.OpenOrCreate : Mode, Access, Share, BufferSize, Options);
					if (Mode == FileMode.Create)
						fs.SetLength(0);
					return fs;
				}
				catch (FileNotFoundException)
				{
					throw new IOException(String.Format("File open error of \"{0}\".\r\nThe system cannot find the file specified.", PathName));
				}
				catch (DirectoryNotFoundException)
				{
					throw new IOException(String.Format("File open error of \"{0}\".\r\nThe system cannot find the path specified.", PathName));
				}
				catch (IOException)
				{
					if (unchecked(Environment.TickCount - Start) >= BusyWait)
						throw;
					Thread.Sleep(100);
				}
			}
		}

		// ------- Limits -------

		public static int LimitFileSizeInt(long Size)
		{
			if (Size < 0 || Size > int.MaxValue)
				throw new IOException("File size too big. Max is 2 GB.");
			return (int)Size;
		}

		public static long LimitFileSizeLong(long Size)
		{
			if (Size < 0)
				throw new IOException("Invalid file size.");
			return Size;
		}

		public static int LimitFileSizeMB(long Size, int MaxMB)
		{
			if (Size < 0 || Size > ((long)MaxMB << 20))
				throw new IOException("File size too big. Max is " + MaxMB + " MB.");
			return (int)Size;
		}

		// ------- Streams -------

		/// <summary>Reads Count bytes; false when the stream ends before.</summary>
		public static bool ReadAll(this Stream s, byte[] Buffer, int Offset, int Count)
		{
			while (Count > 0)
			{
				int n = s.Read(Buffer, Offset, Count);
				if (n <= 0)
					return false;
				Offset += n;
				Count -= n;
			}
			return true;
		}

		/// <summary>True when both streams hold the same bytes, read from their start.</summary>
		public static bool IsEqualStreams(Stream s1, Stream s2)
		{
			if (s1.Length != s2.Length)
				return false;
			s1.Position = 0;
			s2.Position = 0;
			byte[] b1 = new byte[32768];
			byte[] b2 = new byte[32768];
			long Left = s1.Length;
			while (Left > 0)
			{
				int n = (int)Math.Min(Left, b1.Length);
				if (!ReadAll(s1, b1, 0, n) || !ReadAll(s2, b2, 0, n))
					return false;
				for (int i = 0; i < n; i++)
				{
					if (b1[i] != b2[i])
						return false;
				}
				Left -= n;
			}
			return true;
		}

		public static string SizeToString(this double Size)
		{
			string[] Units = { "bytes", "KB", "MB", "GB", "TB" };
			int u = 0;
			while (Math.Abs(Size) >= 1024 && u < Units.Length - 1)
			{
				Size /= 1024;
				u++;
			}
			return Size.ToString(u == 0 ? "0" : "0.00", CultureInfo.InvariantCulture) + " " + Units[u];
		}

		// ------- Code pages -------

		public static int SystemANSICodePage
		{
			get
			{
				int cp = CultureInfo.InstalledUICulture.TextInfo.ANSICodePage;
				return (cp == 0 || cp == 65001) ? 1252 : cp;
			}
		}

		public static int SystemOEMCodePage
		{
			get
			{
				int cp = CultureInfo.InstalledUICulture.TextInfo.OEMCodePage;
				return (cp == 0 || cp == 65001) ? 437 : cp;
			}
		}

		/// <summary>The code page to use: 0 is the system's ANSI code page.</summary>
		public static int CodePageUse(int CodePage)
		{
			return (CodePage == 0) ? SystemANSICodePage : CodePage;
		}

		// ------- Files -------

		/// <summary>Does a folder (AllowDir) or file (AllowFile) exist, hidden or system ones only with AllowHiddenSystem.</summary>
		public static bool Exist(string PathName, bool AllowDir, bool AllowFile, bool AllowHiddenSystem)
		{
			string p = PathName.TrimEnd('\\', '/');
			FindData fd = (p.Length > 0 && p.IndexOfAny(new char[] { '*', '?' }) < 0) ? FindFile.GetFindData(p) : null;
			if (fd == null)
				return false;
			if (!AllowHiddenSystem && (fd.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0)
				return false;
			return ((fd.Attributes & FileAttributes.Directory) != 0) ? AllowDir : AllowFile;
		}

		/// <summary>Sets the file times; a time whose Ticks are 0 is left as it is.</summary>
		public static void SetFileTimeUtc(string PathName, DateTime CreationTimeUtc, DateTime LastAccessTimeUtc, DateTime LastWriteTimeUtc)
		{
			string p = LocalPath(PathName);
			try
			{
				if (CreationTimeUtc.Ticks != 0 && Path.DirectorySeparatorChar == '\\')   // elsewhere no settable creation time
					System.IO.File.SetCreationTimeUtc(p, CreationTimeUtc);
				if (LastAccessTimeUtc.Ticks != 0)
					System.IO.File.SetLastAccessTimeUtc(p, LastAccessTimeUtc);
				if (LastWriteTimeUtc.Ticks != 0)
					System.IO.File.SetLastWriteTimeUtc(p, LastWriteTimeUtc);
			}
			catch (Exception ex)
			{
				throw new IOException(String.Format("File set time error of \"{0}\".\r\n", PathName) + ex.Message, ex);
			}
		}

		public static void WriteAllText(string PathName, string Text, Txt.BomCode Bom, int CodePage)
		{
			using (FileStream fs = Open(PathName, FileMode.Create, FileAccess.Write, FileShare.Read))
			{
				byte[] Preamble = Txt.GetBomPreamble(Bom);
				if (Preamble != null)
					fs.Write(Preamble, 0, Preamble.Length);
				byte[] Bytes = Txt.BomCreateEncoding(Bom, CodePage).GetBytes(Text);
				fs.Write(Bytes, 0, Bytes.Length);
			}
		}

		/// <summary>Deletes a file, read-only or not; with DelayUntilReboot one that can't go now goes at the next start of the system.</summary>
		public static void KillFile(string PathName, FileAttributes Attributes, bool DelayUntilReboot)
		{
			try
			{
				if ((Attributes & FileAttributes.ReadOnly) != 0)
					API.SetFileAttrib(PathName, Attributes & ~FileAttributes.ReadOnly);
				API.DelFile(PathName);
			}
			catch (IOException)
			{
				if (!DelayUntilReboot)
					throw;
				API.RemoveDelayUntilReboot(PathName);
			}
		}

		/// <summary>Removes one empty folder, read-only or not.</summary>
		public static void KillDirTop(string PathName, bool DelayUntilReboot)
		{
			try
			{
				FileAttributes Attributes = API.GetFileAttrib(PathName);
				if ((Attributes & FileAttributes.ReadOnly) != 0)
					API.SetFileAttrib(PathName, Attributes & ~FileAttributes.ReadOnly);
				API.RemoveDir(PathName);
			}
			catch (IOException)
			{
				if (!DelayUntilReboot)
					throw;
				API.RemoveDelayUntilReboot(PathName);
			}
		}

		/// <summary>Removes a folder with all that it holds.</summary>
		public static void KillDirAll(string PathName, bool DelayUntilReboot)
		{
			string Dir = PathName + "\\";
			using (FindFile ff = new FindFile(Dir + "*"))
			{
				foreach (FindData fd in ff)
				{
					if ((fd.Attributes & FileAttributes.Directory) != 0)
						KillDirAll(Dir + fd.Name, DelayUntilReboot);
					else
						KillFile(Dir + fd.Name, fd.Attributes, DelayUntilReboot);
				}
			}
			KillDirTop(PathName, DelayUntilReboot);
		}
	}
}
