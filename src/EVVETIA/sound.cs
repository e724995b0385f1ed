/*
 * Plays a sound file a set number of times with a pause after each play, or plays the sound a
 * Windows event uses under HKEY_CURRENT_USER AppEvents\Schemes\Apps\.Default. With the bare
 * argument "*" it instead lists those events and their sound paths. StartUp fills the fields,
 * CmdExe turns an event name into a file path through GetRegSound, and Run does the playing loop.
 */
using System;
using Microsoft.Win32;
using System.IO;
using System.Media;
using System.Threading;

namespace EVVETIA
{
    public class sound : ICommand
    {
        /// <summary>
        /// True when the first argument starts with '*'. PathSound then holds an event name rather
        /// than a path until CmdExe replaces it.
        /// </summary>
        private bool RegSound;
        private string PathSound;
        /// <summary>
        /// Pause in milliseconds after every play, from 0 to one day.
        /// </summary>
        private int nTimeSleep;
        /// <summary>
        /// Stays 0 when not given. Run still makes one pass in that case.
        /// </summary>
        private int nLoopCount;
        private bool OptU;

        #region Methods

        /// <summary>
        /// An empty event name (argument "*") means list only. GetRegSound returns null when the
        /// event has no usable path, and Run then plays nothing but still sleeps and loops.
        /// </summary>
        public int CmdExe()
        {
            StartUp();
            if (RegSound)
            {
                if (string.IsNullOrEmpty(PathSound))
                {
                    DisplayRegSounds();
                    return 0;
                }
                PathSound = GetRegSound(PathSound);
            }
            return Run();
        }

        private int Run()
        {
            SoundPlayer Player = null;
            try
            {
                // With no path there is no player, and the loop just waits. Loading happens before
                // the loop so a bad file fails before any waiting.
                if (!string.IsNullOrEmpty(PathSound))
                {
                    if (!Teltavan.File.Ext.Exist(PathSound, false, true, false)) throw new Teltavan.UserException("Missing the sound file \"" + PathSound + "\".");
                    Player = new SoundPlayer(PathSound);
                    Player.Load();
                }
                do
                {
                    if (Player != null)
                    {
                        // PlaySync blocks until the sound ends, so plays never overlap and the
                        // pause starts after each one.
                        Player.PlaySync();
                    }
                    Thread.Sleep(nTimeSleep);
                    // Returns 2 instead of 0 when /U is set and Keyb.FlushIsEsc reports Esc.
                    if (OptU && Keyb.FlushIsEsc()) return 2;
                }
                while (--nLoopCount > 0);
            }
            finally { if (Player != null) Player.Dispose(); }
            return 0;
        }

        /// <summary>
        /// Opening the .Default key first turns a missing scheme root into a user error. A missing
        /// event key or .Current key instead just gives a null result.
        /// </summary>
        private string GetRegSound(string RegSound)
        {
            string PathSound = null;
            RegistryKey Registry = null;
            RegistryKey RegAppEventsSchemesAppsDefault = null;
            RegistryKey RegCurrent = null;
            try
            {
                Registry = Microsoft.Win32.Registry.CurrentUser;
                string RegKey = @"AppEvents\Schemes\Apps\.Default";
                RegAppEventsSchemesAppsDefault = Registry.OpenSubKey(RegKey, false);
                if (RegAppEventsSchemesAppsDefault == null) throw new Teltavan.UserException("Missing registry \"HKEY_CURRENT_USER\\" + RegKey + "\".");
                RegKey = @"AppEvents\Schemes\Apps\.Default\" + RegSound + @"\.Current";
                RegCurrent = Registry.OpenSubKey(RegKey, false);
                if (RegCurrent != null)
                {
                    // GetValue(null) and GetValueKind("") both address the key's unnamed default
                    // value. Only string kinds are taken, and GetValue expands environment
                    // variables in ExpandString values by default.
                    RegistryValueKind vKind = RegCurrent.GetValue(null) == null ? RegistryValueKind.Unknown : RegCurrent.GetValueKind("");
                    if (vKind == RegistryValueKind.String || vKind == RegistryValueKind.ExpandString) PathSound = (string)(RegCurrent.GetValue(null));
                }
            }
            finally
            {
                if (Registry != null) Registry.Close();
                if (RegAppEventsSchemesAppsDefault != null) RegAppEventsSchemesAppsDefault.Close();
                if (RegCurrent != null) RegCurrent.Close();
            }
            return PathSound;
        }

