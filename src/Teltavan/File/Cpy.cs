/*
 * Copies one file through a buffer that the caller owns, then gives the copy the source's last
 * write time and attributes. AsynchronousFileIO holds that buffer and an Abort flag that another
 * thread may set. CopyFile checks the flag after each read.
 */
using System;
using System.IO;

namespace Teltavan.File
{
	/// <summary>
	/// File copy that keeps the last write time, and can be aborted from another thread.
	/// </summary>
	public static class Cpy
	{
		/// <summary>The buffers of a copy: NumBuffers blocks of 64 KB.</summary>
		public class AsynchronousFileIO : IDisposable
		{
			/// <summary>
			/// The flag is volatile so that a write from another thread is seen by the copy loop.
			/// </summary>
			public volatile bool Abort;
			internal byte[] Buffer;

			public AsynchronousFileIO(int NumBuffers)
			{
				// Example: NumBuffers 4 gives a 262144-byte buffer, which each Read call tries to
				// fill in one go.
				Buffer = new byte[NumBuffers * 65536];
			}

			public void Dispose()
			{
				Buffer = null;
			}
		}

		public static void CopyFile(string PathSrc, string PathDst, bool FailIfExists, AsynchronousFileIO AsyncFileIO)
		{
			string Src = Ext.LocalPath(PathSrc);
			string Dst = Ext.LocalPath(PathDst);
			// The existence check runs only with FailIfExists. Otherwise the target is opened with
			// FileMode.Create, and Ext.Open then truncates an existing file.
			if (FailIfExists && (System.IO.File.Exists(Dst) || Directory.Exists(Dst)))
				throw new IOException(String.Format("The file \"{0}\" exists.", PathDst));
			DateTime LastWriteTimeUtc;
			FileAttributes Attributes;
			// A buffer size of 1 keeps FileStream from adding its own buffer, so data goes
			// straight through AsyncFileIO.Buffer.
			using (FileStream fSrc = Ext.Open(PathSrc, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.SequentialScan))
			{
				using (FileStream fDst = Ext.Open(PathDst, FileMode.Create, FileAccess.Write, FileShare.None, 1, FileOptions.SequentialScan))
				{
					int n;
					while ((n = fSrc.Read(AsyncFileIO.Buffer, 0, AsyncFileIO.Buffer.Length)) > 0)
					{
						// Abort is tested after a read and before the write, so on abort the block
						// just read is not written and the target keeps what was written so far.
						if (AsyncFileIO.Abort)
							throw new IOException("File copy aborted.");
						fDst.Write(AsyncFileIO.Buffer, 0, n);
					}
				}
				LastWriteTimeUtc = System.IO.File.GetLastWriteTimeUtc(Src);
				Attributes = System.IO.File.GetAttributes(Src);
			}
			// The time is set only after both streams are closed, because writing to the
			// destination would change its last write time.
			System.IO.File.SetLastWriteTimeUtc(Dst, LastWriteTimeUtc);
			System.IO.File.SetAttributes(Dst, Attributes);
		}
	}
}
