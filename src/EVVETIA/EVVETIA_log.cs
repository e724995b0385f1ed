/*
 * Appends one line, a timestamp followed by the given text, to a log file. StartUp reads the
 * arguments into LogPath, Text, the zone fields and MaxSize, and CmdExe then builds the line. The
 * file is opened for reading and writing with no sharing, and the open is retried for up to
 * Ext.OpenBusyLongWait milliseconds while another program holds it. The encoding call receives
 * UTF-8 and the system ANSI code page, and MaxSize is passed along with them.
 */
using System;
using System.Globalization;
using System.IO;
using Teltavan;
using Teltavan.File;

namespace EVVETIA
  {
  // log <logfile> <text> [/Z<hours>] [/S<KB>]: appends one stamped line to a log file.
  public class log : ICommand
    {
    private String LogPath;
    private String Text;
    private Boolean UseZone;
    private Int64 TickZone;
    private Int64 MaxSize;

    public int CmdExe()
      {
      StartUp();
      DateTimeOffset DTOffset = DateTimeOffset.Now;
      if (UseZone)
        if (TickZone == 0)
          DTOffset = DTOffset.ToUniversalTime();
        else
          DTOffset = DTOffset.ToOffset(new TimeSpan(TickZone));
      // The stamp uses the invariant culture and a fixed pattern: year-month-day, a space, the
      // 24-hour time, a space, then Text.
      String Line = DTOffset.DateTime.ToString("yyyy'-'MM'-'dd HH':'mm':'ss", CultureInfo.InvariantCulture) + " " + Text;

      using (FileStream fs = Ext.Open(LogPath, FileMode.OpenOrCreate, FileAccess.ReadWrite,
          FileShare.None, 4096, FileOptions.None, Ext.OpenBusyLongWait))
        {
        // Files larger than int.MaxValue bytes are refused before anything is written.
        Ext.LimitFileSizeInt(fs.Length);
        Txt ts = new Txt(fs);
        ts.BomReadWriteEncodingAppend(Txt.BomCode.UTF8, Ext.SystemANSICodePage, Txt.BomCode.UTF8, true, MaxSize);
        ts.WriteLine(Line);
        ts.Dispose();
        }
      return 0;
      }

    private void StartUp()
      {
      Int32 ArgCtr = 0;
      Int32 ArgPos = 0;
      // MaxSize stays 0 when no /S is given.
      MaxSize = 0;

      String Arg;
      while ((Arg = Args.GetNext()) != null)
        {
        ArgCtr++;
        // ArgLen is the length of the value after the two-character switch. An argument shorter
        // than two characters, even a lone "/", is treated as a positional argument.
        Int32 ArgLen = Arg.Length - 2;
        if (Arg.Length >= 2 && Arg[0] == '/')
          {
          switch (Char.ToUpperInvariant(Arg[1]))
            {
            case 'Z':
              Double Zone;
              if (ArgLen <= 0 || !Double.TryParse(Arg.Substring(2), NumberStyles.Float, CultureInfo.InvariantCulture, out Zone)
                || Double.IsNaN(Zone) || Double.IsInfinity(Zone) || Zone < -14 || Zone > 14)
                goto Error;
              TickZone = Convert.ToInt64(Math.Round(Zone * 60)) * TimeSpan.TicksPerMinute; // Convert hours to whole minutes of 100-nanosecond ticks.
              UseZone = true;
              break;

            case 'S':
              Int32 SizeKB;
              if (ArgLen <= 0 || !Format.Int32TryParseArgOptHex(Arg.Substring(2), out SizeKB) || SizeKB < 1)
                goto Error;
              // /S is given in kilobytes, so /S64 gives 65536 bytes. The long cast keeps large
              // values from overflowing int.
              MaxSize = (Int64)SizeKB * 1024;
              break;

            default:
              goto Error;
            }
          }
        else if (ArgPos == 0)
          {
          LogPath = Arg;
          if (!Teltavan.File.Parse.CheckPathForName(ref LogPath, true, true))
            goto Error;
          ArgPos++;
          }
        else if (ArgPos == 1)
          {
          // The text is stored as given, with no unescaping.
          Text = Arg;
          ArgPos++;
          }
        else
          goto Error;
        continue;

        Error:
        throw new UserException("Error in argument #" + ArgCtr + " \"" + Arg + "\".");
        }
      // Both the path and the text are required; switches may appear anywhere among them.
      if (ArgPos < 2)
        throw new UserException("Missing arguments.");
      }
    }
  }
