/*
 * Builds one sandbox per test under a unique temp root. The launcher's build output is copied into
 * "bot", host.py runs under python3 serving the "web" folder on a free loopback port, and
 * EPLauncher.exe runs under mono with http_proxy set to that port, so its web requests reach the
 * local host. Publish fills "web", Run collects the launcher's console output, and Log reads what
 * a started executable wrote. Port is read on each Run, so changing it redirects later runs only.
 * Dispose kills the host and deletes the whole root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace EPLauncher.Tests
{
    // A copy of the launcher's build output in a temp folder, run under mono against the stand-in host on a free port.
    internal sealed class Launcher : IDisposable
    {
        /// <summary>
        /// CodeBase is a URI, so Uri.LocalPath turns it into a file path. The test assembly's
        /// folder holds the launcher build, host.py and the standins tree.
        /// </summary>
        private static readonly string Output = Path.GetDirectoryName(new Uri(typeof(Launcher).Assembly.CodeBase).LocalPath);
        private readonly Process _host;
        private readonly string _root = Path.Combine(Path.GetTempPath(), "eplauncher-" + Guid.NewGuid().ToString("N"));
        private readonly string _web;
        public readonly string Folder;
        /// <summary>
        /// Left mutable so a test can point later runs at a port where nothing listens.
        /// </summary>
        public int Port;

        public Launcher()
        {
            Folder = Directory.CreateDirectory(Path.Combine(_root, "bot")).FullName;
            _web = Directory.CreateDirectory(Path.Combine(_root, "web")).FullName;
            Directory.CreateDirectory(Path.Combine(_root, "tmp"));
            foreach (var file in new[] { "EPLauncher.exe", "EPLauncher.exe.config", "DotNetZip.dll" })
                File.Copy(Path.Combine(Output, file), Path.Combine(Folder, file));
            // Port 0 lets the OS choose a free port; the listener is stopped at once so host.py
            // can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _host = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(Output, "host.py")}\" {Port} \"{_web}\"") { UseShellExecute = false });
            // Attempts 0 to 99 swallow the SocketException and sleep 100 ms, about 10 s in all. On
            // the 101st failure the filter is false and the exception escapes the constructor.
            for (var i = 0; ; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", Port).Close();
                    break;
                }
                catch (SocketException) when (i < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Looks under standins/&lt;version&gt;/, so versions "1.0.0" and "2.0.0" give different
        /// builds of the same file name.
        /// </summary>
        public static string Bot(string version) => Path.Combine(Output, "standins", version, "EVEPilot.exe");

        // Puts the version text and a zip holding the stand-in bot at 2.0.0 on the host.
        public void Publish(string text, bool beta = false)
        {
            File.WriteAllText(Path.Combine(_web, beta ? "evepilotbetaupdate.txt" : "evepilotupdate.txt"), text);
            var zip = Path.Combine(_web, beta ? "evepilot.zip" : "evepilotsetup.zip");
            using (var archive = new Ionic.Zip.ZipFile())
            {
                // An empty directory name puts the executable at the root of the zip.
                archive.AddFile(Bot("2.0.0"), "");
                archive.Save(zip);
            }
        }

        // Runs the launcher to its end, or until its output holds `until`, and answers its output.
        public string Run(string until, params string[] args)
        {
            var output = new StringBuilder();
            // Arguments are joined with single spaces and not quoted, so no argument may contain a
            // space.
            var info = new ProcessStartInfo("mono", "EPLauncher.exe " + string.Join(" ", args))
            {
                UseShellExecute = false,
                WorkingDirectory = Folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            // mono takes its default web proxy from http_proxy, so every HTTP request goes to
            // host.py whatever host name it names.
            info.EnvironmentVariables["http_proxy"] = "http://127.0.0.1:" + Port;
            // mono's temp path follows TMPDIR, so launcher temp files stay inside the root and are
            // removed with it.
            info.EnvironmentVariables["TMPDIR"] = Path.Combine(_root, "tmp");
            using (var process = Process.Start(info))
            {
                // The handler runs on another thread, hence the lock. The final event carries null
                // Data, which adds an empty line.
                process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                process.BeginOutputReadLine();
                // stdin is closed at once, so the test never supplies a key; runs that would wait
                // for one are ended by the loop below.
                process.StandardInput.Close();
                var end = DateTime.Now.AddSeconds(90);
                // With until null, the run lasts until the process exits or 90 s pass.
                while (!process.HasExited && DateTime.Now < end && (until == null || !Text(output).Contains(until)))
                    Thread.Sleep(100);
                if (!process.HasExited)
                    process.Kill();
                // The no-timeout WaitForExit also waits for redirected output to drain, so Text
                // sees the last lines.
                process.WaitForExit();
            }
            return Text(output);
        }

        // The arguments that the stand-in at `exe` in the folder logged, waiting a while for it to start.
        public string Log(string exe)
        {
            var log = Path.Combine(Folder, exe + ".log");
            // Polls up to 100 times at 100 ms, since the launcher may start the executable just
            // before it exits.
            for (var i = 0; i < 100 && !File.Exists(log); i++)
                Thread.Sleep(100);
            // null means the executable never wrote its log.
            return File.Exists(log) ? File.ReadAllText(log).Trim() : null;
        }

        private static string Text(StringBuilder output)
        {
            lock (output)
                return output.ToString();
        }

        public void Dispose()
        {
            // The host is killed and awaited so it holds nothing under the root during the
            // recursive delete.
            _host.Kill();
            _host.WaitForExit();
            Directory.Delete(_root, true);
        }
    }
}
