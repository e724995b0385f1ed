/*
 * Lists, and with /X deletes, the directory entries under one base path that match masks given on
 * the command line, optionally recursing into subdirectories. StartUp parses the arguments into
 * the mask list and the option flags, and CmdExe calls it before ProcDir, which reads them.
 * ProcDir applies every mask to one directory and prints each match. It then calls itself for each
 * subdirectory name plus a trailing backslash.
 */
using System;
using System.Collections.Generic;
using Teltavan;
using Teltavan.File;

namespace EVVETIA
{
public class delall : ICommand
{
    /* ============================================================ */

    private class CMaskArg
    {
        /// <summary>
        /// The mask switch letter sets these two together: D sets only AllowDir, F only AllowFile,
        /// B both.
        /// </summary>
        public Boolean AllowDir;
        public Boolean AllowFile;
        public String Mask;
    }

    /* ============================================================ */

    private List<CMaskArg> MaskArg;
    private String PathArg;
    /// <summary>
    /// Set by /S: ProcDir descends into subdirectories.
    /// </summary>
    private Boolean OptS;
    /// <summary>
    /// Set by /R and only forwarded to Ext.KillFile and Ext.KillDirAll.
    /// </summary>
    private Boolean OptR;
    /// <summary>
    /// Set by /X; without it matches are only printed and nothing is deleted.
    /// </summary>
    private Boolean OptX;

    /* ============================================================ */

    public int CmdExe()
    {
        StartUp();
        ProcDir(PathArg);
        return 0;
    }

    /// <summary>
    /// PathDir is joined directly with masks and names, so it must end in a separator; recursive
    /// calls append a backslash.
    /// </summary>
    private void ProcDir(String PathDir)
    {
        List<String> DirList = null;
        foreach (CMaskArg ma in MaskArg)
        {
            // When recursing, the first "*" mask already enumerates every entry, so directory
            // names are collected during that pass rather than by a second scan; later masks see
            // DirList non-null and skip this.
            bool SaveDir = OptS && DirList == null && ma.Mask == "*";
            if (SaveDir)
                DirList = new List<String>(256);
            using (FindFile ff = new FindFile(PathDir + ma.Mask))
            {
                foreach (FindData fe in ff)
                {
                    if ((fe.Attributes & System.IO.FileAttributes.Directory) != 0)
                    {
                        if (SaveDir)
                            DirList.Add(fe.Name);
                        if (ma.AllowDir)
                        {
                            String dd = PathDir + fe.Name;
                            Console.WriteLine(dd + "\\");
                            if (OptX)
                                Ext.KillDirAll(dd, OptR);
                        }
                    }
                    else if (ma.AllowFile)
                    {
                        String fn = PathDir + fe.Name;
                        Console.WriteLine(fn);
                        if (OptX)
                            Ext.KillFile(PathDir + fe.Name, fe.Attributes, OptR);
                    }
                }
            }
        }
        // If no "*" mask collected the names, QuickDirs lists the subdirectories separately.
        if (OptS)
        {
            if (DirList == null)
                DirList = FindFile.QuickDirs(PathDir, true);
            DirList.TrimExcess();
            foreach (String dn in DirList)
                ProcDir(PathDir + dn + "\\");
        }
    }

    private void StartUp()
    {
        int ArgIndex = 0;
        int ParCount = 0;
        MaskArg = new List<CMaskArg>(8);
        OptS = false;
        OptR = false;
        OptX = false;

        String OptArg;
        int OptCount;
        while ((OptArg = EVVETIA.Args.GetNext()) != null)
        {
            ArgIndex++;
            OptCount = OptArg.Length;
            if (OptCount <= 0) goto ArgError;
            // A switch of exactly two characters is a flag (S, R, X); a longer one is a mask whose
            // letter is D, F or B and whose rest is the mask, e.g. "/F*.tmp" gives AllowFile with
            // Mask "*.tmp". "/D" alone fails because D is not a flag letter.
            if (OptArg[0] == '/')
            {
                OptCount -= 2;
                if (OptCount < 0) goto ArgError;
                if (OptCount == 0)
                    switch (Char.ToUpperInvariant(OptArg[1]))
                    {
                    case 'S':
                        OptS = true;
                        continue;
                    case 'R':
                        OptR = true;
                        continue;
                    case 'X':
                        OptX = true;
                        continue;
                    default: goto ArgError;
                    }
                CMaskArg arg = new CMaskArg();
                arg.AllowDir = false;
                arg.AllowFile = false;
                switch (Char.ToUpperInvariant(OptArg[1]))
                {
                case 'D':
                    arg.AllowDir = true;
                    arg.AllowFile = false;
                    break;
                case 'F':
                    arg.AllowDir = false;
                    arg.AllowFile = true;
                    break;
                case 'B':
                    arg.AllowDir = true;
                    arg.AllowFile = true;
                    break;
                default: goto ArgError;
                }
                arg.Mask = OptArg.Substring(2);
                if (!Teltavan.File.Parse.CheckFileNameMask(ref arg.Mask)) goto ArgError;
                MaskArg.Add(arg);
            }
            else
            {
                // Only one positional argument, the base path, is allowed; a second one is an
                // error.
                if (ParCount != 0)
                    goto ArgError;
                PathArg = OptArg;
                if (!Teltavan.File.Parse.CheckPathForNoName(ref PathArg, true, true)) goto ArgError;
                ParCount++;
            }
        }
        if (ParCount <= 0)
            throw new UserException("Missing base path on the command line.");
        MaskArg.TrimExcess();
        if (MaskArg.Count <= 0)
            throw new UserException("No masks. At least one mask must be on the command line.");
        return;

        // ArgIndex is 1-based and counts every argument read so far, so the message names the
        // failing one.
        ArgError: throw new UserException("Error in argument #" + ArgIndex.ToString()
            + " \"" + OptArg + "\".");
    }
}

}
