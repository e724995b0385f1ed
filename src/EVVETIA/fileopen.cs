/*
 * Opens a file with the program the system associates with it; StartUp accepts exactly one path.
 * CmdExe refuses a path that does not exist or is a folder, and it accepts hidden and system
 * files. It then starts the file through the shell, using its full local path.
 */
using System;
using System.Diagnostics;
using System.IO;
using Teltavan;
using Teltavan.File;

namespace EVVETIA
{
	// fileopen <file>: opens the file with the program that the system associates with it.
	public class fileopen : ICommand
	{
		private string PathName;

		public int CmdExe()
		{
			StartUp();
			if (!Ext.Exist(PathName, false, true, true))
				throw new UserException("Missing file \"" + PathName + "\".");
			ProcessStartInfo psi = new ProcessStartInfo(Path.GetFullPath(Ext.LocalPath(PathName)));
			psi.UseShellExecute = true;
			// The returned Process is disposed at once, so the command does not wait for the
			// program to finish.
			using (Process.Start(psi))
			{
			}
			return 0;
		}

		private void StartUp()
		{
			int ArgNbr = 0, ArgNotSwitchCnt = 0;
			string Arg;

			while ((Arg = Args.GetNext()) != null)
			{
				++ArgNbr;
				// A switch, an empty argument or a second argument all fall through to the error.
				if (Arg.Length > 0 && Arg[0] != '/' && ArgNotSwitchCnt == 0)
				{
					PathName = Arg;
					if (Parse.CheckPathForName(ref PathName, true, true))
					{
						++ArgNotSwitchCnt;
						continue;
					}
				}
				throw new UserException("Error in argument #" + ArgNbr + " \"" + Arg + "\".");
			}
			if (ArgNotSwitchCnt < 1) throw new UserException("Missing arguments.");
		}
	}
}
