/*
 * Returns a number given on the command line as the command's result, so a script can set a chosen
 * exit level. StartUp accepts exactly one non-switch argument, parses it with
 * Format.Int32TryParseArgOptHex into ErrorLevel, and CmdExe returns that field.
 */
using Teltavan;
using Teltavan.File;

namespace EVVETIA
{
    public class test : ICommand
    {
        private int ErrorLevel;

        public int CmdExe()
        {
            StartUp();
            return ErrorLevel;
        }


        private void StartUp()          // parse command line arguments
        {
            int ArgNbr = 0; int ArgNotSwitchCnt = 0;

            string Arg;
            while ((Arg = Args.GetNext()) != null)      // for each command line argument
            {
                ++ArgNbr;
                int sl = Arg.Length;
                if (sl > 0)
                {
                    // Every switch is rejected, and an empty argument falls through to ERROR_ARG
                    // as well.
                    if (Arg[0] == '/') goto ERROR_ARG;    // switch


                    // A second positional argument goes to ERROR_ARG, so only one value is
                    // accepted.
                    if (ArgNotSwitchCnt == 0)
                    {
                        if (!Format.Int32TryParseArgOptHex(Arg, out ErrorLevel)) goto ERROR_ARG;
                    }
                    else goto ERROR_ARG;

                    ++ArgNotSwitchCnt;
                    continue;
                }
                ERROR_ARG:
                throw new UserException("Error in argument #" + ArgNbr + " \"" + Arg + "\".");
            }
            if (ArgNotSwitchCnt < 1) throw new UserException("Missing arguments.");
        }
    }
}
