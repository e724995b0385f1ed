/*
 * Extracts marked sections from the comments of text files and joins them into one generated
 * output file. StartUp reads the output path and one or more directory-plus-mask sources. CmdExe
 * passes each source to ProcDir, which hands every plain file to ProcFile. The first file that
 * holds a section opens an in-memory output through OpenDst with that file's BOM, and later
 * sections are appended to it through tDst. CloseDst adds the footer and copies the buffer to disk
 * only when it differs from the existing file, so a syntax error in any source leaves the old
 * output untouched.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Teltavan;
using Teltavan.File;

namespace EVVETIA
{
public class hmake : ICommand
{
    private class CPathSrc
    {
        public string  PathDir;
        public string  PathMask;
    }
    /// <summary>
    /// StartUp fills this with at least one entry.
    /// </summary>
    private List<CPathSrc>  PathSrc;    // !=null
    private string          PathDst;    // Output file path
    private FileStream      fDst;       // Output file handle.
    /// <summary>
    /// Holds the whole output until CloseDst. A null value means no section has been found yet,
    /// which ProcFile and CloseDst use as the first-section test.
    /// </summary>
    private MemoryStream    mDst;       // Temporary output file.
    private Txt             tDst;       // Current file to write.
    /// <summary>
    /// Taken from the first file that has a section; every later file with a section must have the
    /// same BOM.
    /// </summary>
    private Txt.BomCode     BomDst;     // BOM of output file.
    /// <summary>
    /// 93 characters each, so with their two end characters the banner rows are 95 wide.
    /// </summary>
    private string          AsteriskRepeat;
    private string          SpaceRepeat;
    //
    ///<summary>Executes CMD.</summary>
    public int CmdExe()
    {
        StartUp();
        fDst = null;
        mDst = null;
        tDst = null;
        try
        {
            foreach (CPathSrc Src in PathSrc)
            ProcDir (Src.PathDir, Src.PathMask);
            CloseDst();
        }
        finally
        {
            // Releases whatever is still open, which matters when ProcDir throws before CloseDst
            // has run.
            if (tDst != null)
            tDst.Dispose();
            if (mDst != null)
            mDst.Dispose();
            if (fDst != null)
            fDst.Dispose();
        }
        return 0;
    }
    ///<summary>Process files in directory.</summary>
    private void ProcDir(string PathDir, string PathMask)
    {
        using (FindFile Search = new FindFile(PathDir + PathMask))
        foreach (FindData Entry in Search)
        {
        // Attributes.
            FileAttributes atrib = Entry.Attributes;
            // Hidden, system and directory entries are skipped, and subdirectories are not
            // descended into.
            if ((atrib & FileAttributes.Hidden) != 0)
            continue;
            if ((atrib & FileAttributes.System) != 0)
            continue;
            if ((atrib & FileAttributes.Directory) != 0)
            continue;
            ProcFile(PathDir + Entry.Name);
        }
    }
    ///<summary>Process files and detect $hmake.</summary>
    private void ProcFile(string FileName)
    {
        using (FileStream f = Ext.Open(FileName, FileMode.Open, FileAccess.Read,
                FileShare.Read))
        {
        // Read.
            Ext.LimitFileSizeInt(f.Length);
            Txt    t = new Txt(f);
            Txt.BomCode b = t.BomRead();
            Chr.IsCharTypeDelegate c;
            // A file without a BOM is split with the ANSI variant of the character test and
            // decoded with the system ANSI code page.
            if (b == Txt.BomCode.None)
            c = Chr.IsAnsiWhiteOrCtrlExST;
            else
            c = Chr.IsWhiteOrCtrlExST;
            t.SetEncoding(Txt.BomCreateEncoding(b, Ext.SystemANSICodePage));
            t.StartRead();
            string  s;      // Line.
            char    cmt;    // Comment character.
            bool    isfh;   // Is first row of file section?
            //
            isfh = true;
            top:
            while (true)
            {
            // Read line.
                s = t.ReadLine(c);
                if (s == null)
                return;
                s = Str.WCTrimEnd(s);
                // A marker line is the comment character followed by " $hmake", exactly eight
                // characters after trimming, so shorter lines are skipped at once.
                if (s.Length < 8)
                continue;
                // The marker's first character (a space, ';' or '#') becomes the comment character
                // that every line of the section must start with.
                cmt = s[0];
                if      (cmt == ' ')
                {
                }
                else if (cmt == ';')
                {
                }
                else if (cmt == '#')
                {
                }
                else
                continue;
                // Any extra text after the marker turns it back into an ordinary line.
                if (s.Substring(1) != " $hmake")
                continue;
            // Copy file.
                if (isfh)
                {
                    // The first section of a file is preceded by a C comment naming the source
                    // file; later sections in the same file get only a blank line.
                    isfh = false;
                    if (mDst == null)
                    { BomDst = b; OpenDst(); }
                    else if (b != BomDst)
                    throw new Teltavan.UserException("BOM mismatch in file " +
                        "\"" + FileName + "\".");
                    tDst.WriteLine(tDst.NewLine + "/* " + FileName + " */" +
                        tDst.NewLine);
                }
                else
                {
                    tDst.WriteLine();
                }
                // Each body line must be the comment character plus a space, and that prefix is
                // stripped before copying, so "; int x;" is written as "int x;". A lone comment
                // character gives a blank line, and so does an empty line when the comment
                // character is a space. End of file inside a section is an error.
                while (true)
                {
                // Read line.
                    s = t.ReadLine(c);
                    if (s == null)
                    goto err;
                    s = Str.WCTrimEnd(s);
                    if (s.Length <= 0)
                    {
                        if (cmt != ' ')
                        goto err;
                        tDst.WriteLine();
                        continue;
                    }
                    if (s.Length == 1)
                    {
                        if (s[0] != cmt)
                        goto err;
                        tDst.WriteLine();
                        continue;
                    }
                    if (s[0] != cmt || s[1] != ' ')
                    goto err;
                    s = s.Substring(2);
                    // A line starting with '$' ends the body and stays in s for the directive
                    // checks below.
                    if (s.Length > 0 && s[0] == '$')
                    break;
                    tDst.WriteLine(s);
                }
                // A lone "$" closes the section, and scanning resumes for the next marker.
                if (s.Length == 1)
                {
                    tDst.WriteLine();
                    goto top;
                }
                // Any directive other than "$" or "$c" leaves the loop and falls through to the
                // syntax error.
                if (!(s.Length == 2 && s[1] == 'c'))
                break;
                tDst.WriteLine("/*");
                while (true)
                {
                // Read line.
                    s = t.ReadLine(c);
                    if (s == null)
                    goto err;
                    s = Str.WCTrimEnd(s);
                    if (s.Length <= 0)
                    {
                        if (cmt != ' ')
                        goto err;
                        tDst.WriteLine();
                        continue;
                    }
                    if (s.Length == 1)
                    {
                        if (s[0] != cmt)
                        goto err;
                        tDst.WriteLine();
                        continue;
                    }
                    if (s[0] != cmt || s[1] != ' ')
                    goto err;
                    s = s.Substring(2);
                    if (s.Length > 0 && s[0] == '$')
                    break;
                    tDst.WriteLine(s);
                }
                if (s.Length != 1)
                break;
                tDst.WriteLine("*/" + tDst.NewLine);
            }
        }
    // Reached only through the goto statements or a break out of the marker loop; a normal end of
    // file returns at the top of that loop.
    err:
        throw new Teltavan.UserException("$hmake syntax error in file " +
            "\"" + FileName + "\".");
    }
    ///<summary>Open and write the header of the output file.</summary>
    private void OpenDst()
    {
        // 8192 is only the starting capacity.
        mDst = new MemoryStream (8192);
        tDst = new Txt (mDst);
        tDst.BomWrite(BomDst);
        tDst.SetEncoding(Txt.BomCreateEncoding(BomDst, Ext.SystemANSICodePage));
        tDst.StartWrite();
    // Write header.
        tDst.WriteLine("/" + AsteriskRepeat + "*");
        tDst.WriteLine("*" + SpaceRepeat    + "*");
        // Paths longer than 66 characters are not cut, so this row grows past the banner width.
        tDst.WriteLine("* " + PathDst.PadRight(66)  + " AUTOMATIC GENERATED FILE *");
        tDst.WriteLine("*" + SpaceRepeat    + "*");
        tDst.WriteLine("*" + AsteriskRepeat + "/");
    }
    ///<summary>Write the bottom and close the output file.</summary>
    private void CloseDst()
    {
        // When no section was found, the output still gets the header, written without a BOM, but
        // no footer.
        if (mDst == null)
        {
            BomDst = Txt.BomCode.None;
            OpenDst();
        }
    // Write footer.
        else
        tDst.WriteLine("/" + AsteriskRepeat + "/");
        tDst.Flush();
        tDst.Dispose();
        // Nulled so the finally block in CmdExe does not dispose it a second time.
        tDst = null;
        mDst.Flush();
    // Open or create output file.
        fDst = Ext.Open(PathDst, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                FileShare.None);
    // Compare files.
        Ext.LimitFileSizeInt(fDst.Length);
        // Rewriting only on a difference leaves the file and its write time untouched when the
        // content is unchanged. Truncating first drops old trailing bytes when the new content is
        // shorter.
        if (!Ext.IsEqualStreams(fDst, mDst))
        {
            mDst.Position = 0;
            fDst.SetLength(0);
            mDst.WriteTo(fDst);
        }
        mDst.Close();
        fDst.Close();
    }
    ///<summary>Verify the arguments.</summary>
    private void StartUp()
    {
        int n;          // Number of argument.
        int p;          // Position index in argument.
        string  s;      // The argument string.
        int l;          // Length of the argument string.
        CPathSrc    src;// PathSrc item.
        //
        n = 0;
        p = 0;
        PathSrc = new List<CPathSrc>(8);
        AsteriskRepeat  = new string ('*', 93);
        SpaceRepeat     = new string (' ', 93);
        //
        while (null != (s = Args.GetNext()))
        {
            n++;
            l = s.Length;
            // hmake accepts no options, so any argument that starts with '/' is an error.
            if (l <= 0 || s[0] == '/')  // empty or option
            goto err;
            // The first argument names the output file. Each further argument is split into a
            // directory and a file mask for ProcDir.
            if (p == 0)     // PathDst
            {
                PathDst = s;
                if (!Parse.CheckPathForName(ref PathDst, true, true))
                goto err;
            }
            else            // PathSrc
            {
                src = new CPathSrc();
                if (!Parse.SplitPathForDir(s, out src.PathDir, out src.PathMask, true, true))
                goto err;
                PathSrc.Add(src);
            }
            p++;
            continue;
        err:
            throw new UserException("Error in argument #" + n +
                    " \"" + s + "\".");
        }
        PathSrc.TrimExcess();
        // Also catches a call with only the output path, or with no arguments at all.
        if (PathSrc.Count < 1)
        throw new UserException("Missing arguments.");
        return;
    }
}//class
}//namespace
