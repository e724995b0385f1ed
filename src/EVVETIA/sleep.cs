/*
 * Implements a command that pauses a number of milliseconds, repeated a number of times, with
 * optional early exits. StartUp reads the arguments from Args into the fields; CmdExe then loops,
 * and after each pause returns 2 if /U was given and Escape was pressed, or 1 if a path was given
 * and no matching file remains apart from the excluded names. Otherwise it returns 0 after the
 * last pause.
 */
namespace EVVETIA {
    using System;
    using Teltavan.File;
    using System.Collections.Generic;
    using System.Threading;

    public class sleep : ICommand {
        private int nTimeSleep;
        private int nLoopCount;
        private string PathName;
        private bool OptU;
        private List<string> ExceptName;

        public int CmdExe() {
            this.StartUp();
            do {
                Thread.Sleep(this.nTimeSleep);
                if (this.OptU && Keyb.FlushIsEsc()) {
                    return 2;
                }
                if (!string.IsNullOrEmpty(this.PathName) && !this.FileExistExcept()) {
                    return 1;
                }
            }
            while(--this.nLoopCount > 0);
            return 0;
        }

        private bool FileExistExcept() {
            int count = this.ExceptName.Count;
            // Returns true at the first match whose name is not excluded; both sides are
            // upper-cased invariantly, so the test ignores case.
            using (FindFile file = new FindFile(this.PathName)) {
                foreach (FindData data in file) {
                    bool excepted = false;
                    if (count > 0) {
                        string item = data.Name.ToUpperInvariant();
                        for (int i = 0; i < count; i++) {
                            if (item == this.ExceptName[i]) {
                                excepted = true;
                                break;
                            }
                        }
                    }
                    if (!excepted) {
                        return true;
                    }
                }
            }
            return false;
        }

        private void StartUp() {
            int argNum = 0;
            int argNotSwitchCnt = 0;
            this.nTimeSleep = 0;
            this.nLoopCount = 0;
            this.PathName = null;
            this.OptU = false;
            this.ExceptName = new List<string>(8);
            string s;
            while ((s = Args.GetNext()) != null) {
                argNum++;
                int length = s.Length;
                bool valid;
                if (length <= 0) {
                    valid = false;
                } else if (s[0] == '/') {
                    // A switch must be exactly two characters; for a lone "/" the length test
                    // fails first, so s[1] is never read.
                    length -= 2;
                    valid = (length == 0) && (char.ToUpperInvariant(s[1]) == 'U');
                    if (valid) {
                        this.OptU = true;
                    }
                } else {
                    if (argNotSwitchCnt == 0) {
                        // Positional order: pause 0 to 86,400,000 ms (24 hours), loop count 1 to
                        // 86,400,000, a path CheckPathForExist may rewrite, then any number of
                        // excluded names.
                        valid = Format.Int32TryParseArgOptHex(s, out this.nTimeSleep) && (this.nTimeSleep >= 0) && (this.nTimeSleep <= 0x5265c00);
                    } else if (argNotSwitchCnt == 1) {
                        valid = Format.Int32TryParseArgOptHex(s, out this.nLoopCount) && (this.nLoopCount >= 1) && (this.nLoopCount <= 0x5265c00);
                    } else if (argNotSwitchCnt == 2) {
                        this.PathName = s;
                        valid = Teltavan.File.Parse.CheckPathForExist(ref this.PathName, true, true);
                    } else {
                        this.ExceptName.Add(s.ToUpperInvariant());
                        valid = true;
                    }
                    argNotSwitchCnt++;
                }
                if (!valid) {
                    // argNum counts switches as well, so the message gives the 1-based position
                    // among all arguments read.
                    throw new Teltavan.UserException("Error in argument #" + argNum + " \"" + s + "\".");
                }
            }
            this.ExceptName.TrimExcess();
            // Only the pause time is required.
            if (argNotSwitchCnt < 1) {
                throw new Teltavan.UserException("Missing arguments.");
            }
        }
    }
}
