/*
 * Measures elapsed wall-clock time between separate runs of the command, using a marker file's
 * last write time as the start mark. StartUp reads the mode, the file path, an optional limit and
 * the quiet flag from Args, and Run then acts on them. "start" rewrites the file. "time" and
 * "stop" compare the current UTC time with the file's UTC write time, and "stop" also deletes the
 * file. CmdExe returns 1 only when the elapsed time is greater than the limit in seconds,
 * otherwise 0.
 */
using System;
using Teltavan;
using Teltavan.File;

namespace EVVETIA
{
    public class stopwatch : ICommand
    {
        private enum EnumMode { Start, Stop, Time };
        private EnumMode ArgMode;
        private string ArgFile;
        /// <summary>
        /// Limit compared with the elapsed time. It stays at TimeSpan.MaxValue when no third
        /// argument is given, so the comparison in Run cannot succeed and the result is 0.
        /// </summary>
        private TimeSpan tsTime;
        private bool OptQ;

        public int CmdExe()
        {
            StartUp();
            return Run();
        }

        private int Run()
        {
            if (ArgMode == EnumMode.Start)
            {
                // Rewriting the file refreshes its last write time, which is the only start mark
                // read later; the file's content is never read back.
                Ext.WriteAllText(ArgFile, "stopwatch", Txt.BomCode.None, 0);
                if (!OptQ) Console.WriteLine("Start");
            }
            else
            {
                DateTime ts = DateTime.UtcNow;
                FindData fd = FindFile.GetFindData(ArgFile);
                if (fd == null) throw new UserException("Missing file \"" + ArgFile + "\".");

                // Example: file written at 10:00:00 UTC and now 10:01:30 UTC gives an elapsed time
                // of 00:01:30; with a limit of 60 it is greater and Run returns 1.
                TimeSpan tsElapsed = ts.Subtract(fd.LastWriteTimeUtc);
                if (!OptQ) Console.WriteLine("Time = " + tsElapsed.ToString());

                if (ArgMode == EnumMode.Stop)
                {
                    if (!OptQ) Console.WriteLine("Stop");
                    // After stop the marker is gone, so a later time or stop throws "Missing file"
                    // until start runs again.
                    API.DelFile(ArgFile);
                }

                // The check also runs for stop, after the file was deleted, so stop both ends the
                // interval and tests it.
                if (tsElapsed > tsTime)
                {
                    if (!OptQ) Console.WriteLine("Time " + tsElapsed.ToString() + " > Compare " + tsTime.ToString());
                    return 1;
                }
            }

            return 0;
        }

        private void StartUp()      // parse command line arguments
        {
            int ArgNbr = 0; int ArgNotSwitchCnt = 0;
            OptQ = false;
            tsTime = TimeSpan.MaxValue;

            string Arg;
            while ((Arg = Args.GetNext()) != null)      // for each command line argument
            {
                ++ArgNbr;
                int sl = Arg.Length;
                if (sl > 0)
                {
                    if (Arg[0] == '/')          // switch
                    {
                        // A switch must be exactly two characters; subtracting 2 also makes a lone
                        // "/" fail before Arg[1] is read.
                        sl -= 2;
                        if (sl != 0) goto ERROR_OPT;

                        switch (char.ToUpperInvariant(Arg[1]))
                        {
                            case 'Q': OptQ = true; break;
                            default: goto ERROR_OPT;
                        }
                        continue;
                    }

                    // Positional order: mode word (any case), marker path, then the optional limit
                    // in whole seconds.
                    if (ArgNotSwitchCnt == 0)
                    {
                        switch (Arg.ToUpperInvariant())
                        {
                            case "START": ArgMode = EnumMode.Start; break;
                            case "STOP": ArgMode = EnumMode.Stop; break;
                            case "TIME": ArgMode = EnumMode.Time; break;
                            default: goto ERROR_ARG;
                        }
                    }
                    else if (ArgNotSwitchCnt == 1)
                    {
                        ArgFile = Arg;
                        if (!Parse.CheckPathForName(ref ArgFile, true, true)) goto ERROR_ARG;
                    }
                    else if (ArgNotSwitchCnt == 2)
                    {
                        int Value;
                        if (!Format.Int32TryParseArgOptHex(Arg, out Value)) goto ERROR_ARG;
                        // The value counts seconds, e.g. 90 becomes 00:01:30.
                        try { tsTime = new TimeSpan(0, 0, 0, Value); }
                        catch { goto ERROR_ARG; }
                    }
                    else goto ERROR_ARG;

                    ++ArgNotSwitchCnt;
                    continue;
                }
                // An empty argument skips the block above and lands here as an error.
                ERROR_ARG:
                throw new UserException("Error in argument #" + ArgNbr + " \"" + Arg + "\".");
                ERROR_OPT:
                throw new UserException("Error in argument #" + ArgNbr + " \"" + Arg + "\".");
            }
            // Mode and file are required; the limit may be left out.
            if (ArgNotSwitchCnt < 2) throw new UserException("Missing arguments.");
        }
    }
}
