using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;

namespace Norvetec.Tests
{
    /// <summary>
    /// One process of the host program (the dedicated server or a player's client), driven through its standard
    /// input and read back from its standard output, as a player or an operator would at the terminal.
    /// </summary>
    public sealed class HostProcess : IDisposable
    {
        private readonly Process _process;
        private readonly List<string> _lines = new List<string>();
        private int _cursor;
        public string Root { get; }
        public int Port { get; }

        private HostProcess(string root, int port, string[] args, string dll = "NorvetecHost.dll")
        {
            Root = root;
            Port = port;
            var psi = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false, WorkingDirectory = AppContext.BaseDirectory,
            };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
            foreach (var a in args) psi.ArgumentList.Add(a);
            _process = Process.Start(psi);
            _process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_lines) { _lines.Add(e.Data); Monitor.PulseAll(_lines); } };
            _process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (_lines) { _lines.Add("[stderr] " + e.Data); Monitor.PulseAll(_lines); } };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        /// <summary>A fresh root folder (config and data) for one process.</summary>
        public static string NewRoot(string name = "root")
        {
            string dir = Path.Combine(Path.GetTempPath(), "norvetec-tests", name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Writes a .cfg setting before the process starts (BepInEx reads it at bind time).</summary>
        public static void SetConfig(string root, string guid, string section, string key, string value)
        {
            string path = Path.Combine(root, "BepInEx", "config", guid + ".cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.AppendAllText(path, "[" + section + "]\n" + key + " = " + value + "\n\n");
        }

        public static HostProcess Server(string root = null, int port = 0, params string[] extra)
        {
            root = root ?? NewRoot("server");
            port = port == 0 ? FreePort() : port;
            var args = new List<string> { "server", "--root", root, "--port", port.ToString() };
            args.AddRange(extra);
            var p = new HostProcess(root, port, args.ToArray());
            p.WaitFor("Dedicated server listening");
            return p;
        }

        public HostProcess Client(string name, string platformId, string root = null, params string[] extra)
        {
            var c = Joining(name, platformId, root, extra);
            c.WaitFor("Envelope transport registered");
            return c;
        }

        /// <summary>A client started without waiting for its join to finish (the server may refuse it).</summary>
        public HostProcess Joining(string name, string platformId, string root = null, params string[] extra)
        {
            root = root ?? NewRoot(name);
            var args = new List<string> { "client", "--root", root, "--port", Port.ToString(), "--name", name, "--id", platformId };
            args.AddRange(extra);
            return new HostProcess(root, Port, args.ToArray());
        }

        /// <summary>The Hugin stand-in (the Discord side) on a free port; its console takes the Discord lines.</summary>
        public static HostProcess Hugin(string secret)
        {
            int port = FreePort();
            var p = new HostProcess(null, port, new[] { "--port", port.ToString(), "--secret", secret }, "NorvetecHugin.dll");
            p.WaitFor("Listening on");
            return p;
        }

        public void Send(string line)
        {
            _process.StandardInput.WriteLine(line);
            _process.StandardInput.Flush();
        }

        /// <summary>Waits for the next line (after the last one matched) that matches the regex; returns it.</summary>
        public string WaitFor(string pattern, int timeoutMs = 20000)
        {
            var rx = new Regex(pattern);
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (_lines)
            {
                while (true)
                {
                    for (; _cursor < _lines.Count; _cursor++)
                        if (rx.IsMatch(_lines[_cursor])) return _lines[_cursor++];
                    var left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero || _process.HasExited && _cursor >= _lines.Count)
                        throw new TimeoutException("No line matching /" + pattern + "/ in:\n" + string.Join("\n", _lines));
                    Monitor.Wait(_lines, left);
                }
            }
        }

        /// <summary>True if any line printed so far (from the start) matches.</summary>
        public bool Saw(string pattern)
        {
            var rx = new Regex(pattern);
            lock (_lines) return _lines.Exists(rx.IsMatch);
        }

        public string Output { get { lock (_lines) return string.Join("\n", _lines); } }

        public void Dispose()
        {
            try
            {
                if (!_process.HasExited)
                {
                    Send("!quit");
                    if (!_process.WaitForExit(3000)) _process.Kill(true);
                }
            }
            catch (Exception) { }
            _process.Dispose();
        }
    }
}
