/*
 * Lists the files that match a mask in one folder, except the newest ones, and with /X also
 * deletes what it lists. StartUp first reads every argument from Args into the fields. CmdExe then
 * gets the matches sorted by last write time, newest first, and works through the list starting at
 * index KeepCount.
 */
using System;
using System.Collections.Generic;
using Teltavan;
using Teltavan.File;

namespace EVVETIA
{
    // delexcess <dir\mask> <count> [/X]: keeps the newest files, lists (and deletes) the older ones.
    public class delexcess : ICommand
    {
        private string PathDir;
        private string PathMask;
        private int KeepCount;
        private bool OptX;

        public int CmdExe()
        {
            StartUp();
            // The comparer compares b to a, so the list runs in descending time order with the
            // newest file at index 0.
            List<FindData> Files = FindFile.Dir(PathDir, PathMask, false, true, false,
                new MakeComparer<FindData>((a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc)));
            // Example: with KeepCount 2 and five matches, indices 2 to 4 are handled, which are
            // the three oldest; with KeepCount 0 every match is handled.
            for (int i = KeepCount; i < Files.Count; i++)
            {
                // The name is appended to PathDir as it stands, with no separator added here.
                string fn = PathDir + Files[i].Name;
                Console.WriteLine(fn);
                // Without /X the command only prints names. The attributes from the search go to
                // KillFile so that it can clear read-only before deleting.
                if (OptX)
                    Ext.KillFile(fn, Files[i].Attributes, false);
            }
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
                    if (Arg[0] == '/')      // switch
                    {
                        // Only "/X" in either case is accepted; any other switch is an argument
                        // error.
                        if (Arg.Length == 2 && Char.ToUpperInvariant(Arg[1]) == 'X')
                        {
                            OptX = true;
                            continue;
                        }
                        goto ERROR_ARG;
                    }

                    // The first non-switch argument is dir\mask, the second is the count, and a
                    // third is an error.
                    if (ArgNotSwitchCnt == 0)
                    {
                        if (!Parse.SplitPathForDir(Arg, out PathDir, out PathMask, true, true)) goto ERROR_ARG;
                    }
                    else if (ArgNotSwitchCnt == 1)
                    {
                        if (!Format.Int32TryParseArgOptHex(Arg, out KeepCount) || KeepCount < 0) goto ERROR_ARG;
                    }
                    else goto ERROR_ARG;

                    ++ArgNotSwitchCnt;
                    continue;
                }
                // Reached by goto and also by an empty argument, since an empty argument skips the
                // block above.
                ERROR_ARG:
                throw new UserException("Error in argument #" + ArgNbr + " \"" + Arg + "\".");
            }
            // Both dir\mask and the count must be given; /X alone is not enough.
            if (ArgNotSwitchCnt < 2) throw new UserException("Missing arguments.");
        }
    }
}
