/*
 * Prints the current date and time once, in a format and culture taken from the command line.
 * CmdExe first calls StartUp, which reads every argument through Args.GetNext and fills
 * DateFormat, CultInfo, UseZone and TickZone. Only after that is the time read, shifted to the
 * requested offset and formatted.
 */
using System;
using System.Globalization;
using Teltavan;

namespace EVVETIA
{
    // datetime <format> [/C<culture>] [/Z<hours>]: prints the current date and time.
    public class datetime : ICommand
    {
        private string DateFormat;
        private CultureInfo CultInfo;
        private bool UseZone;
        private long TickZone;

        public int CmdExe()
        {
            StartUp();
            DateTimeOffset Now = DateTimeOffset.Now;
            // With UseZone set, an offset of 0 gives UTC. Any other offset shows the same instant
            // at that offset, so /Z5.5 shows the time at UTC+05:30.
            if (UseZone)
                Now = (TickZone == 0) ? Now.ToUniversalTime() : Now.ToOffset(new TimeSpan(TickZone));
            // Formatting Now.DateTime drops the offset, so the output shows only the wall-clock
            // time at the chosen offset.
            Console.WriteLine(Now.DateTime.ToString(DateFormat, CultInfo));
            return 0;
        }

        private void StartUp()          // parse command line arguments
        {
            int ArgNbr = 0; int ArgNotSwitchCnt = 0;
            string Separator = null;
            double Zone;

            string Arg;
            while ((Arg = Args.GetNext()) != null)      // for each command line argument
            {
                ++ArgNbr;
                if (Arg.Length > 0)
                {
                    if (Arg[0] == '/')      // switch
                    {
                        if (Arg.Length < 2) goto ERROR_ARG;
                        switch (Char.ToUpperInvariant(Arg[1]))
                        {
                            case 'C':
                                Separator = Arg.Substring(2);
                                continue;
                            case 'Z':
                                // NaN is checked on its own because every comparison with NaN is
                                // false, so it would pass the -14 to 14 range test.
                                if (!Double.TryParse(Arg.Substring(2), NumberStyles.Float, CultureInfo.InvariantCulture, out Zone)
                                    || Double.IsNaN(Zone) || Double.IsInfinity(Zone) || Zone < -14 || Zone > 14) goto ERROR_ARG;
                                // Hours become whole minutes and then ticks: 5.5 hours gives 330
                                // minutes, and 330 × 600000000 gives 198000000000 ticks.
                                TickZone = Convert.ToInt64(Math.Round(Zone * 60)) * TimeSpan.TicksPerMinute;
                                UseZone = true;
                                continue;
                        }
                        goto ERROR_ARG;
                    }

                    // Only one positional argument is allowed; a second one goes to ERROR_ARG.
                    if (ArgNotSwitchCnt == 0)
                    {
                        DateFormat = Str.StringUnescapeNumberSign(Arg);
                        // The short names C0, L0 and H0 are matched after unescaping and replaced
                        // by fixed patterns. Any other text is used as a custom format string as
                        // it stands.
                        switch (DateFormat)
                        {
                            case "C0": DateFormat = "yyyyMMddHHmmss"; break;
                            case "L0": DateFormat = "yyyy'-'MM'-'dd HH':'mm':'ss"; break;
                            case "H0": DateFormat = "yyyy'-'MM'-'dd HH':'mm':'ss'.'fffffff"; break;
                        }
                    }
                    else goto ERROR_ARG;

                    ++ArgNotSwitchCnt;
                    continue;
                }
                // Reached by goto from a bad switch or a second positional argument, and by
                // fall-through from an empty argument, which skips the whole block above. ArgNbr
                // counts from 1.
                ERROR_ARG:
                throw new UserException("Error in argument #" + ArgNbr + " \"" + Arg + "\".");
            }
            if (ArgNotSwitchCnt < 1) throw new UserException("Missing arguments.");
            // The culture is built once, after all arguments are read, so the last /C given is the
            // one used.
            CultInfo = Format.CreateCulture(Separator);
        }
    }
}
