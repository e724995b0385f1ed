/*
 * Shows an optional message on the console, waits for a key press while optionally playing the
 * system asterisk sound at a fixed interval, and then erases the message. StartUp reads the
 * interval and message, CmdExe prints the text, PausePrompt polls the keyboard, and CmdExe clears
 * the text afterwards.
 */
using System;
using System.Media;
using System.Threading;
using Diag = System.Diagnostics;

namespace EVVETIA
{
    public class msgbeep : ICommand
    {
        long TickBeepTime;
        int nLenMsg;
        string szMessage;
        string szBack;
        string szSpace;

        public int CmdExe()
        {
            EVVETIA.PowerStateNormal();
            StartUp();
            Keyb.Flush();
            if (nLenMsg > 0)
            {
                // Erasing writes backspaces, then spaces, then backspaces; a 4-character message
                // gets four of each, which leaves the cursor where the message began.
                szBack = new string('\b', nLenMsg);
                szSpace = new string(' ', nLenMsg);
                Console.Write(szMessage);
            }
            PausePrompt();
            if (nLenMsg > 0)
            {
                Console.Write(szBack);
                Console.Write(szSpace);
                Console.Write(szBack);
            }
            return 0;
        }

        private void PausePrompt()
        {
            long ls, lc;
            ls = Diag.Stopwatch.GetTimestamp();
            // Polls instead of blocking, and Sleep(0) yields the time slice between checks.
            while (!(Keyb.GetIsAny()))
            {
                // An interval of 0 turns beeping off.
                if(TickBeepTime > 0)
                {
                    // Beeps each time more than TickBeepTime ticks have passed since the last beep
                    // or since the wait began.
                    if ((lc = Diag.Stopwatch.GetTimestamp()) - ls > TickBeepTime)
                    {
                        ls = lc;
                        SystemSounds.Asterisk.Play();
                    }
                }
                Thread.Sleep(0);
            }
        }

        private void StartUp()
        {
            int nArgs, nCntArgs;
            string szArg;
            int nLenArg;
            int nTmp;

            nArgs = 0;
            nCntArgs = 0;

            nLenMsg = 0;
            while ((szArg = EVVETIA.Args.GetNext()) != null)
            {
                nArgs++;
                nLenArg = szArg.Length;
                if (nLenArg <= 0 || szArg[0] == '/')
                    goto InvlArg;
                switch (nCntArgs)
                {
                    case 0: // Beep interval in seconds.
                        if (!Format.Int32TryParseArgOptHex(szArg, out nTmp)
                            || nTmp < 0 || nTmp > 3600)
                            goto InvlArg;
                        // Converts seconds to Stopwatch ticks, e.g. 5 seconds gives 5 *
                        // Stopwatch.Frequency.
                        TickBeepTime = Convert.ToInt64(nTmp) * Diag.Stopwatch.Frequency;
                        break;
                    case 1: // Message.
                        szMessage = szArg;
                        nLenMsg = nLenArg;
                        break;
                    default:
                        goto InvlArg;
                }
                nCntArgs++;
                continue;
            InvlArg:
                szArg = "Error in argument #" + nArgs + " \"" + szArg + "\".";
                throw new Teltavan.UserException(szArg);
            }
            // The interval is required and the message is optional; a third argument is rejected
            // above.
            if (nCntArgs < 1)
            {
                szArg = "Missing arguments.";
                throw new Teltavan.UserException(szArg);
            }
            return;
        }

    }

}
