/*
 * Compares two directory trees entry by entry, prints one line per mismatch and returns a bit mask
 * of the kinds of mismatch found. CmdExe has StartUp parse the arguments into instance fields,
 * then ProcDirs walks both trees in step. For each directory pair, ProcOneDir builds two
 * name-sorted lists with MakeList and looks up each first-side entry in the second list by binary
 * search. It marks the matches Processed and afterwards reports the unmarked second-side entries
 * as extras. StartUp must run first, because every other method reads the options, exception list
 * and buffers it sets.
 */
using Teltavan;
using Teltavan.File;
using Teltavan.Time;
using System;
using System.Collections.Generic;
using System.IO;

// ============================================================================
namespace EVVETIA
{
// ============================================================================

public class compdir : ICommand
{
#region Class Data
//
// DirData
//
private class DirData : IComparable<DirData>
{
 /// <summary>
 /// Set when an entry of the second directory is matched by one of the first; entries still false
 /// afterwards are reported as extras.
 /// </summary>
 public bool                    Processed;
 public FileAttributes          Attributes;
 public DateTime                FileTime;
 public long                    Length;
 public string                  NameOriginal;
 /// <summary>
 /// The sort and search key, so names that differ only in case count as the same entry.
 /// </summary>
 public string                  NameUpper;

//
// Create for entry in directory.
//
public DirData(FindData FD)
{
 Processed = false;
 Attributes = FD.Attributes;
 FileTime  = FD.LastWriteTimeUtc;
 Length = FD.Length;
 NameOriginal = FD.Name;
 NameUpper = FD.Name.ToUpperInvariant();
}

//
// Create entry for search.
//
public DirData(string SearchName)
{
 Processed = false;
 Attributes = FileAttributes.Normal;
 FileTime  = DateTime.MinValue;
 Length = 0;
 NameOriginal = null;
 // CompareTo reads only NameUpper, so the other fields of a search key never matter.
 NameUpper = SearchName.ToUpperInvariant();
}

//
// Compare two entries.
//
public int CompareTo(DirData Other)
{
 // Ordinal order of the uppercased names; MakeList's insertions and Search both depend on this
 // same ordering.
 return String.CompareOrdinal(NameUpper, Other.NameUpper);
}

//
// Search for Entry in Directory List using a binary search.
// Returns: index of entry if found, two's-complement bit flipped index if not found.
//
public static int Search(List<DirData> RecList, string Find)
{
 DirData SearchItem = new DirData(Find);
return RecList.BinarySearch(SearchItem);
}

}//class DirData

/// <summary>
/// Only these attribute bits take part in /A comparison; any other bits are masked off first.
/// </summary>
const int AttribMask = (int)(FileAttributes.Archive
                     | FileAttributes.Compressed
                     | FileAttributes.Directory
                     | FileAttributes.Encrypted
                     | FileAttributes.Hidden
                     | FileAttributes.ReadOnly
                     | FileAttributes.System);
/// <summary>
/// 32768 bytes per read chunk, used for both buffers.
/// </summary>
const int BufferSize = 1024*32;

string ArgPathDir1;
string ArgPathDir2;
List<string> ExceptList;
CS.FileTimeResolution FileTimeRes;

bool OptN;  // Only NORMAL files
bool OptS;  // Compare sizes
bool OptT;  // Compare timestamps
bool OptA;  // Compare Attributes
bool OptC;  // Compare contents
bool OptF;  // Process only named files in main dir, not sub-dirs
string FileMask;
/// <summary>
/// Bits are ORed in: 0x01 missing, 0x02 size, 0x04 time, 0x08 attributes, 0x10 contents, 0x20
/// extra; a missing file plus an extra file gives 0x21.
/// </summary>
int ErrorLevel;
byte[] ByteBuffer1;
byte[] ByteBuffer2;
#endregion

public int CmdExe()
{
 StartUp();

 Console.WriteLine("Compare \"" + ArgPathDir1 + "\" with \"" + ArgPathDir2 + "\"");
 ErrorLevel = 0;
 // CompFile is only reached when OptC is set, so the buffers are allocated only then.
 if (OptC)
 {
  ByteBuffer1 = new byte[BufferSize];
  ByteBuffer2 = new byte[BufferSize];
 }
 ProcDirs(ArgPathDir1, ArgPathDir2);
 if (ErrorLevel == 0) Console.WriteLine("No mismatches found.");
return ErrorLevel;
}


//
// Check all items in current directory, recurse into directories.
//
private void ProcDirs(string PathDir1, string PathDir2)
{
 List<string> d1 = ProcOneDir(PathDir1, PathDir2);
 if (d1 != null)
 foreach (string p1 in d1)
 {
  // Names are appended directly to the path strings, so each subdirectory path is built with a
  // trailing backslash.
  ProcDirs(PathDir1 + p1 + "\\", PathDir2 + p1 + "\\");
 }
}


//
// Check all items in current directory.
//
// Returns list of directory names (if not OptF).
//
private List<string> ProcOneDir(string PathDir1, string PathDir2)
{
 List<DirData> d1 = MakeList(PathDir1);
 List<DirData> d2 = MakeList(PathDir2);
 List<string>  dx = null;
 // With OptF, dx stays null and ProcDirs skips recursion; AllowedEntry rejects directories then,
 // so dx.Add is never reached.
 if (!OptF)
  dx = new List<string>(d1.Count);
 
 int i2;
 string PathNameDir1;
 bool IsDir;
 DirData Found;
 foreach (DirData e1 in d1)
 {
  PathNameDir1 = PathDir1 + e1.NameOriginal;
  if (AllowedEntry(PathNameDir1, e1.Attributes))
  {
   IsDir = (e1.Attributes & FileAttributes.Directory) != 0;
   Found = null;
   i2 = DirData.Search(d2, e1.NameUpper);
   if (i2 >= 0)
   {
    Found = d2[i2];
    // If one side holds a file and the other a directory of the same name, both are reported: this
    // one as not existing, and the unprocessed second entry later as extra.
    if ((IsDir) != ((Found.Attributes & FileAttributes.Directory) != 0))
    {
     Found = null;
    }
    else
    {
     Found.Processed = true;
    }
   }
   if (Found == null)
   {
    if (IsDir) PathNameDir1 += '\\';
    Console.WriteLine("#1 Does not exist: " + PathNameDir1);
    ErrorLevel |= 0x01;
    continue;
   }
   if (IsDir)
   {
    // Matched directories get no further checks here; their names are returned for recursion.
    dx.Add(e1.NameOriginal);
   }
   else if (OptS && (e1.Length != Found.Length))
   {
    Console.WriteLine("#2 Different size: " + PathNameDir1);
    ErrorLevel |= 0x02;
   }
   else if (OptT && CS.CompareFileTime(e1.FileTime, Found.FileTime, FileTimeRes) != 0)
   {
    Console.WriteLine("#3 Different date/time: " + PathNameDir1);
    ErrorLevel |= 0x04;
   }
   else if (OptA && !CompAttrib(e1.Attributes, Found.Attributes))
   {
    Console.WriteLine("#4 Different file attributes: " + PathNameDir1);
    ErrorLevel |= 0x08;
   }
   else if (OptC && !CompFile(PathNameDir1, PathDir2 + Found.NameOriginal))
   {
    Console.WriteLine("#5 Not equal: " + PathNameDir1);
    ErrorLevel |= 0x10;
   }
  }
 }
 if (!OptF) dx.TrimExcess();
 
 string PathNameDir2;
 foreach (DirData e2 in d2)
 {
  if (!e2.Processed)
  {
   PathNameDir2 = PathDir2 + e2.NameOriginal;
   // Second-side entries pass the same filter, so excluded or hidden items are not flagged as
   // extra.
   if (AllowedEntry(PathNameDir2, e2.Attributes))
   {
    if ((e2.Attributes & FileAttributes.Directory) != 0)
    PathNameDir2 = "directory: " + PathNameDir2 + '\\';
    else
    PathNameDir2 = "file: " + PathNameDir2;
    Console.WriteLine("#6 Extra " + PathNameDir2);
    ErrorLevel |= 0x20;
   }
  }
 }

return dx;
}


//
// Make list of entries in directory, sorted uppercase.
//
private List<DirData> MakeList(string Path)
{
 int i1;
 List<DirData> Data = new List<DirData>(256);
 using (FindFile FF = new FindFile(Path + FileMask)) foreach (FindData FD in FF)
 {
  DirData Dat = new DirData(FD);
  // When two names differ only in case, the later one is found as already present and dropped, so
  // only the first is kept.
  i1 = Data.BinarySearch(Dat);
  if (i1 < 0)
  Data.Insert(~i1, Dat);
 }
return Data;
}


private bool CompAttrib(FileAttributes f1, FileAttributes f2)
{
 int a1 = (int)f1 & AttribMask;
 int a2 = (int)f2 & AttribMask;
return a1 == a2;
}


//
// Compare contents of two files.
//
private bool CompFile(string PathName1, string PathName2)
{
 using (FileStream fs1 = Ext.Open(PathName1, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.SequentialScan))
 using (FileStream fs2 = Ext.Open(PathName2, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.SequentialScan))
 {
  Ext.LimitFileSizeLong(fs1.Length);
  Ext.LimitFileSizeLong(fs2.Length);
  long len = fs1.Length;
  if (len != fs2.Length) return false;

  int chunk = BufferSize;
  long done = 0;
  while (done < len)
  {
   // The last chunk is shortened: for a 40000-byte file, 32768 bytes are read first, then 7232.
   if ((len - done) < BufferSize) chunk = (int)(len - done);
   // A failed read counts as the files not being equal.
   if (!Ext.ReadAll(fs1, ByteBuffer1, 0, chunk)
     ||!Ext.ReadAll(fs2, ByteBuffer2, 0, chunk ))
    return false;
   for (int n = 0;  n < chunk;  n++)
   {
    if (ByteBuffer1[n] != ByteBuffer2[n]) return false;
   }
   done += chunk;
  }
 }
return true;
}


private bool AllowedEntry(string FullPath, FileAttributes Attrib)
{
 if (OptN)
 {
  if ((Attrib & FileAttributes.Hidden) != 0 ||
    (Attrib & FileAttributes.System) != 0) return false;
 }
 if (OptF)
 {
  if ((Attrib & FileAttributes.Directory) != 0) return false;
 }
 int i, n = ExceptList.Count;
 if (n > 0)
 {
  string f = FullPath.ToUpperInvariant();
  // Directories get a trailing backslash so an exception string ending in a backslash excludes
  // that directory. Exception strings were uppercased in StartUp and match anywhere in the path as
  // substrings.
  if ((Attrib & FileAttributes.Directory) != 0) f += '\\';
  for (i = 0;  i < n;  i++)
  {
   if (f.IndexOf(ExceptList[i], StringComparison.Ordinal) >= 0) return false;
  }
 }
return true;
}


//
// Analyze argument strings.
//
private void StartUp()
{
 int ArgNumberCounter = 0;   // Will count the arguments.
 int ArgNumberNeed = 0;      // Will count the arguments needed.
 string Arg;
 int argL;

 ExceptList = new List<string>(8);
 FileTimeRes = CS.FileTimeResolution.FAT;

 OptN = false;                     // Default to not compare only normal files.
 OptS = false;                     // Default to not compare sizes.
 OptT = false;                     // Default to not compare timestamps.
 OptA = false;                     // Default to not compare attributes.
 OptC = false;                     // Default to not compare contents.
 OptF = false;                     // Default to compare all files.
 FileMask = "*";                   // Default to all files.

 while ((Arg = Args.GetNext()) != null)
 {
  ArgNumberCounter++;
  argL = Arg.Length;
  if (argL <= 0) goto ARGERROR;
  if (Arg[0] == '/')
  {
   // argL becomes the count of characters after the option letter; a lone "/" fails, and zero
   // means a bare flag.
   argL -= 2;
   if (argL < 0) goto ARGERROR;
   if (argL == 0)
   {
    switch (Char.ToUpperInvariant(Arg[1]))
    {

    case 'B':  goto ARGERROR;

    case 'N': OptN = true;
     break;

    case 'S': OptS = true;
     break;

    case 'A': OptA = true;
     break;

    // Content comparison also turns on size comparison, which CompFile's caller relies on.
    case 'C': OptC = true;
     OptS = true;
     break;

    default:
     goto ARGERROR;
    }
    continue;
   }
   switch (Char.ToUpperInvariant(Arg[1]))
   {

   case 'F': OptF = true;
    // The rest of the argument is the mask; for example, "/F*.TXT" sets FileMask to "*.TXT" and
    // limits the run to the top directory.
    FileMask = Arg.Substring(2);
    if (!Parse.CheckFileNameMask(ref FileMask)) goto ARGERROR;
    break;

   // /R takes exactly one letter that picks the time resolution, and it also enables timestamp
   // comparison.
   case 'R': if (argL != 1) goto ARGERROR;
    switch (Char.ToUpperInvariant(Arg[2]))
    {
    case 'F': FileTimeRes = CS.FileTimeResolution.FAT;
     break;
    case 'U': FileTimeRes = CS.FileTimeResolution.UNIX;
     break;
    case 'N': FileTimeRes = CS.FileTimeResolution.NTFS;
     break;
    default:
     goto ARGERROR;
    }
    OptT = true;
    break;

   default:
    goto ARGERROR;
   }
   continue;
  }
  // The first two positional arguments are the directories; every later one is added to the
  // exception list.
  switch (ArgNumberNeed)
  {
  case 0: ArgPathDir1 = Arg;
   if (!Parse.CheckPathForNoName(ref ArgPathDir1, true, true)) goto ARGERROR;
   break;
  case 1: ArgPathDir2 = Arg;
   if (!Parse.CheckPathForNoName(ref ArgPathDir2, true, true)) goto ARGERROR;
   break;
  default:
   ExceptList.Add(Arg.ToUpperInvariant());
   break;
  }
  ArgNumberNeed++;
 }
 ExceptList.TrimExcess();
 // Fewer than two positional arguments means a directory is missing.
 if (ArgNumberNeed >= 2) return;

throw new UserException("Missing arguments.");
// ArgNumberCounter gives the 1-based position of the argument that failed.
ARGERROR:
throw new UserException("Error in argument #"+ArgNumberCounter+" \""+Arg+"\".");
}

}//class

// ============================================================================
}//namespace
// ============================================================================
