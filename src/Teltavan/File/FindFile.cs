/*
 * Lists directory entries through the Win32 find-first and find-next calls and turns them into
 * lists of entry records, names or full paths. FindFile is both the enumerable and the enumerator.
 * Each MoveNext overwrites the FindData fields it inherits, and Current hands back that same
 * object, so a caller that keeps an entry must copy it with Clone or take its Name. The static
 * helpers build a search pattern by plain concatenation of a base path and a mask. They filter by
 * the directory, hidden and system attributes, and can keep results sorted by inserting each one
 * at its binary-search position. Each helper wraps its FindFile in a using block, so the find
 * handle is released when enumeration ends or is left early.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Teltavan
  {
   namespace File
     {
      /// <summary>
      /// Holds one directory entry's attributes, UTC times, 64-bit length and long and short names;
      /// FindFile fills these fields in place on each step.
      /// </summary>
      public class FindData
        {
         public System.IO.FileAttributes Attributes;
         public DateTime CreationTimeUtc;
         public DateTime LastAccessTimeUtc;
         public DateTime LastWriteTimeUtc;
         public long Length;
         public string Name;
         /// <summary>
         /// Null, not empty, when the entry has no alternate name.
         /// </summary>
         public string ShortFileName;

         /// <summary>A plain copy, kept when the search goes on.</summary>
         public FindData Clone()
           {
            FindData fd = new FindData();

            fd.Attributes = Attributes;
            fd.CreationTimeUtc = CreationTimeUtc;
            fd.LastAccessTimeUtc = LastAccessTimeUtc;
            fd.LastWriteTimeUtc = LastWriteTimeUtc;
            fd.Length = Length;
            fd.Name = Name;
            fd.ShortFileName = ShortFileName;
            return fd;
           }
        }

      /// <summary>
      /// One instance serves a single pass: GetEnumerator returns this and Reset throws, so listing
      /// a path again needs a new FindFile. PathName is passed as-is to FindFirstFileW and may hold
      /// wildcards.
      /// </summary>
      public class FindFile : FindData, IEnumerable, IEnumerator, IDisposable
        {
         /// <summary>
         /// Null until the first MoveNext; whether it is null decides between FindFirstFileW and
         /// FindNextFileW.
         /// </summary>
         private API.SafeFindHandle hFindFile;

         private string _PathName;

         public FindFile(string PathName)
           {
            if (PathName == null)
              {
               throw new ArgumentNullException("PathName");
              }
            _PathName = PathName;
           }

         // Implementation of IDisposable.
         public void Dispose()
           {
            // Skips disposal when no search was started or when FindFirstFileW returned an invalid
            // handle.
            if (hFindFile != null && !hFindFile.IsInvalid)
              {
               hFindFile.Dispose();
              }
           }

         /// <summary>IEnumerable implementation.</summary>
         public IEnumerator GetEnumerator()
           {
            return (IEnumerator)this;
           }

         /// <summary>IEnumerator implementation.</summary>
         public object Current
           {
            // Returns this same object on every step, so its fields change under any reference the
            // caller keeps.
            get { return (FindData)this; }
           }

         /// <summary>IEnumerator implementation.</summary>
         public void Reset()
           {
            // Throws because the find handle can only move forward through the listing.
            throw new InvalidOperationException();
           }

         /// <summary>IEnumerator implementation.</summary>
         public bool MoveNext()
           {
            API.WIN32_FIND_DATA wfd;

            // Loops until an entry other than the dot entries is found or the search ends, so
            // callers never see "." or "..".
            do
              {
               // Find file, or next file...
               if (hFindFile == null)
                 {
                  hFindFile = API.FindFirstFileW(_PathName, out wfd);

                  if (hFindFile.IsInvalid)                                      // No valid handle ?
                    {
                     // Check last error.
                     int ErrorCode = Marshal.GetLastWin32Error();

                     // These errors mean nothing can be listed, so the enumeration just ends as
                     // empty; any other error throws with the pattern in the message.
                     if (ErrorCode != 2 &&                                      // File not found.
                         ErrorCode != 3 &&                                      // Path not found.
                         ErrorCode != 21 &&                                     // Device not ready.
                         ErrorCode != 5 &&                                      // Access denied.
                         ErrorCode != 53 &&                                     // Network path not found.
                         ErrorCode != 64 &&                                     // Network name deleted.
                         ErrorCode != 65)                                       // Network access denied.
                      {
                       API.ThrowLastWin32Error(String.Format("Find first file error of \"{0}\".", _PathName));
                      }

                     // End of file list for search directory.
                     return false;
                    }
                 }
               else                                                             // Handle is already valid ...
                 {
                  if (!API.FindNextFileW(hFindFile, out wfd))                   // ... so continue search.
                    {
                     // Check last error.
                     int ErrorCode = Marshal.GetLastWin32Error();

                     if (ErrorCode != 18)                                       // Ignore "no more files" ...
                      {
                       // ... this error when reaching end of list.
                       API.ThrowLastWin32Error(String.Format("Find next file error of \"{0}\".", _PathName));
                      }

                     // End of file list for search directory.
                     return false;
                    }
                 }
              }
             while (wfd.cFileName == "." || wfd.cFileName == "..");             // Skip "." and ".." directories !

            Attributes = (System.IO.FileAttributes)wfd.dwFileAttributes;
            CreationTimeUtc = API.DateTimeFromWin32FileTime(wfd.ftCreationTimeLow, wfd.ftCreationTimeHigh);
            LastAccessTimeUtc = API.DateTimeFromWin32FileTime(wfd.ftLastAccessTimeLow, wfd.ftLastAccessTimeHigh);
            LastWriteTimeUtc = API.DateTimeFromWin32FileTime(wfd.ftLastWriteTimeLow, wfd.ftLastWriteTimeHigh);
            // Joins the two 32-bit halves of the size; for example high 1 and low 0 give
            // 4294967296.
            Length = (wfd.nFileSizeLow | ((long)wfd.nFileSizeHigh << 32));
            Name = wfd.cFileName;
            if (wfd.cAlternateFileName != null && wfd.cAlternateFileName.Length > 0)
              {
               ShortFileName = wfd.cAlternateFileName;
              }
            else
              {
               ShortFileName = null;
              }

            // New entry found in directory search ! 
            return true;
           }

         /// <summary>
         /// Returns cloned records for entries matching PathBase + PathMask, so PathBase must
         /// already end in a separator if one is needed. AllowDir and AllowFile select which kinds
         /// pass, and hidden or system entries pass only with AllowHiddenSystem. With Comp the list
         /// stays sorted as it grows; with null it keeps the order the search returned.
         /// </summary>
         public static List<FindData> Dir(string PathBase, string PathMask, bool AllowDir, bool AllowFile, bool AllowHiddenSystem, IComparer<FindData> Comp)
           {
            List<FindData> FindDataList = new List<FindData>(256);
            int pos;

            using (FindFile ffSearchDir = new FindFile(PathBase + PathMask))
              {
               foreach (FindData FoundData in ffSearchDir)                      // Enumerate found files.
                 {
                  if ((AllowDir && (FoundData.Attributes & FileAttributes.Directory) != 0) ||
                      (AllowFile && (FoundData.Attributes & FileAttributes.Directory) == 0))
                    {
                     if (AllowHiddenSystem ||
                         ((FoundData.Attributes & FileAttributes.Hidden) == 0 &&
                          (FoundData.Attributes & FileAttributes.System) == 0))
                       {
                        // Cloned because FoundData is the enumerator itself and is overwritten by
                        // the next step.
                        FindData FoundDataClone = FoundData.Clone();

                        if (Comp != null)                                       // Result should be sorted...
                          {
                           // Inserts at the binary-search point. In [a, c] a new b is not found,
                           // BinarySearch gives ~1, and ~~1 = 1 places b between them. An equal
                           // entry is found instead and the new one goes at its index, so
                           // duplicates are kept.
                           pos = FindDataList.BinarySearch(FoundDataClone, Comp); // ...using given compare class.

                           if (pos < 0)
                             {
                              pos = ~pos;                                       // Absolutely spoken, this is only needed if duplicate entries are checked.
                             }

                           FindDataList.Insert(pos, FoundDataClone);
                          }
                        else
                          {
                           // Unsorted: Just add element at end of list...
                           FindDataList.Add(FoundDataClone);
                          }
                       }
                    }
                 }
              }

            return FindDataList;
           }

         /// <summary>
         /// Returns directory names only. When FindDataList is null it does a fresh search of
         /// PathBase + "*"; otherwise it filters the given list and does not use PathBase. Sorting
         /// is ordinal: by insertion for a fresh search, or by one Sort call afterwards for a given
         /// list.
         /// </summary>
         public static List<string> SubDir(List<FindData> FindDataList, string PathBase, bool AllowHiddenSystem, bool DoSort)
           {
            List<string> Names = new List<string>(256);

            if (FindDataList == null)
              {
               int pos;

               using (FindFile ffSearchDir = new FindFile(PathBase + "*"))
                 {
                  foreach (FindData FoundData in ffSearchDir)                   // Enumerate found files.
                    {
                     if ((FoundData.Attributes & FileAttributes.Directory) != 0)
                       {
                        if (AllowHiddenSystem ||
                            ((FoundData.Attributes & FileAttributes.Hidden) == 0 &&
                             (FoundData.Attributes & FileAttributes.System) == 0))
                          {
                           if (DoSort)
                             {
                              // Ordinal comparison gives a culture-independent, case-sensitive
                              // order.
                              pos = Names.BinarySearch(FoundData.Name, StringComparer.Ordinal);

                              if (pos < 0)
                                {
                                 pos = ~pos;                                    // Absolutely spoken, this is only needed if duplicate entries are checked.
                                }

                              Names.Insert(pos, FoundData.Name);
                             }
                           else
                             {
                              Names.Add(FoundData.Name);
                             }
                          }
                       }
                    }
                 }
              }
            else
              {
               foreach (FindData FoundData in FindDataList)                 // Enumerate given list.
                 {
                  if ((FoundData.Attributes & FileAttributes.Directory) != 0)
                    {
                     if (AllowHiddenSystem ||
                         ((FoundData.Attributes & FileAttributes.Hidden) == 0 &&
                          (FoundData.Attributes & FileAttributes.System) == 0))
                       {
                        Names.Add(FoundData.Name);
                       }
                    }
                 }
               if (DoSort)
                 {
                  Names.Sort(StringComparer.Ordinal);
                 }
              }

            return Names;
           }

         /// <summary>
         /// QuickDirs returns all directory names, unsorted.
         /// </summary>
         public static List<string> QuickDirs(string PathBase, bool AllowHiddenSystem)
           {
            // The order is whatever the find calls return; MoveNext has already removed the dot
            // entries.
            List<string> Names = new List<string>(256);

            using (FindFile ffSearchDir = new FindFile(PathBase + "*"))
              {
               foreach (FindData FoundData in ffSearchDir)                      // Enumerate found files.
                 {
                  if ((FoundData.Attributes & FileAttributes.Directory) != 0)
                    {
                     if (AllowHiddenSystem ||
                         ((FoundData.Attributes & FileAttributes.Hidden) == 0 &&
                          (FoundData.Attributes & FileAttributes.System) == 0))
                       {
                        Names.Add(FoundData.Name);
                       }
                    }
                 }
              }

            return Names;
           }

         /// <summary>
         /// Like Dir, but returns full paths built as PathBase + Name instead of records. With
         /// DoSort the paths stay in ordinal order, and since they share the prefix this orders
         /// them by name.
         /// </summary>
         public static List<string> GetEntries(string PathBase, string PathMask, bool AllowDir, bool AllowFile, bool AllowHiddenSystem, bool DoSort)
           {
            List<string> Entries = new List<string>(256);
            int pos;
            string s;

            using (FindFile ffSearchDir = new FindFile(PathBase + PathMask))
              {
               foreach (FindData FoundData in ffSearchDir)                      // Enumerate found files.
                 {
                  if ((AllowDir && (FoundData.Attributes & FileAttributes.Directory) != 0) ||
                      (AllowFile && (FoundData.Attributes & FileAttributes.Directory) == 0))
                    {
                     if (AllowHiddenSystem ||
                         ((FoundData.Attributes & FileAttributes.Hidden) == 0 &&
                          (FoundData.Attributes & FileAttributes.System) == 0))
                       {
                        s = PathBase + FoundData.Name;
                        
                        if (DoSort)
                          {
                           pos = Entries.BinarySearch(s, StringComparer.Ordinal);

                           if (pos < 0)
                             {
                              pos = ~pos;                                       // Absolutely spoken, this is only needed if duplicate entries are checked.
                             }

                           Entries.Insert(pos, s);
                          }
                        else
                          {
                           Entries.Add(s);
                          }
                       }
                    }
                 }
              }

            return Entries;
           }

         /// <summary>
         /// Returns a copy of the first entry that matches PathName, or null when nothing matches
         /// or the search ends on one of the errors MoveNext treats as empty. The using block still
         /// disposes the handle, even though the loop returns on its first step.
         /// </summary>
         public static FindData GetFindData(string PathName)
           {
            using (FindFile ffSearchDir = new FindFile(PathName))
              {
               foreach (FindData FoundData in ffSearchDir)                      // Enumerate found files.
                 {
                  return FoundData.Clone();                                     // Returns with found first.
                 }
              }

            return null;
           }
        }
     }
  }
