using System;
using System.IO;
using System.Collections.Generic;
using Teltavan;
using Teltavan.File;

namespace EVVETIA
{
/// <summary>
/// Writes one make-style line: the label, then for each file matching PathDir + PathMask, NewPath,
/// a backslash, the name part and NewExt. With label OBJS, NewPath out, NewExt obj and name parts a
/// and b this gives "OBJS = out\a.obj out\b.obj".
/// </summary>
public class makelist : ICommand
{
    string  MakeLabel;          //!=null && !='\0'
    string  NewPath;            //!=null && !='\0'
    string  PathDir;            //!=null && !='\0'
    string  PathMask;           //!=null && !='\0'
    string  NewExt;             //!=null && !='\0'
    string  OutFile;            //!=null && !='\0'
    List<string>    ExceptList; //!=null && sorted
    //
    ///<summary>Executes CMD.</summary>
    public int CmdExe()
    {
        StartUp();
    // Make NewPath directory.
        if (!Ext.Exist(NewPath, true, false, false))
        API.CreateDirectory(NewPath);
    // Start work.
        Run();
        return 0;
    }
    ///<summary>Runs the main process and write the results.</summary>
    private void Run()
    {
    // Open and start write.
        using (FileStream f = Ext.Open(OutFile, FileMode.Create, FileAccess.Write,
                FileShare.None))
        {
            Ext.LimitFileSizeInt(f.Length);
            Txt t = new Txt(f);
            // Written without a BOM in the system ANSI code page.
            t.SetEncoding(Txt.BomCreateEncoding(Txt.BomCode.None,
                    Ext.SystemANSICodePage));
            t.StartWrite();
        //
            t.Write(MakeLabel); t.Write(" =");
            string  ps = " "    + NewPath + '\\';
            string  es = '.'    + NewExt;
            using (FindFile Search = new FindFile(PathDir + PathMask))
            foreach (FindData Entry in Search)
            {
            // Attributes.
                FileAttributes atrib = Entry.Attributes;
                if ((atrib & FileAttributes.Hidden) != 0)
                continue;
                if ((atrib & FileAttributes.System) != 0)
                continue;
                if ((atrib & FileAttributes.Directory) != 0)
                continue;
            // Filename.
                string  name = Entry.Name;
                // Matched against the whole file name, upper-cased and compared ordinally, the
                // same way the list was sorted at startup; a different comparer would break the
                // binary search.
                if (ExceptList.BinarySearch(name.ToUpperInvariant(), StringComparer.Ordinal) >= 0)
                continue;
                string FileName, FileExt;
                // Names that fail the check are left out silently.
                if (!Parse.CheckAndSplitName(name, out FileName, out FileExt))
                continue;
            // Writing.
                t.Write(ps);
                t.Write(FileName);
                t.Write(es);
            }
            t.Write(t.NewLine);
            t.Flush();
        }
    }
    ///<summary>Verify the arguments.</summary>
    private void StartUp()
    {
        int n;          // Number of argument.
        int p;          // Position index in argument.
        string  s;      // The argument string.
        int l;          // Length of the argument string.
        string  us;     // Upper case of s.
        int mx, bt;     // Temp values.
        //
        n = 0;
        p = 0;
        ExceptList = new List<string>(8);
        //
        while (null != (s = Args.GetNext()))
        {
            n++;
            l = s.Length;
            if (l <= 0 || s[0] == '/')  // empty or option
            goto err;
            if (p == 0)     // MakeLabel
            MakeLabel = s;
            else if (p == 1)    // NewPath
            {
                NewPath = s;
                if (!Parse.CheckPathForName(ref NewPath, true, true))
                goto err;
            }
            else if (p == 2)    // PathDir, PathMask
            {
                if (!Parse.SplitPathForDir(s, out PathDir, out PathMask, true, true))
                goto err;
            }
            else if (p == 3)    // NewExt
            {
                NewExt = s;
                if (!Parse.CheckFileNameOnly(ref NewExt))
                goto err;
            }
            else if (p == 4)    // OutFile
            {
                OutFile = s;
                if (!Parse.CheckPathForName(ref OutFile, true, true))
                goto err;
            }
            else                // ExceptList
            {
                if (!Parse.CheckFileNameOnly(ref s))
                goto err;
                // Kept sorted by inserting at the search position; a duplicate is inserted beside
                // its twin.
                us = s.ToUpperInvariant();
                mx  = ExceptList.BinarySearch(us, StringComparer.Ordinal);
                bt  =   (mx >= 0) ? mx : ~mx;
                ExceptList.Insert (bt, us);
            }
            p++;
            continue;
        err:
            throw new UserException("Error in argument #" + n +
                    " \"" + s + "\".");
        }
        ExceptList.TrimExcess();
        // Five positional arguments are required; exception names are optional.
        if (p < 5)
        throw new UserException("Missing arguments.");
        return;
    }
}//class
}//namespace
