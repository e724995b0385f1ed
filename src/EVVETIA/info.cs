/*
 * Prints what the file system reports for one path: full name, size, attributes, three UTC times,
 * and the short name when there is one. StartUp takes exactly one non-switch argument into
 * PathName. CmdExe looks it up with FindFile.GetFindData, and a null result ends in a
 * UserException that names the path.
 */
using System;
using System.Globalization;
using System.IO;
using Teltavan;
using Teltavan.File;

namespace EVVETIA
{
    // info <path>: what the file system holds of one file or folder.
    public class info : ICommand
    {
        private string PathName;

        public int CmdExe()
        {
            StartUp();
            FindData fd = FindFile.GetFindData(PathName);
            if (fd == null) throw new UserException("Missing file \"" + PathName + "\".");
            // The format uses quoted separators and the invariant culture, so the output is the
            // same on every locale. Seven f digits give the full 100 ns tick resolution.
            const string Time = "yyyy'-'MM'-'dd HH':'mm':'ss'.'fffffff";
            // LocalPath turns '\' into this system's separator before GetFullPath resolves the
            // path against the current folder.
            Console.WriteLine("Full name:   " + Path.GetFullPath(Ext.LocalPath(PathName)));
            // The raw byte count comes first, then the short form. For example, 1536 is divided
            // once by 1024 and prints "1536 (1.50 KB)".
            Console.WriteLine("Size:        " + fd.Length + " (" + Ext.SizeToString(fd.Length) + ")");
            Console.WriteLine("Attributes:  " + fd.Attributes);
            Console.WriteLine("Created:     " + fd.CreationTimeUtc.ToString(Time, CultureInfo.InvariantCulture) + " UTC");
            Console.WriteLine("Last write:  " + fd.LastWriteTimeUtc.ToString(Time, CultureInfo.InvariantCulture) + " UTC");
            Console.WriteLine("Last access: " + fd.LastAccessTimeUtc.ToString(Time, CultureInfo.InvariantCulture) + " UTC");
            // This line appears only when the find data carries a short name.
            if (fd.ShortFileName != null)
                Console.WriteLine("Short name:  " + fd.ShortFileName);
            return 0;
        }

        private void StartUp()          // parse command line arguments
        {
            int ArgNbr = 0; int ArgNotSwitchCnt = 0;

            string Arg;
            while ((Arg = Args.GetNext()) != null)      // for each command line argument
            {
                ++ArgNbr;
                if (Arg.Length > 0)
                {
                    // info has no switches, so any argument starting with '/' is rejected.
                    if (Arg[0] == '/') goto ERROR_ARG;    // switch

                    if (ArgNotSwitchCnt == 0)
                    {
                        PathName = Arg;
                        // CheckPathForName takes PathName by ref and may change it before it is
                        // used.
                        if (!Parse.CheckPathForName(ref PathName, true, true)) goto ERROR_ARG;
                    }
                    else goto ERROR_ARG;

                    ++ArgNotSwitchCnt;
                    continue;
                }
                // An empty argument also reaches this point, because it skips the block above.
                ERROR_ARG:
                throw new UserException("Error in argument #" + ArgNbr + " \"" + Arg + "\".");
            }
            if (ArgNotSwitchCnt < 1) throw new UserException("Missing arguments.");
        }
    }
}
