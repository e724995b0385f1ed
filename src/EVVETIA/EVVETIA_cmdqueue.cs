/*
 * Runs at most one command from a text queue file per call, where each line starts with a
 * 20-character timestamp ("yyyy-MM-dd HH:mm:ss" plus one space) followed by the command. StartUp
 * fills the fields from the arguments, and ProcDateTime fixes the current time once, so every line
 * is judged against the same instant. Run then has ProcQueue take the first eligible line out of
 * the queue and runs it through cmd.exe. While the queue is open, lines that are too old or dated
 * more than a minute ahead are dropped, and the rest are written back in order. Log text is
 * gathered in sbLog and written once by LogOutFile, which can first trim the log file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace EVVETIA
  {

  public class cmdqueue: ICommand
    {
    private String QueueFile;
    private Boolean UseZone;
    /// <summary>
    /// Ticks of the /Z hour offset, rounded to whole minutes; it is only read when UseZone is true,
    /// and a value of zero selects ToUniversalTime instead of ToOffset.
    /// </summary>
    private Int64 TickZone;
    /// <summary>
    /// Oldest entry age that is still accepted; /T sets it in minutes.
    /// </summary>
    private TimeSpan MaxAge;

    /// <summary>
    /// Current time in the selected zone, captured once by ProcDateTime; CheckCmdLine measures
    /// every entry against it.
    /// </summary>
    private DateTime dtCurrent;
    /// <summary>
    /// Log file path, or a directory when OptD is set; it stays null without a second positional
    /// argument, which turns file logging off.
    /// </summary>
    private String LogPath;
    /// <summary>
    /// Log size limit in bytes once StartUp multiplies the KB argument by 1024; -1 turns trimming
    /// off.
    /// </summary>
    private Int64 MaxSize;
    private Boolean OptD;

    private String LogFile;
    /// <summary>
    /// Timestamp and "CmdQueue " prefix put before every buffered log line.
    /// </summary>
    private String LogLine;
    private StringBuilder sbLog;

    public Int32 CmdExe()
      {
      StartUp();
      ProcDateTime();
      return Run();
      }

    /// <summary>
    /// Returns 1 after running a command and 0 when no eligible entry remained; the command's own
    /// exit code is not passed on.
    /// </summary>
    private Int32 Run()
      {
      sbLog = (LogPath == null) ? null : new StringBuilder(1024); // Buffer for log file lines.

      // ProcQueue has already closed the queue file when it returns, so the command runs without
      // the queue held open and may itself add entries.
      String CmdLine = ProcQueue();
      if (CmdLine != null)
        {
        LogWriteLine("Execute: " + CmdLine);
        // The log is written before the command starts, so a long-running command does not delay
        // recording which entry was taken and which were removed.
        LogOutFile();
        using (Process Proc = new Process())
          {
          Proc.StartInfo.FileName = "cmd.exe";
          // With /c, cmd.exe exits once the command line has finished, so WaitForExit returns at
          // that point.
          Proc.StartInfo.Arguments = "/c " + CmdLine;
          Proc.StartInfo.CreateNoWindow = false;
          Proc.StartInfo.UseShellExecute = false;
          Proc.Start();
          Proc.WaitForExit();
          Proc.Close(); // Enable reusing the Process instance.
          }
        return 1; // Command queue entry found and executed indicator.
        }
      LogOutFile();
      return 0; // Command queue entry not found indicator.
      }

    // Process command queue file by removing process-outdated entries and return first valid command for execution. On end-of-file, return null.
    private String ProcQueue()
      {
      String CmdLine = null;
      // The queue is opened with FileShare.None, so no other opener can read or change it while
      // entries are filtered and rewritten; a missing queue file is created empty.
      using (FileStream HQueue = Teltavan.File.Ext.Open(QueueFile, FileMode.OpenOrCreate, FileAccess.ReadWrite,
          FileShare.None, 4096, FileOptions.None, Teltavan.File.Ext.OpenBusyLongWait))
        {
        Teltavan.File.Ext.LimitFileSizeInt(HQueue.Length); // Command queue should not normally reach multi-MB size.
        // An empty queue file is left as it is, and the method yields null.
        if (HQueue.Length > 0)
          {
          String Line;
          List<String> L = new List<String>(256);
          Teltavan.File.Txt TQueue = new Teltavan.File.Txt(HQueue);
          Teltavan.File.Txt.BomCode BC = TQueue.BomRead();
          Teltavan.Chr.IsCharTypeDelegate TrimDelegate = (BC == Teltavan.File.Txt.BomCode.None) ? new Teltavan.Chr.IsCharTypeDelegate(Teltavan.Chr.IsAnsiWhiteOrCtrlExST) :
            new Teltavan.Chr.IsCharTypeDelegate(Teltavan.Chr.IsWhiteOrCtrlExST);
          TQueue.SetEncoding(Teltavan.File.Txt.BomCreateEncoding(BC, 0));
          HQueue.Seek(0, SeekOrigin.End);
          if (HQueue.Position == 0)
            TQueue.BomWrite(BC);
          else
            Teltavan.File.Ext.LimitFileSizeInt(HQueue.Position);

          // Reading restarts just after any BOM, so the BOM is never read as part of the first
          // line.
          HQueue.Seek(TQueue.BomPosition, SeekOrigin.Begin);
          TQueue.StartRead();
          while ((Line = TQueue.ReadLine(TrimDelegate)) != null)
            {
            // Lines that fail CheckCmdLine are dropped from the queue here and are only recorded
            // in the log.
            if (CheckCmdLine(Line))
              L.Add(Line);
            else
              LogWriteLine("Remove: " + Line);
            }
          TQueue.Flush();
          // All kept lines are held in L, so the file can be cut back to its BOM and rebuilt from
          // the list; if every line was dropped, only the BOM remains.
          HQueue.SetLength(TQueue.BomPosition);

          Int32 LC = L.Count; // List count.
          if (LC > 0)
            {
            // CheckCmdLine has already ensured the line is at least 20 characters long. Example: a
            // timestamp, a space and "echo hi" yield "echo hi".
            CmdLine = L[0].Substring(20); // Get first line as command to run.
            TQueue.StartWrite();
            // Starting at index 1 removes the taken command while keeping the other entries in
            // their order.
            for (Int32 I = 1; I < LC; I++)
              TQueue.WriteLine(L[I]); // Copy remaining lines.
            TQueue.Flush();
            }
          }
        }

      return CmdLine;
      }

    // Check command queue line for process eligibility.
    private Boolean CheckCmdLine(String CmdLine)
      {
      DateTimeOffset DTOffset;

      // The pattern ends with a space, so exactly 20 characters must match: the 19-character
      // timestamp plus one space. AssumeLocal gives the parsed time the machine's local offset.
      if (CmdLine.Length < 20 || !DateTimeOffset.TryParseExact(CmdLine.Substring(0, 20), "yyyy'-'MM'-'dd HH':'mm':'ss ", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DTOffset))
        return false; // Command queue line has invalid format.

      // With /Z, the local timestamp is shifted into the same zone as dtCurrent, so both sides of
      // the comparison use the same clock.
      if (UseZone)
        if (TickZone == 0)
          DTOffset = DTOffset.ToUniversalTime();
        else
          DTOffset = DTOffset.ToOffset(new TimeSpan(TickZone));

      try
        {
        // TS is the entry's age: positive for past entries, negative for future ones.
        TimeSpan TS = dtCurrent.Subtract(DTOffset.DateTime);
        // Example: an entry 30 seconds ahead gives a TS of -30 s and is kept, while one 2 minutes
        // ahead is removed.
        if (TS.Ticks < -TimeSpan.TicksPerMinute)
          return false; // Entry date too far away in future.
        // Example: with /T90, MaxAge is 90 minutes, so an entry 91 minutes old is removed and one
        // 89 minutes old is kept.
        if (TS > MaxAge)
          return false; // Entry date too old.
        }
      catch // Date out of range.
        { return false; }

      return true;
      }

    private void ProcDateTime()
      {
      dtCurrent = GetCurrentDateTime();
      // The log prefix uses the same instant as the age checks, so every line logged in one run
      // carries one timestamp.
      LogLine = dtCurrent.ToString("yyyy'-'MM'-'dd HH':'mm':'ss", CultureInfo.InvariantCulture) + " CmdQueue ";
      // Daily log file name, used only when /D makes LogPath a directory.
      LogFile = dtCurrent.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log";
      }

    /// <summary>
    /// Applies the same zone rule as CheckCmdLine: local time by default, UTC for /Z0, otherwise
    /// the /Z offset; the returned DateTime has the offset stripped.
    /// </summary>
    private DateTime GetCurrentDateTime()
      {
      DateTimeOffset DTOffset = DateTimeOffset.Now;
      if (UseZone)
        if (TickZone == 0)
          DTOffset = DTOffset.ToUniversalTime();
        else
          DTOffset = DTOffset.ToOffset(new TimeSpan(TickZone));
      return DTOffset.DateTime;
      }

    /// <summary>
    /// Without a log file, the line goes only to the console and has no prefix; with one, the
    /// prefixed line goes to both the buffer and the console.
    /// </summary>
    private void LogWriteLine(String Line)
      {
      if (sbLog == null)
        Console.WriteLine(Line);
      else
        {
        String Str = LogLine + Line;
        sbLog.AppendLine(Str); // Append to log file buffer.
        Console.WriteLine(Str); // Output to console.
        }
      }

    private void LogOutFile()
      {
      if (sbLog == null || sbLog.Length <= 0)
        return;

      if (OptD)
        {
        if (!Teltavan.File.Ext.Exist(LogPath, true, false, false))
          Teltavan.File.API.CreateDirectory(LogPath);
        // With /D, the daily file name is appended to the directory.
        LogPath += "\\" + LogFile;
        }

      using (FileStream HLog = Teltavan.File.Ext.Open(LogPath, FileMode.OpenOrCreate, FileAccess.ReadWrite,
        FileShare.None, 4096, FileOptions.None, Teltavan.File.Ext.OpenBusyLongWait))
        {
        Teltavan.File.Txt TLog = new Teltavan.File.Txt(HLog);
        Teltavan.File.Txt.BomCode BC = TLog.BomRead();
        TLog.SetEncoding(Teltavan.File.Txt.BomCreateEncoding(BC, 0));
        HLog.Seek(0, SeekOrigin.End);
        if (HLog.Position == 0)
          TLog.BomWrite(BC);

        // The size is checked before the new text is appended, so the file can still end a run
        // above MaxSize.
        if (MaxSize > 0 && HLog.Position > MaxSize) // Reduce log file size if needed.
          {
          Console.WriteLine("Log file size is " + (HLog.Position / 1024).ToString() + " KB.");
          Teltavan.File.Ext.LimitFileSizeInt(HLog.Position);
          HLog.Seek(TLog.BomPosition, SeekOrigin.Begin);
          TLog.StartRead();
          List<String> L = new List<String>(1024);
          String Line;
          while ((Line = TLog.ReadLine(null)) != null)
            L.Add(Line);
          TLog.Flush();
          HLog.SetLength(TLog.BomPosition);
          Int32 TA = L.Count; // Total lines count.
          Int32 DL = TA / 5; // Remove first 20% = 1/5 of lines.
          Console.WriteLine("Removing first " + DL + " lines of total " + TA + " lines.");
          TLog.StartWrite();
          for ( ; DL < TA; DL++) // Write remaining 80% = 4/5 of lines.
            TLog.WriteLine(L[DL]);
          }
        else
          TLog.StartWrite();

        // New entries go after the kept lines, or at the end of an untrimmed file.
        TLog.Write(sbLog.ToString());
        TLog.Flush();
        }
      }

    /// <summary>
    /// Positional arguments in order are the queue file, the log path and the maximum log size in
    /// KB. The options /T&lt;minutes&gt;, /D and /Z&lt;hours&gt; may appear anywhere, and only the
    /// queue file is required.
    /// </summary>
    private void StartUp()
      {
      Int32 ArgCtr = 0;
      Int32 FileCtr = 0;
      UseZone = false;
      MaxAge = new TimeSpan(366, 0, 0, 0, 0); // One year.
      LogPath = null;
      MaxSize = -1;
      OptD = false;

      String Arg;
      while ((Arg = EVVETIA.Args.GetNext()) != null)
        {
        ArgCtr++;
        Int32 ArgLen = Arg.Length;
        if (ArgLen <= 0)
          goto Error;
        if (Arg[0] == '/')
          {
          ArgLen -= 2; // Decrease by switch length in chars.
          // A lone "/" leaves ArgLen at -1 and is rejected.
          if (ArgLen < 0)
            goto Error;
          switch (Char.ToUpperInvariant(Arg[1]))
            {
            case 'T':
              Int32 MaxMinutes;
              // The /T value is in minutes and must be at least 1.
              if (!Format.Int32TryParseArgOptHex(Arg.Substring(2), out MaxMinutes) || MaxMinutes < 1)
                goto Error;
              try
                { MaxAge = new TimeSpan(0, 0, MaxMinutes, 0, 0); }
              catch
                { goto Error; } // Hours overflow.
              break;

            case 'D':
              if (ArgLen != 0) // '/D' only.
                goto Error;
              OptD = true;
              break;

            case 'Z':
              Double Zone;
              // The /Z value is in hours, fractions allowed, from -14 to 14; a bare /Z is
              // rejected.
              if (ArgLen <= 0 || !Double.TryParse(Arg.Substring(2), NumberStyles.Float, CultureInfo.InvariantCulture, out Zone)
                || Double.IsNaN(Zone) || Double.IsInfinity(Zone) || Zone < -14 || Zone > 14)
                goto Error;
              // Example: /Z5.5 gives 330 minutes and /Z-3.75 gives -225, while /Z0 gives zero
              // ticks and so selects UTC.
              TickZone = Convert.ToInt64(Math.Round(Zone * 60)) * TimeSpan.TicksPerMinute; // Convert hours to whole minutes of 100-nanosecond ticks.
              UseZone = true;
              break;

            default:
              goto Error;
            }
          }
        else
          {
          if (FileCtr == 0)
            {
            QueueFile = Arg;
            if (!Teltavan.File.Parse.CheckPathForName(ref QueueFile, true, true))
              goto Error;
            }
          else if (FileCtr == 1)
            {
            LogPath = Arg;
            if (!Teltavan.File.Parse.CheckPathForName(ref LogPath, true, true))
              goto Error;
            }
          else if (FileCtr == 2)
            {
            // The third positional argument is the log size limit in KB, from 1 to 131072, which
            // is 128 MB after multiplying by 1024.
            if (!Format.Int64TryParseArgOptHex(Arg, out MaxSize) || MaxSize < 1 || MaxSize > 128 * 1024)
              goto Error;
            MaxSize *= 1024;
            }
          else
            goto Error;
          FileCtr++;
          }
        }
      if (FileCtr < 1)
        throw new Teltavan.UserException("Missing arguments.");

      return;

    Error:
      throw new Teltavan.UserException("Error in argument #" + ArgCtr + " \"" + Arg + "\".");
      }
    }
  }
