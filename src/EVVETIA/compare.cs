/*
 * Compares two files byte by byte over an inclusive offset range. Each mismatch prints as a hex
 * offset followed by both byte values, unless /Q suppresses those lines. StartUp fills the fields
 * from two path arguments and the /Q, /B and /E switches. Run then reads both files in lockstep
 * and returns 0 when the range matches and 1 otherwise. PosEnd left at long.MaxValue means no /E
 * was given, and the range then runs to the last byte of the longer file.
 */
using System;
using System.IO;

namespace EVVETIA
{


  public class compare : ICommand
  {

    private string PathName1;
    private string PathName2;
    private long PosBegin;
    private long PosEnd;
    private bool OptQ;




    public int CmdExe()
    {

      StartUp();

      return Run();

    }





    private int Run()
    {
      long NumDiffs = 0;

      Console.WriteLine("Comparing \"" + PathName1 + "\" and \"" + PathName2 + "\".");
      using (FileStream File1 = Teltavan.File.Ext.Open(PathName1, FileMode.Open, FileAccess.Read, FileShare.Read, 32 * 1024, FileOptions.SequentialScan))
      {
        using (FileStream File2 = Teltavan.File.Ext.Open(PathName2, FileMode.Open, FileAccess.Read, FileShare.Read, 32 * 1024, FileOptions.SequentialScan))
        {
          Teltavan.File.Ext.LimitFileSizeLong(File1.Length);
          Teltavan.File.Ext.LimitFileSizeLong(File2.Length);
          // Sentinel case: e.g. sizes 100 and 120 give PosEnd 119, and the 20 bytes missing from
          // the shorter file read as -1 and are each counted as a mismatch.
          if (PosEnd >= long.MaxValue)
          {
            long Size1 = File1.Length;
            long Size2 = File2.Length;
            if (Size1 == 0 && Size2 == 0)
            {
              Console.WriteLine("Both files have 0 length.");
              return 0;
            }
            PosEnd = Math.Max(Size1, Size2) - 1;
            if (PosEnd < 0)
            {
              throw new Teltavan.UserException("Invalid file sizes (0 or overflow).");
            }
          }
          Console.WriteLine("Range 0x" + PosBegin.ToString("X8") + " to 0x" + PosEnd.ToString("X8") + ".");
          // Also catches a /B offset beyond the end of both files when no /E was given.
          if (PosBegin > PosEnd)
          {
            throw new Teltavan.UserException("Invalid range.");
          }
          File1.Seek(PosBegin, SeekOrigin.Begin);
          File2.Seek(PosBegin, SeekOrigin.Begin);
          long i;
          for (i = PosBegin; i <= PosEnd; i++)
          {
            int rd1 = File1.ReadByte();
            int rd2 = File2.ReadByte();
            // ReadByte returns -1 past end of file. Two -1 values count as equal, so a range
            // beyond both files adds no mismatches, and a single -1 prints as "--".
            if (rd1 != rd2)
            {
              NumDiffs++;
              if (!OptQ)
              {
                string s1, s2;
                s1 = (rd1 < 0) ? "--" : rd1.ToString("X2");
                s2 = (rd2 < 0) ? "--" : rd2.ToString("X2");
                Console.WriteLine(i.ToString("X8") + "  " + s1 + "  " + s2);
              }
            }
          }
        }
      }
      if (NumDiffs == 0)
      {
        Console.WriteLine("Files equal within range.");
        return 0;
      }
      Console.WriteLine(NumDiffs.ToString() + " mismatches within range.");
      return 1;
    }






    private void StartUp()
    {
      int NumArg = 0;
      int NumVal = 0;

      PathName1 = null;
      PathName2 = null;
      PosBegin = 0;
      // long.MaxValue is reserved as the 'to end' marker, which is why the /B and /E parsers
      // reject it.
      PosEnd = long.MaxValue;
      OptQ = false;

      string Arg;
      while ((Arg = EVVETIA.Args.GetNext()) != null)
      {
        NumArg++;
        int Len = Arg.Length;
        if (Len <= 0)
        {
          goto ParamError;
        }
        if (Arg[0] == '/')
        {
          // After subtracting the '/' and the letter, Len 0 means a bare one-letter switch like
          // "/Q", a negative value means a lone "/", and anything positive means a letter with a
          // value such as "/B100".
          Len -= 2;
          if (Len < 0)
          {
            goto ParamError;
          }
          if (Len == 0)
          {
            // 1 character switch
            switch (Char.ToUpperInvariant(Arg[1]))
            {
              case 'Q': OptQ = true; break;
              default: goto ParamError;
            }
          }
          else
          {
            // switch with value
            switch (Char.ToUpperInvariant(Arg[1]))
            {
              case 'B':
                if (!Format.Int64TryParseArgOptHex(Arg.Substring(2), out PosBegin) || (PosBegin < 0))
                {
                  goto ParamError;
                }
                if (PosBegin >= long.MaxValue)
                {
                  goto ParamError;
                }
                break;
              case 'E':
                if (!Format.Int64TryParseArgOptHex(Arg.Substring(2), out PosEnd) || (PosEnd < 0))
                {
                  goto ParamError;
                }
                if (PosEnd >= long.MaxValue)
                {
                  goto ParamError;
                }
                break;
              default: goto ParamError;
            }
          }
          continue;
        }
        // Non-switch arguments are taken in order as the first and second path; a third is an
        // error.
        switch (NumVal)
        {
          case 0:
            PathName1 = Arg;
            if (!Teltavan.File.Parse.CheckPathForName(ref PathName1, true, true)) { goto ParamError; }
            break;
          case 1:
            PathName2 = Arg;
            if (!Teltavan.File.Parse.CheckPathForName(ref PathName2, true, true)) { goto ParamError; }
            break;
          default: goto ParamError;
        }
        NumVal++;
      }
      if (NumVal >= 2)
      {
        return;
      }
      throw new Teltavan.UserException("Missing arguments.");

    ParamError:
      throw new Teltavan.UserException("Error in argument #" + NumArg + " \"" + Arg + "\".");
    }

  }
}
