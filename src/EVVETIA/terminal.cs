/*
 * Runs an interactive console terminal over a serial port or a TCP connection, as client or as
 * listening server, and can also list serial ports. CmdExe builds one TerminalParam, fills it
 * through StartUp and ParseRemote, opens the optional log, then picks the mode from the remote
 * name. Each session is a TerminalTask whose Terminal loop alternates between reading one received
 * byte and polling the keyboard. It writes decoded text to the console and, through the shared
 * TerminalParam, to the log. CmdExe's finally block flushes the log, disposes its file and closes
 * any listening sockets, however the session ends.
 */
using System;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using Teltavan;
using Teltavan.File;
using Teltavan.Serial;

namespace EVVETIA
{
public class terminal : ICommand
{
    /* ============================================================ */

    private class TerminalParam
    {
        public Boolean Tcp;
        /// <summary>
        /// A BomCode and a code page together select the encoding, built by Txt.BomCreateEncoding,
        /// for remote traffic and for the log.
        /// </summary>
        public Txt.BomCode CodeRemote;
        public Txt.BomCode CodeLog;
        public int CodePageRemote;
        public int CodePageLog;
        public Boolean AltSerComm;
        public Boolean LocalEcho;
        public Boolean MultiSession;
        public Boolean NoOutBom;
        public Boolean AppendFile;
        /// <summary>
        /// Set by /T: each output line starts with a timestamp.
        /// </summary>
        public Boolean LogTime;
        /// <summary>
        /// Set by /Z; TickZone is the offset in ticks, and 0 selects UTC.
        /// </summary>
        public Boolean UseZone;
        public Int64 TickZone;
        public int BaudRate;
        public int DataBits;
        public Parity Parity;
        public StopBits StopBits;
        public Boolean CtsFlow;
        public Boolean DsrFlow;
        public RtsCtrl RtsCtrl;
        public DtrCtrl DtrCtrl;
        public String HelpTerminal;
        /// <summary>
        /// The log file stream and the Txt writer on it; both stay null without a log path, and
        /// Output then writes only to the console.
        /// </summary>
        public System.IO.FileStream fs;
        public Txt ts;

        public void Output(String s)
        {
            Console.Write(s);
            if (ts != null)
                ts.Write(s);
        }

        public void Output(Char c)
        {
            Console.Write(c);
            if (ts != null)
                ts.Write(c);
        }

        public void OutputSpecial(String str)
        {
            Output("«" + str + "»\r\n");
        }

        public void OutputInline(String str)
        {
            Output("«" + str + "»");
        }

        public void OutputHex(UInt32 n)
        {
            // Values below 256 print as two hex digits and larger ones as four, e.g. 0x1B gives
            // «1B» and 0x2028 gives «2028».
            Output("«" + n.ToString(n < 256 ? "X2" :  "X4",
                System.Globalization.CultureInfo.InvariantCulture) + "»");
        }

        public void OutputLogTime()
        {
            if (LogTime)
                Output(GetCurrentDateTime() + " ");
        }