        private void DisplayRegSounds()
        {
            RegistryKey Registry = null;
            RegistryKey RegAppEventsSchemesAppsDefault = null;
            RegistryKey RegCurrent = null;
            try
            {
                Registry = Microsoft.Win32.Registry.CurrentUser;
                string RegKey = @"AppEvents\Schemes\Apps\.Default";
                RegAppEventsSchemesAppsDefault = Registry.OpenSubKey(RegKey, false);
                if (RegAppEventsSchemesAppsDefault == null) throw new Teltavan.UserException("Missing registry \"HKEY_CURRENT_USER\\" + RegKey + "\".");
                // Each subkey of .Default is one event name, and each is printed as name="path".
                // The path is empty when the event has no string value.
                string[] RegNames = RegAppEventsSchemesAppsDefault.GetSubKeyNames();
                int RegNum = RegNames.Length;
                if (RegNum == 0) throw new Teltavan.UserException("No sound keys defined in \"HKEY_CURRENT_USER\\" + RegKey + "\".");
                string PathSound;
                for (int i = 0; i < RegNum; i++)
                {
                    PathSound = null;
                    RegKey = @"AppEvents\Schemes\Apps\.Default\" + RegNames[i] + @"\.Current";
                    RegCurrent = Registry.OpenSubKey(RegKey, false);
                    if (RegCurrent != null)
                    {
                        RegistryValueKind vKind = RegCurrent.GetValue(null) == null ? RegistryValueKind.Unknown : RegCurrent.GetValueKind("");
                        if (vKind == RegistryValueKind.String || vKind == RegistryValueKind.ExpandString) PathSound = (string)(RegCurrent.GetValue(null));
                        RegCurrent.Close();
                    }
                    if (PathSound == null) PathSound = string.Empty;
                    Console.WriteLine(RegNames[i] + "=\"" + PathSound + "\"");
                }
            }
            finally
            {
                if (Registry != null) Registry.Close();
                if (RegAppEventsSchemesAppsDefault != null) RegAppEventsSchemesAppsDefault.Close();
                if (RegCurrent != null) RegCurrent.Close();
            }
        }

        /// <summary>
        /// Options must be exactly two characters, and only /U is known. The positional arguments
        /// are: the sound path or '*'event, then the pause in milliseconds, then the loop count.
        /// Only the first is required.
        /// </summary>
        private void StartUp()
        {
            int i = 0, k = 0;
            RegSound = false;
            PathSound = null;
            nTimeSleep = 0;
            nLoopCount = 0;
            OptU = false;
            string Arg;
            int ArgLength;
            while ((Arg = Args.GetNext()) != null)
            {
                i++;
                ArgLength = Arg.Length;
                if (ArgLength <= 0) goto Error;
                if (Arg[0] == '/')
                {
                    if ((ArgLength -= 2) != 0) goto Error;
                    switch (char.ToUpperInvariant(Arg[1]))
                    {
                        case 'U':
                            OptU = true;
                            break;
                        default:
                            goto Error;
                    }
                }
                else
                {
                    switch (k)
                    {
                        case 0:
                            // A leading '*' marks a registry event name. The rest is checked as a
                            // string, not as a path, and may be empty to request the listing.
                            if (Arg[0] == '*')
                            {
                                RegSound = true;
                                PathSound = Arg.Substring(1);
                                if (!Teltavan.Str.IsValidString(PathSound, Teltavan.Chr.IsWhiteOrCtrlExS, 0, 512)) goto Error;
                            }
                            else
                            {
                                PathSound = Arg;
                                if (!Teltavan.File.Parse.CheckPathForName(ref PathSound, true, true)) goto Error;
                            }
                            break;
                        case 1:
                            if (!Format.Int32TryParseArgOptHex(Arg, out nTimeSleep) || nTimeSleep < 0) goto Error;
                            if (nTimeSleep > 24 * 60 * 60 * 1000) goto Error; // 1 day max
                            break;
                        case 2:
                            // The loop count must be at least 1 and has the same upper limit as
                            // the pause.
                            if (!Format.Int32TryParseArgOptHex(Arg, out nLoopCount) || nLoopCount <= 0
                                || nLoopCount > 24 * 60 * 60 * 1000) goto Error;
                            break;
                        default:
                            goto Error;
                    }
                    ++k;
                }
            }
            if (k < 1) throw new Teltavan.UserException("Missing arguments.");
            return;
            Error:
            throw new Teltavan.UserException("Error in argument #" + i + " \"" + Arg + "\".");
        }

        #endregion
    }
}
