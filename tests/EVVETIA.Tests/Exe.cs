using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Text;

namespace EVVETIA.Tests
{
    // Runs the built EVVETIA.exe under Mono in a temp folder of the test's own.
    public sealed class Exe : IDisposable
    {
        /// <summary>
        /// Walks up from the test's base folder to the one holding EVVETIA.csproj. TrimEnd is
        /// needed because GetDirectoryName of a path ending in '/' only drops the slash and never
        /// reaches the parent. If no folder holds the file, GetDirectoryName returns null and
        /// Path.Combine throws.
        /// </summary>
        public static readonly string Root = FindRoot();
        public readonly string Dir;
        public string Out;
        public int Code;
        public readonly Dictionary<string, string> Env = new Dictionary<string, string>();

        public Exe()
        {
            // A fresh GUID ("N" gives 32 hex digits) per instance, so tests running at the same
            // time never share files.
            Dir = Path.Combine(Path.GetTempPath(), "evvetia-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
        }

        public void Dispose()
        {
            // A failed delete must not fail a test that has already run.
            try { Directory.Delete(Dir, true); } catch (Exception) { }
        }

        private static string FindRoot()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(d, "EVVETIA.csproj")))
                d = Path.GetDirectoryName(d.TrimEnd('/'));
            return d;
        }

        /// <summary>
        /// Tests name files with either slash, and backslashes become '/' for the Unix host.
        /// </summary>
        public string P(string name) { return Path.Combine(Dir, name.Replace('\\', '/')); }

        public string Write(string name, string text)
        {
            string p = P(name);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllText(p, text);
            return p;
        }

        public string Read(string name) { return File.ReadAllText(P(name)); }

        // Runs "EVVETIA args" and keeps its output; returns the exit code.
        public int Run(string args)
        {
            using (var p = Process.Start(Info("mono", Quoted(args))))
            {
                p.StandardInput.Close();
                // Both pipes are drained before waiting. Otherwise a child that fills one pipe
                // blocks and WaitForExit times out. Standard error is read only to keep it
                // flowing.
                var err = p.StandardError.ReadToEndAsync();
                var o = p.StandardOutput.ReadToEndAsync();
                if (!p.WaitForExit(60000))
                {
                    p.Kill();
                    throw new TimeoutException(args);
                }
                Out = o.Result;
                Code = p.ExitCode;
            }
            return Code;
        }

        // Runs it on a pseudo-terminal (script): when Mono asks for the cursor position, answers and types the keys.
        public int RunTty(string args, params string[] keys)
        {
            // The command sits inside single quotes, so args must not contain one.
            var psi = Info("script", "-qec '" + Mono(args) + "' /dev/null");
            var text = new StringBuilder();
            using (var p = Process.Start(psi))
            {
                // Reads one char at a time so the cursor request is seen while the program is
                // still running; ReadToEnd would wait for exit.
                var reader = new Thread(() => {
                    int c;
                    while ((c = p.StandardOutput.Read()) >= 0)
                        lock (text) text.Append((char)c);
                });
                reader.Start();
                // Waits at most 200 × 50 ms = 10 s. After that the answer is sent anyway.
                for (int i = 0; i < 200; i++)
                {
                    lock (text) if (text.ToString().Contains("\u001b[6n")) break;
                    Thread.Sleep(50);
                }
                p.StandardInput.Write("\u001b[1;1R");
                p.StandardInput.Flush();
                try
                {
                    foreach (string k in keys)   // one at a time: Mono's KeyAvailable misses keys that came together
                    {
                        Thread.Sleep(500);
                        p.StandardInput.Write(k);
                        p.StandardInput.Flush();
                    }
                }
                catch (IOException) { }   // the answer may have been taken as a key that ended it

                if (!p.WaitForExit(60000))
                {
                    p.Kill();
                    throw new TimeoutException(args + ": " + text);
                }
                // Joined after exit so all output is in text before Out is set.
                reader.Join();
                try { p.StandardInput.Close(); } catch (IOException) { }
                Out = text.ToString();
                Code = p.ExitCode;
            }
            return Code;
        }

        private static string Quoted(string args)
        {
            return "\"" + Path.Combine(Root, "bin", "EVVETIA.exe") + "\" " + args;
        }

        private static string Mono(string args)
        {
            return "mono " + Quoted(args);
        }

        // Starts "<program> <prefix> mono EVVETIA.exe args" in the background, for servers.
        public Process Spawn(string program, string prefix, string args)
        {
            var psi = Info(program, prefix + " " + Mono(args));
            psi.RedirectStandardInput = false;
            return Process.Start(psi);
        }

        private ProcessStartInfo Info(string program, string args)
        {
            var psi = new ProcessStartInfo(program, args);
            psi.WorkingDirectory = Dir;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.RedirectStandardInput = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            // Stubs come first in PATH, so their programs shadow real ones of the same name.
            psi.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            psi.EnvironmentVariables["ALSA_CONFIG_PATH"] = Path.Combine(Root, "stubs", "asound.conf");
            // Env is applied last and may override both values above.
            foreach (var e in Env) psi.EnvironmentVariables[e.Key] = e.Value;
            return psi;
        }
    }
}
