/*
 * Exercises the commands that talk over networks, serial lines, sound and the keyboard against
 * real local peers. These peers are TCP and UDP echo threads, a Linux network namespace with a
 * veth pair, a socat pty pair, a vsftpd server, and console runs with typed input. Helpers pick
 * free ports, run shell lines and start the FTP server. The namespace, the pty pair and the FTP
 * server are removed in finally blocks, so a failed assert does not leave them behind. The tests
 * need ip, sh, socat and vsftpd and the rights to create namespaces.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace EVVETIA.Tests
{
    public class NetworkTests
    {
        /// <summary>
        /// Binds port 0 on loopback so the system picks an unused port, reads it and releases it;
        /// the port is only known to be free at that moment.
        /// </summary>
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public void TerminalShowsWhatATcpPeerSendsAndLogsIt()
        {
            using (var x = new Exe())
            {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                // The peer accepts one connection and sends two lines with a 0x01 control byte in
                // the first. It keeps the connection open for 300 ms so terminal can read the
                // data, then closes, after which terminal reports CLOSE and exits.
                var peer = new Thread(() => {
                    using (var c = listener.AcceptTcpClient())
                    {
                        var b = Encoding.ASCII.GetBytes("hello\u0001world\r\nline2\r\n");
                        c.GetStream().Write(b, 0, b.Length);
                        Thread.Sleep(300);
                    }
                    listener.Stop();
                });
                peer.Start();
                Assert.Equal(0, x.Run("terminal 127.0.0.1," + port + " t.log /T /OUTF8"));
                peer.Join();
                Assert.Contains("F1      This help.", x.Out);
                Assert.Contains("«START 127.0.0.1»", x.Out);
                // Control bytes are shown as two hex digits between guillemets.
                Assert.Contains("hello«01»world", x.Out);
                Assert.Contains("«CLOSE 127.0.0.1»", x.Out);
                Assert.Contains("«EXIT»", x.Out);
                Assert.Matches("(?m)^\uFEFF?\\d{4}-\\d\\d-\\d\\d \\d\\d:\\d\\d:\\d\\d hello«01»world\r$", x.Read("t.log"));
            }
        }

        /// <summary>
        /// Wraps args in double quotes for sh -c, so args must not contain double quotes; the exit
        /// status is not checked.
        /// </summary>
        static void Sh(string args)
        {
            using (var p = Process.Start(new ProcessStartInfo("sh", "-c \"" + args + "\"") { UseShellExecute = false }))
                p.WaitForExit();
        }

        // The servers listen on non-loopback addresses only: they get one in a network namespace of their own.
        [Fact]
        public void TerminalAndUdppingServeInANetworkNamespace()
        {
            // Six hex digits of a fresh GUID keep concurrent runs apart. They also keep the
            // interface names, ns plus h or n, at nine characters, within the Linux limit of 15.
            string ns = "ev" + Guid.NewGuid().ToString("N").Substring(0, 6);
            Sh("ip netns add " + ns + " && ip link add " + ns + "h type veth peer name " + ns + "n && ip link set " + ns + "n netns " + ns +
               " && ip netns exec " + ns + " sysctl -qw net.ipv6.conf.all.disable_ipv6=1 && ip addr add 10.77.9.1/24 dev " + ns + "h && ip link set " + ns + "h up" +
               " && ip netns exec " + ns + " ip addr add 10.77.9.2/24 dev " + ns + "n && ip netns exec " + ns + " ip link set " + ns + "n up");
            try
            {
                using (var x = new Exe())
                {
                    // terminal runs through ip netns exec, so its server binds inside the
                    // namespace. Its output is read asynchronously from the start so that a full
                    // pipe cannot block it.
                    var server = x.Spawn("ip", "netns exec " + ns, "terminal SERVER,7001");
                    var output = server.StandardOutput.ReadToEndAsync();
                    TcpClient c = null;
                    // Up to 100 tries at 100 ms each, about 10 s, for the server to start
                    // listening.
                    for (int i = 0; i < 100 && c == null; i++)
                    {
                        try { c = new TcpClient("10.77.9.2", 7001); }
                        catch (SocketException) { Thread.Sleep(100); }
                    }
                    Assert.NotNull(c);
                    var b = Encoding.ASCII.GetBytes("from client\u0002\r\n");
                    c.GetStream().Write(b, 0, b.Length);
                    Thread.Sleep(300);
                    c.Close();
                    // The server must end after the client closes; the 20 s limit stops a hang
                    // from blocking the test.
                    Assert.True(server.WaitForExit(20000));
                    Assert.Contains("Server IP 10.77.9.2", output.Result);
                    Assert.Contains("from client«02»", output.Result);
                    Assert.Contains("«CLOSE 10.77.9.1:", output.Result);

                    // The UDP server does not end on its own. After 2 s for it to bind and two
                    // pings from the host side, it is killed and only then is its output read.
                    var echo = x.Spawn("ip", "netns exec " + ns, "udpping SERVER 7002");
                    output = echo.StandardOutput.ReadToEndAsync();
                    Thread.Sleep(2000);
                    Assert.Equal(0, x.Run("udpping 10.77.9.2 7002 2"));
                    echo.Kill();
                    echo.WaitForExit();
                    Assert.Contains("Udp Ping Server Port 7002", output.Result);
                    Assert.Contains("  10.77.9.1:", output.Result);
                }
            }
            finally
            {
                // The ';' instead of && lets the host link deletion run whatever the namespace
                // deletion returns.
                Sh("ip netns del " + ns + "; ip link del " + ns + "h");
            }
        }

        // The serial line is the README's stand-in: a socat pty pair, COM1 for terminal, COM1.peer for the device.
        [Fact]
        public void TerminalTalksOverASerialLine()
        {
            using (var x = new Exe())
            {
                // With no serial ports present, listing all of them still succeeds and ends with a
                // notice. An invalid third field in the port settings is an argument error.
                Assert.Equal(0, x.Run("terminal \"*\""));
                Assert.EndsWith("No valid COM-ports.", x.Out.Trim());
                Assert.Equal(255, x.Run("terminal COM1,9600,9"));
                Assert.Equal("Error in argument #1 \"COM1,9600,9\".", x.Out.Trim());

                // socat links COM1 and COM1.peer in the test folder to the two ends of a pty pair;
                // the loop below waits up to 5 s for the peer link to appear.
                var line = Process.Start(new ProcessStartInfo("socat", "pty,link=COM1,raw,echo=0 pty,link=COM1.peer,raw,echo=0")
                    { UseShellExecute = false, WorkingDirectory = x.Dir });
                try
                {
                    for (int i = 0; i < 50 && !File.Exists(x.P("COM1.peer")); i++)
                        Thread.Sleep(100);
                    using (var device = new FileStream(x.P("COM1.peer"), FileMode.Open, FileAccess.ReadWrite))
                    {
                        // The device writes before terminal starts, so terminal must still pick up
                        // the bytes already waiting on the line.
                        var b = Encoding.ASCII.GetBytes("hello\u0003dev\r\n");
                        device.Write(b, 0, b.Length);
                        device.Flush();
                        x.Env["LD_PRELOAD"] = Path.Combine(Exe.Root, "bin", "libmodemlines.so");
                        // With TERM=xterm, the last input ESC O Q is the sequence xterm sends for
                        // F2. The keys a and b before it are forwarded to the line, as the device
                        // read below checks.
                        x.Env["TERM"] = "xterm";
                        Assert.Equal(0, x.RunTty("terminal COM1,9600 t.log /OUTF8", "a", "b", "\u001bOQ"));
                        Assert.Contains("«START COM1»", x.Out);
                        Assert.Contains("hello«03»dev", x.Out);
                        Assert.Contains("«END COM1»", x.Out);
                        Assert.Contains("«EXIT»", x.Out);
                        Assert.Contains("hello«03»dev", x.Read("t.log"));
                        var keys = new byte[2];
                        // Each Read asks for one byte, so both keys are collected even if they
                        // arrive separately; the 5 s wait stops the test if they never come.
                        var typed = System.Threading.Tasks.Task.Run(() => device.Read(keys, 0, 1) + device.Read(keys, 1, 1));
                        Assert.True(typed.Wait(5000));
                        Assert.Equal("ab", Encoding.ASCII.GetString(keys));
                    }
                }
                finally
                {
                    line.Kill();
                    line.WaitForExit();
                }
            }
        }

        [Fact]
        public void PingAndUdppingReachThisMachine()
        {
            using (var x = new Exe())
            {
                // Sends two echo requests to loopback; the line of the second reply starts with
                // its number.
                Assert.Equal(0, x.Run("ping 127.0.0.1 2"));
                Assert.Contains("2: 127.0.0.1", x.Out);
                using (var echo = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                {
                    int port = ((IPEndPoint)echo.Client.LocalEndPoint).Port;
                    // Echoes exactly three datagrams, matching the count given to udpping, and
                    // then ends so that Join returns.
                    var server = new Thread(() => {
                        var from = new IPEndPoint(IPAddress.Any, 0);
                        for (int i = 0; i < 3; i++)
                        {
                            var d = echo.Receive(ref from);
                            echo.Send(d, d.Length, from);
                        }
                    });
                    server.Start();
                    Assert.Equal(0, x.Run("udpping 127.0.0.1 " + port + " 3"));
                    server.Join();
                    Assert.Contains("Udp Ping 127.0.0.1 Port " + port, x.Out);
                    Assert.Matches("(?m)^ +3: +[0-9.]+ ms", x.Out);
                }
                // 70000 is above the highest port, 65535, so argument #2 is rejected.
                Assert.Equal(255, x.Run("udpping 127.0.0.1 70000"));
                Assert.Equal("Error in argument #2 \"70000\".", x.Out.Trim());
            }
        }

        // vsftpd on 127.0.0.1, anonymous upload into root/upload of the test's folder.
        static Process StartFtp(Exe x, int port)
        {
            // root gets 755 so it is not writable by others, which vsftpd requires of the
            // anonymous root. upload gets 777 so anonymous sessions can create folders and files
            // in it.
            Directory.CreateDirectory(x.P("root/upload"));
            Directory.CreateDirectory(x.P("empty"));
            Process.Start("chmod", "755 " + x.P("root") + " " + x.P("empty")).WaitForExit();
            Process.Start("chmod", "777 " + x.P("root/upload")).WaitForExit();
            // Passive data connections use this single port, picked as free, with the address
            // fixed at 127.0.0.1.
            int pasv = FreePort();
            // background=NO keeps vsftpd as this child process, so Kill stops the server.
            // Sandboxing and isolation are turned off, and secure_chroot_dir points to the empty
            // folder.
            x.Write("vsftpd.conf", "listen=YES\nlisten_ipv6=NO\nlisten_address=127.0.0.1\nlisten_port=" + port +
                "\nbackground=NO\nanonymous_enable=YES\nno_anon_password=YES\nanon_root=" + x.P("root") +
                "\nwrite_enable=YES\nanon_upload_enable=YES\nanon_mkdir_write_enable=YES\nanon_other_write_enable=YES\n" +
                "local_enable=NO\npasv_enable=YES\npasv_address=127.0.0.1\npasv_min_port=" + pasv + "\npasv_max_port=" + pasv +
                "\nseccomp_sandbox=NO\nisolate=NO\nisolate_network=NO\nsecure_chroot_dir=" + x.P("empty") + "\n");
            var ftp = Process.Start(new ProcessStartInfo("vsftpd", x.P("vsftpd.conf")) { UseShellExecute = false });
            // Waits up to 5 s for the control port to accept connections; the process is returned
            // whether or not it did.
            for (int i = 0; i < 50; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) return ftp; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            return ftp;
        }

        [Fact]
        public void FtpsendSendsMovesAndHandlesABusyFile()
        {
            using (var x = new Exe())
            {
                int port = FreePort();
                var ftp = StartFtp(x, port);
                try
                {
                    x.Write("src/a.txt", "hi\r\n");
                    x.Write("src/sub/b.bin", "sub");
                    x.Write("busy.txt", "busy");
                    // The first line is host,port, as the error for bad.cfg shows; uploads land
                    // under root/upload, which the server shows as /upload/.
                    x.Write("ftp.cfg", "127.0.0.1," + port + "\nanonymous\nx@y\n/upload/\n.txt\n");
                    // Copies src to /upload/dst, including the sub folder and its file.
                    Assert.Equal(0, x.Run("ftpsend ftp.cfg src dst"));
                    Assert.Contains("FTP done.", x.Out);
                    Assert.Equal("hi\r\n", x.Read("root/upload/dst/a.txt"));
                    Assert.Equal("sub", x.Read("root/upload/dst/sub/b.bin"));
                    // After this run the uploaded sources and src/sub are gone from disk, and the
                    // output shows Delete: busy.txt. No busy.txt reaches dst2.
                    Assert.Equal(0, x.Run("ftpsend /M /Bbusy.txt ftp.cfg src dst2"));
                    Assert.Contains("Delete: busy.txt", x.Out);
                    Assert.Equal("sub", x.Read("root/upload/dst2/sub/b.bin"));
                    Assert.False(File.Exists(x.P("root/upload/dst2/busy.txt")));
                    Assert.False(File.Exists(x.P("src/a.txt")));
                    Assert.False(Directory.Exists(x.P("src/sub")));
                    x.Write("bad.cfg", "127.0.0.1,0\nanonymous\nx@y\n/upload/\n");
                    // The move emptied src, so a new file gives this run something to send before
                    // the port 0 error; this error exits with 1, not 255.
                    x.Write("src/c.txt", "c");
                    Assert.Equal(1, x.Run("ftpsend bad.cfg src dst"));
                    Assert.Contains("Illegal port number after host name or address.", x.Out);
                }
                finally
                {
                    ftp.Kill();
                    ftp.WaitForExit();
                }
            }
        }

        [Fact]
        public void CmakeRunsItsLinesUntilOneFails()
        {
            using (var x = new Exe())
            {
                // Lines with $cmake after # or ; run in order, and the plain text line is skipped.
                // The third exits 3 and stops the run, so the fourth never creates made2.txt, and
                // the output shows X=1 placed in front of the command.
                x.Write("mk.txt", "# $cmake echo one > made1.txt\r\ntext\r\n; $cmake exit 3\r\n# $cmake echo never > made2.txt\r\n");
                Assert.Equal(255, x.Run("cmake mk.txt X=1"));
                Assert.Contains("X=1 echo one > made1.txt", x.Out);
                Assert.Contains("Command returned 3.", x.Out);
                Assert.True(File.Exists(x.P("made1.txt")));
                Assert.False(File.Exists(x.P("made2.txt")));
            }
        }

        [Fact]
        public void CmdqueueRunsRemovesAndLogsTheDueEntry()
        {
            using (var x = new Exe())
            {
                // The 2020 entry is removed without running. The entry from a minute ago is due
                // and runs, and both leave the queue, which ends up empty.
                x.Write("q.txt", "2020-01-01 10:00:00 echo old > old.txt\r\n" +
                    DateTime.Now.AddMinutes(-1).ToString("yyyy-MM-dd HH:mm:ss") + " echo ran > ran.txt\r\n");
                // Exit code 1 follows a run that executed an entry; the second call on the empty
                // queue returns 0.
                Assert.Equal(1, x.Run("cmdqueue q.txt q.log"));
                Assert.False(File.Exists(x.P("old.txt")));
                // The shell's echo ends its line with \n only.
                Assert.Equal("ran\n", x.Read("ran.txt"));
                Assert.Equal("", x.Read("q.txt"));
                string log = x.Read("q.log");
                Assert.Contains("CmdQueue Remove: 2020-01-01 10:00:00 echo old > old.txt", log);
                Assert.Contains("CmdQueue Execute: echo ran > ran.txt", log);
                Assert.Equal(0, x.Run("cmdqueue q.txt q.log"));
            }
        }

        [Fact]
        public void SoundPlaysAFileOnTheStandInDevice()
        {
            using (var x = new Exe())
            {
                // The test checks the raw sample file evvetia-sound.raw in the test folder: it
                // must exceed 100 bytes, and its first 16-bit sample is compared.
                Wav.Make(x.P("beep.wav"));
                Assert.Equal(0, x.Run("sound beep.wav 100 2"));
                byte[] raw = File.ReadAllBytes(x.P("evvetia-sound.raw"));
                Assert.True(raw.Length > 100);
                Assert.Equal(-1000, BitConverter.ToInt16(raw, 0));
                Assert.Equal(255, x.Run("sound missing.wav"));
                Assert.Equal("Missing the sound file \"missing.wav\".", x.Out.Trim());
            }
        }

        [Fact]
        public void SoundFindsTheDefaultValueOfAnEvent()
        {
            using (var x = new Exe())
            {
                // HOME points at the test folder, so the Mono registry under .mono/registry is
                // read from there. The event's default value is the one whose name is empty.
                x.Env["HOME"] = x.Dir;
                string wav = Wav.Make(x.P("ding.wav"));
                x.Write(".mono/registry/CurrentUser/appevents/schemes/apps/.default/systemasterisk/.current/values.xml",
                    "<values>\n<value name=\"\"\ntype=\"string\">" + wav + "</value>\n</values>\n");
                // "*" lists the events with their files, and "*SystemAsterisk" plays that one
                // event.
                Assert.Equal(0, x.Run("sound \"*\""));
                Assert.Contains("=\"" + wav + "\"", x.Out);
                Assert.Equal(0, x.Run("sound \"*SystemAsterisk\""));
                Assert.True(File.Exists(x.P("evvetia-sound.raw")));
            }
        }

        [Fact]
        public void GetAndMsgbeepWaitForAKey()
        {
            using (var x = new Exe())
            {
                // Answering n exits 2, and with no key and /E1 the result is 254. msgbeep shows
                // its text and waits for a key.
                Assert.Equal(2, x.RunTty("get yn", "n"));
                Assert.Equal(254, x.RunTty("get yn /E1", ""));
                Assert.Equal(0, x.RunTty("msgbeep 1 Hello", "x"));
                Assert.Contains("Hello", x.Out);
            }
        }
    }
}
