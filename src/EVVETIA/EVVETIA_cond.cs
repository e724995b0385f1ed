/*
 * Lists, deletes or copies the entries of a source directory that match a file mask, choosing each
 * entry by whether an entry of the same name (optionally with its file type replaced) exists in a
 * destination directory. StartUp fills the fields from the arguments, and CmdExe creates the
 * shared AsyncFileIO and calls ProcDir. With /S, ProcDir walks the source tree recursively and
 * keeps the destination path in step. Files are handled unless /D is given, and directories are
 * reported only with /D or /B, which StartUp allows only with "list". The exit code is 0 if any
 * entry matched and 1 otherwise.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace EVVETIA
  {
  public class cond: ICommand
    {
    enum OperType { List, Del, Copy }

    private String PathSrc;
    private String FileMask;
    private String PathDst;
    private OperType Oper;
    private Boolean IfExist;
    private String ReplType;
    private Boolean OptS;
    private Boolean SubDirs;
    private Boolean OptD;
    private Boolean OptB;

    /// <summary>
    /// Set by ProcDir on any match; it decides CmdExe's return value.
    /// </summary>
    private Boolean AnyMatch;
    private Teltavan.File.Cpy.AsynchronousFileIO AsyncFileIO;

    public Int32 CmdExe()
      {
      StartUp();
      // With mask "*", the directory scan in ProcDir already returns every subdirectory, so they
      // are collected there instead of being listed a second time through QuickDirs.
      SubDirs = OptS && FileMask == "*";
      AnyMatch = false;
      AsyncFileIO = null;
      try
        {
        // One AsyncFileIO is shared by every copy in the tree, and the finally block disposes of
        // it even when ProcDir throws.
        AsyncFileIO = new Teltavan.File.Cpy.AsynchronousFileIO(4);
        // The top destination directory is treated as existing, so its entries are looked up.
        ProcDir(PathSrc, PathDst, true);
        }
      finally
        {
        if (AsyncFileIO != null)
          AsyncFileIO.Dispose();
        }
      return AnyMatch ? 0 : 1;
      }

    /// <summary>
    /// DstExist false means DirDst is known to be missing, so lookups are skipped and every entry
    /// counts as having no counterpart.
    /// </summary>
    private void ProcDir(String DirSrc, String DirDst, Boolean DstExist) // Both dirs must end with directory separator char.
      {
      List<String> FindSubDirs = null;
      if (SubDirs)
        FindSubDirs = new List<String>(256);

      using (Teltavan.File.FindFile FindSrc = new Teltavan.File.FindFile(DirSrc + FileMask))
        {
        foreach (Teltavan.File.FindData FD in FindSrc)
          {
          String FilePathSrc = DirSrc + FD.Name;
          // The replacement file type applies to directory names as well as file names when
          // looking up counterparts.
          String FilePathDst = DirDst + ReplaceFileType(FD.Name);
          if ((FD.Attributes & FileAttributes.Directory) != 0) // Directory found.
            {
            if (SubDirs)
              FindSubDirs.Add(FD.Name);
            if (OptD || OptB)
              {
              Teltavan.File.FindData FDDst = DstExist ? Teltavan.File.FindFile.GetFindData(FilePathDst) : null;
              if (FDDst != null && (FDDst.Attributes & FileAttributes.Directory) == 0)
                throw new Teltavan.UserException("Directory \"" + FilePathSrc + "\" is matched to file \"" + FilePathDst + "\".");
              // ifexist selects entries that have a counterpart, and ifnotexist selects those
              // without one.
              if (IfExist == (FDDst != null)) // Both booleans.
                {
                AnyMatch = true;
                Console.WriteLine(FilePathSrc);
                // StartUp permits /D and /B only with "list", so any other operation here is
                // treated as an internal error.
                if (Oper != OperType.List)
                  throw new Teltavan.InternalException();
                }
              }
            }
          else // File found.
            if (!OptD)
              {
              Teltavan.File.FindData FDDst = DstExist ? Teltavan.File.FindFile.GetFindData(FilePathDst) : null;
              if (FDDst != null && (FDDst.Attributes & FileAttributes.Directory) != 0)
                throw new Teltavan.UserException("File \"" + FilePathSrc + "\" is matched to directory \"" + FilePathDst + "\".");
              if (IfExist == (FDDst != null)) // Both booleans.
                {
                AnyMatch = true;
                Console.WriteLine(FilePathSrc);
                if (Oper == OperType.Del)
                  Teltavan.File.API.DelFile(FilePathSrc);
                else if (Oper == OperType.Copy)
                  {
                  // A copy failure is rethrown as a UserException naming both paths, which ends
                  // the whole run.
                  try
                    { Teltavan.File.Cpy.CopyFile(FilePathSrc, FilePathDst, false, AsyncFileIO); }
                  catch (Exception e)
                    { throw new Teltavan.UserException("File copy error of \"" + FilePathSrc + "\" to \"" + FilePathDst + "\":\r\n" + EVVETIA.ExceptionMessage(e)); }
                  }
                else if (Oper != OperType.List)
                  throw new Teltavan.InternalException();
                }
              }
          }
        }

      if (OptS) // Process sub-dirs.
        {
        // When SubDirs is false, the mask may not match directory names, so subdirectories are
        // listed separately with QuickDirs.
        if (FindSubDirs == null) // Do not call QuickDirs if FindSubDirs already set.
          FindSubDirs = Teltavan.File.FindFile.QuickDirs(DirSrc, true);
        FindSubDirs.TrimExcess();
        foreach (String FindDir in FindSubDirs)
          {
          String DirPathSrc = DirSrc + FindDir;
          // Subdirectory names are carried over unchanged, because ReplaceFileType is not applied
          // to the recursion path.
          String DirPathDst = DirDst + FindDir;
          // Once a destination directory is missing, all of its subdirectories are treated as
          // missing without further lookups.
          Boolean SubDstExist = DstExist;
          if (SubDstExist)
            {
            Teltavan.File.FindData FDDst = Teltavan.File.FindFile.GetFindData(DirPathDst);
            SubDstExist = FDDst != null;
            if (SubDstExist && (FDDst.Attributes & FileAttributes.Directory) == 0)
              throw new Teltavan.UserException("Directory \"" + DirPathSrc + "\" is matched to file \"" + DirPathDst + "\".");
            }

          // For "copy" with ifnotexist, a missing destination subdirectory is created so its files
          // have a target. With ifexist, nothing inside a missing directory can match, so none is
          // created.
          if (!SubDstExist && !IfExist && Oper == OperType.Copy)
            {
            Teltavan.File.API.CreateDirectory(DirPathDst);
            SubDstExist = true;
            }

          // Appending the separator keeps the rule that both directories end with one.
          ProcDir(DirPathSrc + Path.DirectorySeparatorChar, DirPathDst + Path.DirectorySeparatorChar, SubDstExist);
          }
        }
      }

    /// <summary>
    /// Without ReplType the name is returned unchanged; otherwise the extension part from
    /// SplitFileName is dropped and ReplType is appended as given.
    /// </summary>
    private String ReplaceFileType(String FileName)
      {
      if (String.IsNullOrEmpty(ReplType))
        return FileName;
      String Name, Ext;
      Teltavan.Str.SplitFileName(FileName, out Name, out Ext);
      return Name + ReplType;
      }

    /// <summary>
    /// Positional arguments are the operation (list, del or copy, in any case), the source path
    /// with its mask, ifexist or ifnotexist, the destination directory and an optional replacement
    /// file type. The options /S, /D and /B are exactly two characters long and may appear
    /// anywhere.
    /// </summary>
    private void StartUp()
      {
      Int32 ArgCtr = 0;
      Int32 FileCtr = 0;
      ReplType = null;
      OptS = false;
      OptD = false;
      OptB = false;

      String Arg;
      while ((Arg = EVVETIA.Args.GetNext()) != null)
        {
        ArgCtr++;
        Int32 ArgLen = Arg.Length;

        if (ArgLen <= 0)
          goto Error;

        if (Arg[0] == '/')
          {
          if (ArgLen != 2)
            goto Error;
          switch (Char.ToUpperInvariant(Arg[1]))
            {
            case 'S':
              OptS = true;
              break;

            case 'D':
              OptD = true;
              break;

            case 'B':
              OptB = true;
              break;

            default:
              goto Error;
            }
          continue; // Get next argument.
          }

        // Non-option arguments are all required.
        if (FileCtr == 0)
          {
          String Pattern = Arg.ToLowerInvariant();
          if (Pattern == "list")
            Oper = OperType.List;
          else if (Pattern == "del")
            Oper = OperType.Del;
          else if (Pattern == "copy")
            Oper = OperType.Copy;
          else
            goto Error;
          }
        else if (FileCtr == 1)
          {
          // The directory part goes into PathSrc and the name part becomes FileMask.
          if (!Teltavan.File.Parse.SplitPathForDir(Arg, out PathSrc, out FileMask, true, true))
            goto Error;
          }
        else if (FileCtr == 2)
          {
          String Pattern = Arg.ToLowerInvariant();
          if (Pattern == "ifexist")
            IfExist = true;
          else if (Pattern == "ifnotexist")
            IfExist = false;
          else
            goto Error;
          }
        else if (FileCtr == 3)
          {
          PathDst = Arg;
          if (!Teltavan.File.Parse.CheckPathForNoName(ref PathDst, true, true))
            goto Error;
          }
        else if (FileCtr == 4)
          {
          ReplType = Arg;
          if (!Teltavan.File.Parse.CheckFileNameOnly(ref ReplType))
            goto Error;
          }
        else
          goto Error;
        FileCtr++;
        }

      // These checks run after all arguments are read, so the order of the options relative to the
      // operation does not matter.
      if (OptD || OptB)
        {
        if (Oper != OperType.List)
          throw new Teltavan.UserException("Options /d and /b may only be used with \"list\".");
        if (OptD && OptB)
          throw new Teltavan.UserException("Only one of the options /d and /b may be used.");
        }

      if (FileCtr < 4) // 5th argument ReplType is optional.
        throw new Teltavan.UserException("Missing arguments.");
      return;

    Error:
      throw new Teltavan.UserException("Error in argument #" + ArgCtr + " \"" + Arg + "\".");
      }
    }
  }