        /// <summary>
        /// Local time by default; with /Z the offset is replaced, 0 giving UTC and a TickZone of
        /// 5.5 hours giving the time at +05:30. Only the clock time is printed, not the offset.
        /// </summary>
        public String GetCurrentDateTime()
        {
            var dtz = DateTimeOffset.Now;
            if (UseZone)
            {
                if (TickZone == 0)
                    dtz = dtz.ToUniversalTime();
                else
                    dtz = dtz.ToOffset(new TimeSpan(TickZone));
            }
            return dtz.DateTime.ToString("yyyy'-'MM'-'dd HH':'mm':'ss",
                System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    private TerminalParam TP;

    private int ArgNumber;
    private String ArgName;
    private String PathLog;
    private System.Collections.Generic.List<Socket> SocketList;

    /* ============================================================ */

    private class TerminalTask : IDisposable
    {
        /// <summary>
        /// The same TerminalParam instance is passed to every session, so a LocalEcho change made
        /// with F4 carries into later sessions.
        /// </summary>
        private TerminalParam TP;
        private SerialStream ss;

        public TerminalTask(TerminalParam Param)
        {
            TP = Param;
        }

        public void Dispose()
        {
            if (ss != null)
                ss.Dispose();
        }

        /// <summary>
        /// A non-null socket selects TCP, with Name given as the stream's name; otherwise Number is
        /// the COM port number and the line settings come from TP.
        /// </summary>
        public void Init(Socket Sock, String Name, int Number)
        {
            ss = new SerialStream(4096, 4096);
            if (Sock != null)
            {
                ss.StartSerialTcp(Sock, Name);
                ss.SetTcpUdpTimeout(100, 6000);
            }
            else
            {
                ss.StartSerialComm(TP.AltSerComm, Number, false,
                    TP.BaudRate, TP.DataBits, TP.Parity, TP.StopBits,
                    TP.CtsFlow, TP.DsrFlow, TP.RtsCtrl, TP.DtrCtrl,
                    0, 6000, 4096, 4096);
                ss.UpdateStatus(false);
                ss.ClearComErr();
            }
            ss.FlushTraDevTimeout = 6000;
            ss.SilentRecTimeout = true;
        }

        /// <summary>
        /// Returns after closing the stream when the remote side finishes or F2 is pressed; the
        /// caller still disposes the task.
        /// </summary>
        public void Terminal()
        {
            Console.Write(TP.HelpTerminal);
            TP.OutputLogTime();
            TP.OutputSpecial("START " + ss.SerialName);

            int cc;
            int wb;
            int rc;
            Char cx;
            Char cPrev = '\0';
            // True at the start of an output line, so the next output first prints the optional
            // timestamp.
            Boolean bSendNewLine = true;

            // A stateful Decoder is fed one byte at a time, so a multibyte character yields no
            // chars until its last byte arrives; the buffers are sized for one byte or one char.
            System.Text.Encoding en = Txt.BomCreateEncoding(TP.CodeRemote, TP.CodePageRemote);
            System.Text.Encoder SE = en.GetEncoder();
            System.Text.Decoder rd = en.GetDecoder();
            byte[] bBuf = new byte[en.GetMaxByteCount(1)];
            Char[] cBuf = new Char[en.GetMaxCharCount(1)];

            while (true)
            {
                // A negative result means no byte is available now; the loop then checks status,
                // errors and the keyboard instead of blocking.
                rc = ss.ReadByte();
                if (rc < 0)
                {
                    ss.UpdateStatus(false);
                    // Line errors are queried only for COM-port types; each reported flag appears
                    // inline, e.g. «Frame»«Break».
                    if (ss.Type == SerialType.ComNet || ss.Type == SerialType.ComAlt)
                    {
                        API.CommErr ce = ss.GetComErr();
                        ss.ClearComErr();
                        if (ce.IsAnyError)
                        {
                            if (bSendNewLine)
                            {
                                bSendNewLine = false;
                                TP.OutputLogTime();
                            }
                            if (ce.RxOver)
                                TP.OutputInline("RxOver");
                            if (ce.Overrun)
                                TP.OutputInline("Overrun");
                            if (ce.RxParity)
                                TP.OutputInline("RxParity");
                            if (ce.Frame)
                                TP.OutputInline("Frame");
                            if (ce.Break)
                                TP.OutputInline("Break");
                        }
                    }
                    // When the stream reports Finished, CLOSE is printed and the session returns.
                    if (ss.Finished)
                    {
                        if (!bSendNewLine)
                            TP.Output("\r\n");
                        TP.OutputLogTime();
                        TP.OutputSpecial("CLOSE " + ss.SerialName);
                        ss.Close();
                        return;
                    }
                    System.Threading.Thread.Sleep(0);
                }
                else
                {
                    bBuf[0] = unchecked((Byte)rc);
                    cc = rd.GetChars(bBuf, 0, 1, cBuf, 0);
                    for (wb = 0; wb < cc; wb++)
                    {
                        cx = cBuf[wb];

                        // cPrev holds the partner of the last line-break char, so CR LF or LF CR
                        // becomes one newline: '\r' prints a newline and sets cPrev to '\n', and
                        // the next '\n' matches and is dropped. CR CR still gives two newlines,
                        // and any other char clears cPrev.
                        if (cPrev != '\0' && cx == cPrev)
                            cPrev = '\0';
                        else
                        {
                            cPrev = '\0';
                            if (bSendNewLine)
                            {
                                bSendNewLine = false;
                                TP.OutputLogTime();
                            }
                            // Characters that Chr.IsWhiteOrCtrlExST flags are shown as hex in
                            // guillemets rather than written raw.
                            if (cx == '\n')
                            {
                                cPrev = '\r';
                                bSendNewLine = true;
                                TP.Output("\r\n");
                            }
                            else if (cx == '\r')
                            {
                                cPrev = '\n';
                                bSendNewLine = true;
                                TP.Output("\r\n");
                            }
                            else if (Chr.IsWhiteOrCtrlExST(cx))
                                TP.OutputHex(cx);
                            else
                                TP.Output(cx);
                        }
                    }
                }

                // The keyboard is polled once per loop pass, after each received byte or empty
                // read.
                if (Console.KeyAvailable)
                {
                    System.ConsoleKeyInfo ki = Console.ReadKey(true);
                    cx = ki.KeyChar;
                    // A zero KeyChar marks a key with no character, such as a function key, which
                    // the else branch handles.
                    if (cx != '\0')
                    {
                        if (TP.LocalEcho)
                        {
                            if (bSendNewLine)
                            {
                                bSendNewLine = false;
                                TP.OutputLogTime();
                            }
                            // In the echo only Enter's CR becomes a newline; no LF pairing is
                            // applied here.
                            if (cx == '\r')
                            {
                                bSendNewLine = true;
                                TP.Output("\r\n");
                            }
                            else if (Teltavan.Chr.IsWhiteOrCtrlExST(cx))
                                TP.OutputHex(cx);
                            else
                                TP.Output(cx);
                        }
                        cBuf[0] = cx;
                        // flush is false, so the encoder keeps state across keys, e.g. the first
                        // half of a surrogate pair produces no bytes until the second arrives;
                        // each key's bytes are flushed to the stream at once.
                        cc = SE.GetBytes(cBuf, 0, 1, bBuf, 0, false);
                        ss.Write(bBuf, 0, cc);
                        ss.FlushTraBuf();
                    }
                    else
                    {
                        // Function keys act only without Alt, Shift or Ctrl, and any other
                        // combination just beeps; continue here restarts the receive loop.
                        if ((ki.Modifiers & (ConsoleModifiers.Alt |
                            ConsoleModifiers.Shift | ConsoleModifiers.Control)) == 0)
                        {
                            switch (ki.Key)
                            {
                            case ConsoleKey.F1:
                                Console.Write(TP.HelpTerminal);
                                continue;
                            // F2 ends only this session; in multi-session mode the caller goes
                            // back to its idle prompt.
                            case ConsoleKey.F2:
                                if (!bSendNewLine)
                                    TP.Output("\r\n");
                                TP.OutputLogTime();
                                TP.OutputSpecial("END " + ss.SerialName);
                                ss.Close();
                                return;
                            case ConsoleKey.F3:
                                Console.Write("\r\n");
                                continue;
                            case ConsoleKey.F4:
                                Console.Write("\r\n");
                                if (TP.LocalEcho)
                                {
                                    TP.LocalEcho = false;
                                    Console.Write("Local Echo Off\r\n");
                                }
                                else
                                {
                                    TP.LocalEcho = true;
                                    Console.Write("Local Echo On\r\n");
                                }
                                continue;
                            default:
                                System.Media.SystemSounds.Asterisk.Play();
                                continue;
                            }
                        }
                        System.Media.SystemSounds.Asterisk.Play();
                    }
                }
            }
        }
    }

    /* ============================================================ */

    public int CmdExe()
    {
        // TP must exist before StartUp, which fills it with defaults and the parsed arguments.
        TP = new TerminalParam();
        StartUp();

        Keyb.Flush();
        TP.HelpTerminal = Teltavan.DeflateResource.ReadFile(EVVETIA.ExeAsm,
            "EVVETIA.Deflate.Terminal.dfl");
        // These are reset so that the finally block finds only what InitLogFile or
        // OpenServerSockets created.
        TP.fs = null;
        TP.ts = null;
        SocketList = null;

        try
        {
            if (PathLog != null)
                InitLogFile();
            // The name "*" lists ports, "SERVER" in any case with a TCP spec listens, and anything
            // else connects.
            if (ArgName == "*")
                OutputAllSerialPorts();
            else if (TP.Tcp && ArgName.ToUpperInvariant() == "SERVER")
                ServerTerminal();
            else
                ClientTerminal();
        }
        finally
        {
            if (TP.ts != null)
                TP.ts.Flush();
            if (TP.fs != null)
                TP.fs.Dispose();
            if (SocketList != null)
                CloseServerSockets();
        }
        return 0;
    }

    /// <summary>
    /// A failure reading the port names is printed and then handled as zero ports.
    /// </summary>
    private void OutputAllSerialPorts()
    {
        String[] PortNames = null;
        try {
            PortNames = SerialStream.GetAllPortNames();
        }
        catch (Exception e) {
            Console.WriteLine(EVVETIA.ExceptionMessage(e));
            Console.WriteLine();
        }
        int PortCount = (PortNames == null ? 0 : PortNames.Length);
        if (PortCount <= 0)
        {
            Console.WriteLine("No COM-ports in registry.");
            return;
        }
        Console.WriteLine("All COM-ports in registry:");
        for (int k = 0; k < PortCount; k++)
            Console.WriteLine(PortNames[k]);
        Console.WriteLine();

        PortNames = SerialStream.GetParsedPortNames(
            SerialStream.GetParsedPortNumbers(PortNames));
        PortCount = PortNames.Length;
        if (PortCount <= 0)
        {
            Console.WriteLine("No valid COM-ports.");
            return;
        }
        Console.WriteLine("Valid and sorted COM-ports:");
        for (int k = 0; k < PortCount; k++)
            Console.WriteLine(PortNames[k]);
    }

    /// <summary>
    /// Without /M one session runs and EXIT follows. With /M the user is prompted before each
    /// session: F2 alone connects, Alt+F2 returns at once without EXIT, and other keys are ignored.
    /// </summary>
    private void ClientTerminal()
    {
        TerminalTask tt = null;

        do
        {
            if (TP.MultiSession)
            {
                Console.WriteLine();
                Console.WriteLine("Press F2 to connect.");
                Console.WriteLine("Press Alt+F2 to terminate.");
                Console.WriteLine();
                TP.OutputLogTime();
                TP.OutputSpecial("IDLE");

                System.ConsoleKeyInfo ki;
                while (true)
                {
                    if (Console.KeyAvailable)
                    {
                        ki = Console.ReadKey(true);
                        if (ki.Key == ConsoleKey.F2 && (ki.Modifiers & (ConsoleModifiers.Alt |
                            ConsoleModifiers.Shift | ConsoleModifiers.Control)) == ConsoleModifiers.Alt)
                        {
                            TP.OutputLogTime();
                            TP.OutputSpecial("TERMINATE");
                            return;
                        }
                        if (ki.Key == ConsoleKey.F2 && (ki.Modifiers & (ConsoleModifiers.Alt |
                            ConsoleModifiers.Shift | ConsoleModifiers.Control)) == 0)
                            break;
                    }
                }
            }

            TP.OutputLogTime();
            TP.OutputSpecial("CONNECT");
            // Failures while connecting or during the session are printed so that multi-session
            // mode can continue; the log is flushed after each session.
            try
            {
                tt = new TerminalTask(TP);
                tt.Init(TP.Tcp ? SockExt.TcpConnect(ArgName, ArgNumber) : null, ArgName, ArgNumber);
                tt.Terminal();
            }
            catch (Exception e)
            {
                Console.WriteLine();
                Console.WriteLine(EVVETIA.ExceptionMessage(e));
            }
            // tt is reset to null so that a failing TerminalTask constructor in the next pass
            // cannot dispose this task a second time.
            if (tt != null)
            {
                tt.Dispose();
                tt = null;
            }
            if (TP.ts != null)
                TP.ts.Flush();
        }
        while (TP.MultiSession);

        TP.OutputLogTime();
        TP.OutputSpecial("EXIT");
    }

    /// <summary>
    /// Accepts one connection per session on any of the listening sockets. Between sessions it
    /// polls the sockets round robin, each Poll waiting 1 microsecond and true when a connection is
    /// pending, and watches the keyboard, where only Alt+F2 ends. EXIT is printed only when the
    /// loop ends without Alt+F2.
    /// </summary>
    private void ServerTerminal()
    {
        OpenServerSockets();
        int SockCount = SocketList.Count;
        if (SockCount <= 0)
            throw new UserException("No network interface found.");
        int SockIndex = 0;
        Boolean Terminate = false;
        Socket sock = null;

        do
        {
            Console.WriteLine();
            Console.WriteLine("Waiting for TCP connection, press Alt+F2 to terminate.");
            Console.WriteLine();
            TP.OutputLogTime();
            TP.OutputSpecial("IDLE");

            System.ConsoleKeyInfo ki;
            while (true)
            {
                if (Console.KeyAvailable)
                {
                    ki = Console.ReadKey(true);
                    if (ki.Key != ConsoleKey.F2)
                        continue;
                    if ((ki.Modifiers & (ConsoleModifiers.Alt |
                        ConsoleModifiers.Shift | ConsoleModifiers.Control)) != ConsoleModifiers.Alt)
                        continue;
                    TP.OutputLogTime();
                    TP.OutputSpecial("TERMINATE");
                    Terminate = true;
                    break;
                }

                if (SockIndex >= SockCount)
                    SockIndex = 0;
                sock = SocketList[SockIndex++];
                if (sock.Poll(1, SelectMode.SelectRead))
                    break;
            }
            if (Terminate)
                break;

            TP.OutputLogTime();
            TP.OutputSpecial("CONNECT");
            TerminalTask tt = null;
            try
            {
                tt = new TerminalTask(TP);
                // An accepted socket has no name or port number, so Init gets null and 0.
                tt.Init(sock.Accept(), null, 0);
                tt.Terminal();
            }
            catch (Exception e)
            {
                Console.WriteLine();
                Console.WriteLine(EVVETIA.ExceptionMessage(e));
            }
            if (tt != null)
                tt.Dispose();
            if (TP.ts != null)
                TP.ts.Flush();
        }
        while (TP.MultiSession);

        if (!Terminate)
        {
            TP.OutputLogTime();
            TP.OutputSpecial("EXIT");
        }
        Console.WriteLine();
        Console.WriteLine("Closing server sockets...");
        // The sockets are closed here and again by CmdExe's finally; CloseServerSockets nulls each
        // entry, so the second pass skips them.
        CloseServerSockets();
    }

    /// <summary>
    /// Opens one listening TCP socket per non-loopback unicast address on every interface, all on
    /// port ArgNumber; IPv6 addresses are used only if the OS supports IPv6. A Bind or Listen
    /// failure throws and leaves the sockets opened so far in SocketList for CmdExe to close.
    /// </summary>
    private void OpenServerSockets()
    {
        if (SocketList == null)
            SocketList = new System.Collections.Generic.List<Socket>();
        Console.WriteLine("Server Port " + ArgNumber.ToString());
        bool IPv6Support = Socket.OSSupportsIPv6;

        NetworkInterface[] niList = NetworkInterface.GetAllNetworkInterfaces();
        IPInterfaceProperties ipp;
        UnicastIPAddressInformationCollection ipac;
        Socket sock;
        System.Net.IPEndPoint ipep;
        foreach (NetworkInterface ni in niList)
        {
            ipp = ni.GetIPProperties();
            ipac = ipp.UnicastAddresses;
            foreach (IPAddressInformation ipa in ipac)
            {
                if (System.Net.IPAddress.IsLoopback(ipa.Address))
                    continue;
                sock = null;
                if (ipa.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    sock = new Socket(System.Net.Sockets.AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                else if (IPv6Support && ipa.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                    sock = new Socket(System.Net.Sockets.AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp);
                if (sock != null)
                {
                    ipep = new System.Net.IPEndPoint(ipa.Address, ArgNumber);
                    Console.WriteLine("Server IP " + ipep.Address.ToString());
                    sock.Bind(ipep);
                    sock.Listen(Int32.MaxValue);
                    SocketList.Add(sock);
                }
            }
        }
        SocketList.TrimExcess();
    }

    private void CloseServerSockets()
    {
        {
            int SockCount = SocketList.Count;
            Socket sock;
            for (int k = 0; k < SockCount; k++)
            {
                sock = SocketList[k];
                if (sock != null)
                {
                    SocketList[k] = null;
                    sock.Close();
                }
            }
        }
    }

    /// <summary>
    /// Append mode keeps the existing content and hands the encoding to BomReadWriteEncodingAppend.
    /// Otherwise the file is truncated, a BOM is written unless /N is given, and writing starts
    /// with the chosen encoding. FileShare.None keeps others from opening the log meanwhile.
    /// </summary>
    private void InitLogFile()
    {
        TP.fs = Ext.Open(PathLog, TP.AppendFile ? System.IO.FileMode.OpenOrCreate : System.IO.FileMode.Create,
            TP.AppendFile ? System.IO.FileAccess.ReadWrite : System.IO.FileAccess.Write,
            System.IO.FileShare.None);
        Ext.LimitFileSizeInt(TP.fs.Length);

        TP.ts = new Txt(TP.fs);
        if (TP.AppendFile)
        {
            TP.ts.BomReadWriteEncodingAppend(TP.CodeLog, TP.CodePageLog, TP.CodeLog, !TP.NoOutBom, 0);
        }
        else
        {
            if (!TP.NoOutBom)
                TP.ts.BomWrite(TP.CodeLog);
            TP.ts.SetEncoding(Txt.BomCreateEncoding(TP.CodeLog, TP.CodePageLog));
            TP.ts.StartWrite();
        }
    }

    private void StartUp()
    {
        String OptArg;
        int OptCount;
        int ParCount;
        Boolean CodeLogFlag;

        int ArgIndex = 0;
        ParCount = 0;
        CodeLogFlag = false;

        PathLog = null;

        // Defaults: the system ANSI code page on both sides, 115200 baud 8N1, RTS and DTR enabled,
        // and local echo on.
        TP.CodeRemote = Txt.BomCode.None;
        TP.CodeLog = Txt.BomCode.None;
        TP.CodePageRemote = Ext.SystemANSICodePage;
        TP.CodePageLog = TP.CodePageRemote;
        TP.AltSerComm = false;
        TP.LocalEcho = true;
        TP.MultiSession = false;
        TP.NoOutBom = false;
        TP.AppendFile = false;
        TP.LogTime = false;
        TP.UseZone = false;
        TP.BaudRate = 115200;
        TP.DataBits = 8;
        TP.Parity = Parity.None;
        TP.StopBits = StopBits.One;
        TP.CtsFlow = false;
        TP.DsrFlow = false;
        TP.RtsCtrl = RtsCtrl.Enable;
        TP.DtrCtrl = DtrCtrl.Enable;

        while ((OptArg = EVVETIA.Args.GetNext()) != null)
        {
            ArgIndex++;
            OptCount = OptArg.Length;
            if (OptCount <= 0) goto ArgError;
            if (OptArg[0] == '/')
            {
                OptCount -= 2;
                if (OptCount < 0) goto ArgError;
                // Two-character switches are flags; longer ones carry a value after the letter: /I
                // remote encoding, /O log encoding, /Z zone in hours.
                if (OptCount == 0)
                    switch (Char.ToUpperInvariant(OptArg[1]))
                    {
                    case 'A': TP.AppendFile = true; continue;
                    case 'E': TP.LocalEcho = false; continue;
                    case 'M': TP.MultiSession = true; continue;
                    case 'N': TP.NoOutBom = true; continue;
                    case 'T': TP.LogTime = true; continue;
                    case 'X': TP.AltSerComm = true; continue;
                    default: goto ArgError;
                    }
                switch (Char.ToUpperInvariant(OptArg[1]))
                {
                case 'I':
                    if (!Format.ParseBomCode(OptArg.Substring(2), out TP.CodeRemote, out TP.CodePageRemote))
                        goto ArgError;
                    continue;
                case 'O':
                    if (!Format.ParseBomCode(OptArg.Substring(2), out TP.CodeLog, out TP.CodePageLog))
                        goto ArgError;
                    CodeLogFlag = true;
                    continue;
                case 'Z':
                    {
                        double z;
                        if (!Double.TryParse(OptArg.Substring(2), System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out z))
                            goto ArgError;
                        // The zone is limited to ±14 hours and rounded to whole minutes, e.g.
                        // "/Z5.5" gives 330 minutes, 330 × 600,000,000 = 198,000,000,000 ticks;
                        // "/Z0" selects UTC.
                        if (Double.IsNaN(z) || Double.IsInfinity(z) || z < -14.0 || z > 14.0)
                            goto ArgError;
                        TP.TickZone = Convert.ToInt64(Math.Round(z * 60.0)) * TimeSpan.TicksPerMinute;
                        TP.UseZone = true;
                        continue;
                    }
                default: goto ArgError;
                }
            }
            // Every switch path ends with continue or goto, so only positional arguments reach
            // this point: first the remote spec, then an optional log path; a third is an error.
            if (ParCount == 0)
            {
                if (OptCount <= 0) goto ArgError;
                if (!ParseRemote(OptArg)) goto ArgError;
            }
            else if (ParCount == 1)
            {
                PathLog = OptArg;
                if (!Teltavan.File.Parse.CheckPathForName(ref PathLog, true, true)) goto ArgError;
            }
            else
                goto ArgError;
            ParCount++;
        }
        if (ParCount < 1)
            throw new UserException("Missing arguments.");
        // Without /O the log takes the remote BomCode, while CodePageLog keeps the system ANSI
        // code page.
        if (!CodeLogFlag)
            TP.CodeLog = TP.CodeRemote;
        return;

        ArgError: throw new UserException("Error in argument #" + ArgIndex.ToString()
            + " \"" + OptArg + "\".");
    }

    /// <summary>
    /// Parses a name followed by optional comma-separated fields. A name that SerialPortName does
    /// not map to a positive number, other than "*", is a TCP host whose optional port defaults to
    /// 23 and must be 1..65535. Otherwise the fields are baud, data bits, parity, stop bits, CTS
    /// and DSR handshake, and trailing ones may be omitted, e.g. ",9600,7,E,2" sets 9600 baud, 7
    /// bits, even parity and two stop bits.
    /// </summary>
    private Boolean ParseRemote(String CmdArg)
    {
        String[] ps = CmdArg.Split(',');
        if (ps.Length <= 0)
            return false;

        ArgName = ps[0];
        ArgNumber = Teltavan.Serial.Parse.SerialPortName(ArgName);
        if (ArgNumber <= 0 && ArgName != "*")
        {
            TP.Tcp = true;
            if (ps.Length > 2)
                return false;
            if (ps.Length < 2)
            {
                ArgNumber = 23;
            }
            else
            {
                if (!Format.Int32TryParseArgOptHex(ps[1], out ArgNumber))
                    return false;
                if (ArgNumber < 1 || ArgNumber > 65535)
                    return false;
            }
            return true;
        }
        TP.Tcp = false;
        if (ps.Length <= 1)
            return true;

        // NumberStyles.None accepts digits only, with no sign or spaces, and the rate must lie in
        // 50..4000000.
        if (!int.TryParse(ps[1], System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out TP.BaudRate))
            return false;
        if (TP.BaudRate < 50 || TP.BaudRate > 4000000)
            return false;
        if (ps.Length <= 2)
            return true;

        if (ps[2].Length != 1) return false;
        switch (ps[2][0])
        {
        case '7': TP.DataBits = 7; break;
        case '8': TP.DataBits = 8; break;
        default: return false;
        }
        if (ps.Length <= 3)
            return true;

        if (ps[3].Length != 1) return false;
        switch (Char.ToUpperInvariant(ps[3][0]))
        {
        case 'N': TP.Parity = Parity.None; break;
        case 'O': TP.Parity = Parity.Odd; break;
        case 'E': TP.Parity = Parity.Even; break;
        case 'M': TP.Parity = Parity.Mark; break;
        case 'S': TP.Parity = Parity.Space; break;
        default: return false;
        }
        if (ps.Length <= 4)
            return true;

        if (ps[4].Length != 1) return false;
        switch (ps[4][0])
        {
        case '1': TP.StopBits = StopBits.One; break;
        case '2': TP.StopBits = StopBits.Two; break;
        default: return false;
        }
        if (ps.Length <= 5)
            return true;

        if (ps[5].Length != 1) return false;
        switch (Char.ToUpperInvariant(ps[5][0]))
        {
        // N turns CTS flow off and keeps RTS enabled; C enables CTS flow control and puts RTS in
        // handshake mode.
        case 'N':
            TP.CtsFlow = false;
            TP.RtsCtrl = RtsCtrl.Enable;
            break;
        case 'C':
            TP.CtsFlow = true;
            TP.RtsCtrl = RtsCtrl.Handshake;
            break;
        default:
            return false;
        }
        if (ps.Length <= 6)
            return true;

        if (ps[6].Length != 1) return false;
        switch (Char.ToUpperInvariant(ps[6][0]))
        {
        case 'N':
            TP.DsrFlow = false;
            TP.DtrCtrl = DtrCtrl.Enable;
            break;
        case 'D':
            TP.DsrFlow = true;
            TP.DtrCtrl = DtrCtrl.Handshake;
            break;
        default:
            return false;
        }

        return true;
    }
}

}
