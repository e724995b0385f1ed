/*
 * Decides whether a path pattern matches anything that qualifies and reports the answer as the
 * exit code. StartUp parses the arguments into the option flags, the path and an optional age
 * limit. Run then enumerates the matches of PathName and stops at the first entry that qualifies.
 * CmdExe returns 1 when such an entry exists and 0 otherwise. /d counts only directories, /b
 * counts directories as well as files, and /z ignores zero-length files.
 */
using System;
using System.IO;
using Teltavan;
using Teltavan.File;

namespace EVVETIA
{
public class errexist : ICommand
{
    /// <summary>
    /// Set from the first positional argument once Parse.CheckPathForExist accepts it; Run hands it
    /// to FindFile.
    /// </summary>
    string  PathName;
    TimeSpan    TimeLimit;
    bool    OptZ;
    bool    OptD;
    bool    OptB;
    /// <summary>
    /// Set once a second positional argument is seen; TimeLimit is only read when this is true.
    /// </summary>
    bool    TimeLimitUsed;
    //
    ///<summary>Executes CMD.</summary>
    public int CmdExe()
    {
        StartUp();
        if (Run())
        return 1;
        return 0;
    }
    ///<summary>Main process.</summary>
    public bool Run()
    {
    // Get now time.
        DateTime    now = DateTime.UtcNow;
    // Exec process.
        if (TimeLimitUsed)
        now = now.Subtract(TimeLimit);
        // The first qualifying entry ends the search, so the result does not depend on how many
        // entries match.
        using (FindFile Search = new FindFile(PathName))
        foreach (FindData Entry in Search)
        {
        // Attributes.
            FileAttributes atrib = Entry.Attributes;
            // Directories never go through the age or length checks. With /d or /b any matching
            // directory is enough; otherwise directories are skipped.
            if ((atrib & FileAttributes.Directory) != 0)
            {
                if (!OptD && !OptB)
                continue;
                else
                return true;
            }
        // Files.
            if (OptD    == false)
            {
                // now already holds the cutoff, so a file qualifies when it was written at or
                // after it. With a limit of 0:10:00 only files written in the last ten minutes
                // pass.
                if (!TimeLimitUsed || Entry.LastWriteTimeUtc >= now)
                {
                    if (!OptZ || Entry.Length != 0)
                    return true;
                }
            }
        }
        return false;
    }
    ///<summary>Verify the arguments.</summary>
    private void StartUp()
    {
        int n;          // Number of argument.
        int p;          // Position index in argument.
        string  s;      // The argument string.
        int l;          // Length of the argument string.
        char    a;      // Upper case option char.
        OptZ    = false;
        OptD    = false;
        OptB    = false;
        TimeLimitUsed = false;
        n = 0;
        p = 0;
        //
        while (null != (s = Args.GetNext()))
        {
            n++;
            l = s.Length;
            if (l <= 0) // empty
            goto err;
            if (s[0] == '/')    // option
            {
                if (l != 2)
                goto err;
                // Options are exactly two characters and case-insensitive, so /Z equals /z; they
                // may come before or after the positional arguments.
                a = Char.ToUpperInvariant(s[1]);
                switch (a)
                {
                case 'Z':   OptZ    = true; break;
                case 'D':   OptD    = true; break;
                case 'B':   OptB    = true; break;
                default:    goto err;
                }
            }
            else
            {
                if      (p == 0)    // PathName
                {
                    PathName = s;
                    if (!Parse.CheckPathForExist(ref PathName, true, true))
                    goto err;
                }
                else if (p == 1)    // TimeLimit
                {
                    TimeLimitUsed   = true;
                    if (!ParseTimeSpan(s, out TimeLimit))
                    goto err;
                }
                else
                goto err;
                p++;
            }
            continue;
        err:
            throw new UserException("Error in argument #" + n +
                    " \"" + s + "\".");
        }
        if (OptD && OptB)
        throw new UserException("Only one of the options /d and /b may be used.");
        if (p <= 0)
        throw new UserException ("Missing arguments.");
        return;
    }
    ///<summary>Converts string to TimeSpan.</summary>
    private bool ParseTimeSpan(string Str, out TimeSpan ts)
    {
        int h, m, s;
        // The out value must be assigned on every path, so the default is what a false result
        // carries.
        ts = default(TimeSpan);
    // Empty
        if (String.IsNullOrEmpty(Str))
        return false;
    // hh:mm:ss
        string[]    Array = Str.Split(new char[]{':'});
        // Exactly three colon-separated fields are required; "10:00" is rejected.
        if (Array.Length != 3)
        return false;
        if (!Format.Int32TryParseArgOptHex(Array[0], out h))
        return false;
        if (!Format.Int32TryParseArgOptHex(Array[1], out m))
        return false;
        if (!Format.Int32TryParseArgOptHex(Array[2], out s))
        return false;
        // Fields above their usual range are not rejected here, so 0:90:0 becomes one hour thirty
        // minutes. The TimeSpan constructor throws if the total is outside its range.
        ts = new TimeSpan (h, m, s);
        return true;
    }
}//class
}//namespace
