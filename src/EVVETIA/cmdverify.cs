/*
 * Parses command-line switches and one required verification level, then checks the named
 * environment variables, directories and files, and creates directories that are missing. StartUp
 * fills six name lists from the arguments. Verify walks those lists in a fixed order, and CmdExe
 * runs the two in sequence. Every check throws a Teltavan.UserException on the first failure, so
 * no later entry or list is examined once one fails.
 */
using System;
using System.IO;
using System.Security;


namespace EVVETIA
{

public class cmdverify:ICommand
{
/// <summary>
/// Level from the positional argument, 0 to 2; levels 1 and 2 prefill the environment lists with
/// standard Windows variable names.
/// </summary>
private int                                     VerifyLevel;
/// <summary>
/// Variables that must only be defined (/E); their values are not inspected.
/// </summary>
private System.Collections.Generic.List<string> ListEnvVar;
/// <summary>
/// Variables that must be defined and hold a valid, rooted, existing directory (/P, plus the level
/// defaults).
/// </summary>
private System.Collections.Generic.List<string> ListEnvDir;
/// <summary>
/// Variables that may be undefined but, when defined, must hold a valid, rooted, existing directory
/// (/O, plus ProgramFiles(x86) at level 1 or higher).
/// </summary>
private System.Collections.Generic.List<string> ListEnvOpt;
/// <summary>
/// Directories given directly that must be valid, rooted and existing (/D).
/// </summary>
private System.Collections.Generic.List<string> ListDirPath;
/// <summary>
/// Files given directly that must be valid, rooted and existing (/F).
/// </summary>
private System.Collections.Generic.List<string> ListFilePath;
/// <summary>
/// Directories that must be valid and rooted and are created when absent (/M).
/// </summary>
private System.Collections.Generic.List<string> ListMkDir;
/// <summary>
/// Set by /V; parsing finishes before Verify runs, so it applies wherever /V appears among the
/// arguments.
/// </summary>
private bool                                    Verbose;

public int CmdExe()
    {
    // StartUp must run first: it allocates the lists that Verify iterates, and it throws before
    // any check when the arguments are malformed.
    StartUp();

    Verify();

    // Verify throws on any failed check, so this return is reached only when every list passed.
    return 143;
    }

private void Verify()
    {
    // Passes run in this order: plain variables, required directory variables, optional directory
    // variables, directories, files, then directories to create; entries within a list keep their
    // argument order.
    foreach (string v in this.ListEnvVar)
        {
        string env      = Environment.GetEnvironmentVariable(v);

        if (env == null)
            {
            throw new Teltavan.UserException("Missing environment variable \"" + v + "\".");
            }

        if (this.Verbose)
            {
            Console.WriteLine("Verified defined environment variable: " + v + "=" + env);
            }
        }

    foreach (string v in this.ListEnvDir)
        {
        string env      = Environment.GetEnvironmentVariable(v);
        string name     = env;

        if (name == null)
            {
            throw new Teltavan.UserException("Missing environment variable \"" + v + "\".");
            }

        // CheckPathForName takes name by reference and may rewrite it; the rooted and existence
        // checks use the rewritten value, while error messages quote the raw value env.
        if (!Teltavan.File.Parse.CheckPathForName(ref name,false,false))
            {
            throw new Teltavan.UserException("Invalid directory in environment variable \"" + v + "=" + env + "\".");
            }

        if (!Teltavan.File.Parse.CheckPathRooted(name))
            {
            throw new Teltavan.UserException("Not rooted directory in environment variable \"" + v + "=" + env + "\".");
            }

        // Every directory existence check in this method uses this same flag combination; the file
        // check uses a different one.
        if (!Teltavan.File.Ext.Exist(name,true,false,false))
            {
            throw new Teltavan.UserException("Directory in environment variable \"" + v + "=" + env + "\" does not exist.");
            }

        if (this.Verbose)
            {
            Console.WriteLine("Verified existing environment path:    " + v + "=" + env);
            }
        }

    foreach (string v in this.ListEnvOpt)
        {
        string env      = Environment.GetEnvironmentVariable(v);
        string name;

        // An undefined optional variable is not an error; it is only reported in verbose mode.
        if (env != null)
            {
            name = env;

            if (!Teltavan.File.Parse.CheckPathForName(ref name,false,false))
                {
                throw new Teltavan.UserException("Invalid directory in environment variable \"" + v + "=" + env + "\".");
                }

            if (!Teltavan.File.Parse.CheckPathRooted(name))
                {
                throw new Teltavan.UserException("Not rooted directory in environment variable \"" + v + "=" + env + "\".");
                }

            if (!Teltavan.File.Ext.Exist(name,true,false,false))
                {
                throw new Teltavan.UserException("Directory in environment variable \"" + v + "=" + env + "\" does not exist.");
                }

            if (this.Verbose)
                {
                Console.WriteLine("Verified existing environment path:    " + v + "=" + env);
                }
            }
        else
            {
            if (this.Verbose)
                {
                Console.WriteLine("Optional environment not defined:      " + v);
                }
            }
        }

    foreach (string d in this.ListDirPath)
        {
        string name     = d;

        if (!Teltavan.File.Parse.CheckPathForName(ref name,false,false))
            {
            throw new Teltavan.UserException("Invalid directory \"" + d + "\".");
            }

        if (!Teltavan.File.Parse.CheckPathRooted(name))
            {
            throw new Teltavan.UserException("Not rooted directory \"" + d + "\".");
            }

        if (!Teltavan.File.Ext.Exist(name,true,false,false))
            {
            throw new Teltavan.UserException("Directory \"" + d + "\" does not exist.");
            }

        if (this.Verbose)
            {
            Console.WriteLine("Verified existing directory:           " + d);
            }
        }

    foreach (string f in this.ListFilePath)
        {
        string name     = f;

        if (!Teltavan.File.Parse.CheckPathForName(ref name,false,false))
            {
            throw new Teltavan.UserException("Invalid file \"" + f + "\".");
            }

        if (!Teltavan.File.Parse.CheckPathRooted(name))
            {
            throw new Teltavan.UserException("Not rooted file \"" + f + "\".");
            }

        // Uses the flag combination applied to files, not the one used for directories.
        if (!Teltavan.File.Ext.Exist(name,false,true,true))
            {
            throw new Teltavan.UserException("File \"" + f + "\" does not exist.");
            }

        if (this.Verbose)
            {
            Console.WriteLine("Verified existing file:                " + f);
            }
        }

    // Runs only after every earlier list passed, so nothing is created when any verification
    // fails; each path must still parse and be rooted before it is created.
    foreach (string m in this.ListMkDir)
        {
        string name     = m;

        if (!Teltavan.File.Parse.CheckPathForName(ref name,false,false))
            {
            throw new Teltavan.UserException("Invalid directory \"" + m + "\".");
            }

        if (!Teltavan.File.Parse.CheckPathRooted(name))
            {
            throw new Teltavan.UserException("Not rooted directory \"" + m + "\".");
            }

        if (Teltavan.File.Ext.Exist(name,true,false,false))
            {
            if (this.Verbose)
                {
                Console.WriteLine("Verified directory exists:             " + m);
                }
            }
        else
            {
            // Only a missing directory reaches this call; an existing one is left as it is.
            Teltavan.File.API.CreateDirectory(name);
            if (this.Verbose)
                {
                Console.WriteLine("Verified directory created:            " + m);
                }
            }
        }
    }

/// <summary>
/// ArgNdx is the 1-based position of the offending argument among those read by StartUp.
/// </summary>
private static Teltavan.UserException ArgError(int ArgNdx, string arg)
    {
    return new Teltavan.UserException("Error in argument #" + ArgNdx + " \"" + arg + "\".");
    }

private void StartUp()
    {
    // Order counts accepted positional arguments; exactly one is required.
    int ArgNdx  = 0;
    int Order   = 0;

    this.ListEnvVar     = new System.Collections.Generic.List<string>(32);
    this.ListEnvDir     = new System.Collections.Generic.List<string>(32);
    this.ListEnvOpt     = new System.Collections.Generic.List<string>(32);
    this.ListDirPath    = new System.Collections.Generic.List<string>(32);
    this.ListFilePath   = new System.Collections.Generic.List<string>(32);
    this.ListMkDir      = new System.Collections.Generic.List<string>(32);
    this.Verbose        = false;

    string arg;
    while ((arg = EVVETIA.Args.GetNext()) != null)
        {
        ArgNdx++;

        int ArgLen = arg.Length;

        // An empty argument skips both branches and falls through to the error at the end of the
        // loop.
        if (ArgLen > 0)
            {
            if (arg[0] == '/')
                {
                // After this, ArgLen is the length of the part that follows the slash and the
                // switch letter: "/" alone gives -1 and is rejected, "/V" gives 0, and "/ETEMP"
                // gives 4.
                ArgLen -= 2;
                if (ArgLen < 0)
                    {
                    throw ArgError(ArgNdx, arg);
                    }

                if (ArgLen == 0)
                    {
                    // A bare two-character switch is accepted only as /V, in either case; any
                    // other letter falls through to the error.
                    switch (System.Char.ToUpperInvariant(arg[1]))
                        {
                        case 'V':
                            this.Verbose = true;
                            continue;
                        }
                    }
                else
                    {
                    // The letter is case-insensitive and the rest of the argument is the value, so
                    // "/pAPPDATA" adds "APPDATA" to ListEnvDir; "/V" followed by more text is
                    // rejected.
                    switch (System.Char.ToUpperInvariant(arg[1]))
                        {
                        case 'E':
                            this.ListEnvVar.Add(arg.Substring(2));
                            continue;

                        case 'P':
                            this.ListEnvDir.Add(arg.Substring(2));
                            continue;

                        case 'O':
                            this.ListEnvOpt.Add(arg.Substring(2));
                            continue;

                        case 'D':
                            this.ListDirPath.Add(arg.Substring(2));
                            continue;

                        case 'F':
                            this.ListFilePath.Add(arg.Substring(2));
                            continue;

                        case 'M':
                            this.ListMkDir.Add(arg.Substring(2));
                            continue;
                        }
                    }

                throw ArgError(ArgNdx, arg);
                }

            // A second positional argument is an error.
            if (Order != 0)
                throw ArgError(ArgNdx, arg);

            // The level must parse and lie in 0..2; level 0 adds no defaults, so only explicitly
            // listed items are checked.
            if (!Format.Int32TryParseArgOptHex(arg,out this.VerifyLevel) ||
                this.VerifyLevel < 0 ||
                this.VerifyLevel > 2)
                {
                throw ArgError(ArgNdx, arg);
                }

            // Defaults are appended when the level is read, so they follow switches given before
            // it and precede those given after it. Level 2 adds two names on top of the level 1
            // set, and ProgramFiles(x86) goes into the optional list, so its absence is not an
            // error.
            if (this.VerifyLevel >= 1)
                {
                this.ListEnvDir.Add("ALLUSERSPROFILE");
                this.ListEnvDir.Add("APPDATA");
                this.ListEnvDir.Add("ProgramFiles");
                this.ListEnvDir.Add("TEMP");
                this.ListEnvDir.Add("TMP");
                this.ListEnvDir.Add("USERPROFILE");
                this.ListEnvDir.Add("windir");

                this.ListEnvOpt.Add("ProgramFiles(x86)");

                if (this.VerifyLevel >= 2)
                    {
                    this.ListEnvDir.Add("ProgramData");
                    this.ListEnvDir.Add("PUBLIC");
                    }
                }

            Order++;
            continue;
            }

        throw ArgError(ArgNdx, arg);
        }

    // The level argument is mandatory even when switches are present.
    if (Order < 1)
        {
        throw new Teltavan.UserException("Missing arguments.");
        }
    }
}

}
