using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace EVVETIA.Tests
{
    // Runs the built EVVETIA.exe under Mono in a temp folder of the test's own.
    public sealed class Exe : IDisposable
    {
        public static readonly string Root = FindRoot();
        public readonly string Dir;
        public string Out;
        public int Code;

        public Exe()
        {
            Dir = Path.Combine(Path.GetTempPath(), "evvetia-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
        }

        public void Dispose()
        {
            try { Directory.Delete(Dir, true); } catch (Exception) { }
        }

        private static string FindRoot()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(d, "EVVETIA.csproj")))
                d = Path.GetDirectoryName(d.TrimEnd('/'));
            return d;
        }

        public string P(string name) { return Path.Combine(Dir, name.Replace('\\', '/')); }

        public string Write(string name, string text)
        {
            string p = P(name);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllText(p, text);
            return p;
        }

        public string Read(string name) { return File.ReadAllText(P(name)); }

        // Runs "EVVETIA args" with the keys typed on its input; returns the exit code.
        public int Run(string args, string input = null, int seconds = 60)
        {
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Root, "bin", "EVVETIA.exe") + "\" " + args);
            psi.WorkingDirectory = Dir;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.RedirectStandardInput = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            psi.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            using (var p = Process.Start(psi))
            {
                if (input != null) p.StandardInput.Write(input);
                p.StandardInput.Close();
                var err = p.StandardError.ReadToEndAsync();
                var o = p.StandardOutput.ReadToEndAsync();
                if (!p.WaitForExit(seconds * 1000))
                {
                    p.Kill();
                    throw new TimeoutException("EVVETIA " + args);
                }
                Out = o.Result;
                Code = p.ExitCode;
            }
            return Code;
        }
    }
}
