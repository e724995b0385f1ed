/*
 * Runs build commands that are embedded in a source file. StartUp takes the source path from the
 * first argument and keeps the rest of the command line in ArgLeft. ProcSrc then collects the text
 * after each line that starts with a space, ';' or '#' followed by " $cmake ". Run passes ArgLeft
 * plus each collected text to cmd.exe /c in file order, waiting for each command and stopping at
 * the first nonzero exit code.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace EVVETIA
{

  public class cmake : ICommand
  {
    private string PathSrc;
    private string ArgLeft;

    public int CmdExe()
    {
      StartUp();
      Run();
      return 0;
    }


    private void Run()
    {
      // An empty list is an error, so a file with no marked lines runs nothing.
      List<string> l = ProcSrc();
      if (l.Count <= 0)
      {
        throw new Teltavan.UserException("No $cmake line found in file \"" + PathSrc + "\".");
      }
      foreach (string item in l)
      {
        string s = ArgLeft + " " + item;
        Console.WriteLine(s);
        int ExitCode = -1;
        using (System.Diagnostics.Process SysProc = new System.Diagnostics.Process())
        {
          SysProc.StartInfo.FileName = @"cmd.exe";
          SysProc.StartInfo.Arguments = @"/c " + s;
          SysProc.StartInfo.CreateNoWindow = false;
          SysProc.StartInfo.UseShellExecute = false;
          SysProc.Start();
          SysProc.WaitForExit();
          ExitCode = SysProc.ExitCode;
          SysProc.Close();
        }
        // A failing command ends the loop, so later $cmake lines are not run.
        if (ExitCode != 0)
        {
          throw new Teltavan.UserException("Command returned " + ExitCode + ".");
        }
      }
    }



    private List<string> ProcSrc()
    {
      List<string> l = new List<string>(32);
      using (FileStream fSrc = Teltavan.File.Ext.Open(PathSrc, FileMode.Open, FileAccess.Read, FileShare.Read))
      {
        Teltavan.File.Ext.LimitFileSizeInt(fSrc.Length);
        Teltavan.File.Txt tSrc = new Teltavan.File.Txt(fSrc);
        Teltavan.File.Txt.BomCode FileCode = tSrc.BomRead();
        Teltavan.Chr.IsCharTypeDelegate ExtWhite;
        // Without a BOM the file is read with the system ANSI code page and the ANSI whitespace
        // test; with a BOM, the BOM decides the encoding.
        if (FileCode == Teltavan.File.Txt.BomCode.None)
        {
          ExtWhite = Teltavan.Chr.IsAnsiWhiteOrCtrlExST;
        }
        else
        {
          ExtWhite = Teltavan.Chr.IsWhiteOrCtrlExST;
        }
        tSrc.SetEncoding(Teltavan.File.Txt.BomCreateEncoding(FileCode, Teltavan.File.Ext.SystemANSICodePage));
        tSrc.StartRead();
        string s;
        while ((s = tSrc.ReadLine(ExtWhite)) != null)
        {
          s = Teltavan.Str.WCTrimEnd(s);
          // Nine characters are the marker plus the 8-character " $cmake " prefix; e.g. "# $cmake
          // -G x" passes both checks and contributes "-G x".
          if (s.Length < 9)
          {
            continue;
          }
          switch (s[0])
          {
            case ' ': break;
            case ';': break;
            case '#': break;
            default: continue;
          }
          if (s.Substring(1, 8) != " $cmake ")
          {
            continue;
          }
          l.Add(s.Substring(9));
        }
        l.TrimExcess();
      }
      return l;
    }


    private void StartUp()
    {
      int NumArg = 0;

      string Arg;
      if ((Arg = EVVETIA.Args.GetNext()) != null)
      {
        NumArg++;
        int Len = Arg.Length;
        // The path must be a nonempty argument not starting with '/'; everything after it is
        // passed unchanged in front of each command.
        if ((Len > 0) && (Arg[0] != '/'))
        {
          PathSrc = Arg;
          if (!Teltavan.File.Parse.CheckPathForName(ref PathSrc, true, true)) { goto ParamError; }
          ArgLeft = EVVETIA.Args.GetToEnd();
          return;
        }
        goto ParamError;
      }
      throw new Teltavan.UserException("Missing arguments.");
    ParamError:
      throw new Teltavan.UserException("Error in argument #" + NumArg + " \"" + Arg + "\".");
    }


  }
}
