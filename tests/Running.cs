using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

// The programs listen on fixed ports (the listener and PCPos's default terminal port), so one test
// runs at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValdaLor.Tests
{
    /// <summary>
    /// A program of the build started under Mono in its own folder, its output read line by line.
    /// </summary>
    sealed class Running : IDisposable
    {
        public static readonly string ProgramDir = Folder("ProgramDir");
        public static readonly string TerminalDir = Folder("TerminalDir");
        private readonly Process process;
        private readonly BlockingCollection<string> lines = new BlockingCollection<string>();

        public Running(string dir, string exe, params string[] args)
        {
            this.process = new Process()
            {
                StartInfo = new ProcessStartInfo("mono", exe + " " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
                {
                    WorkingDirectory = dir,
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8
                }
            };
            this.process.Start();
            // Threads of their own, not the thread pool's, so that a busy pool delays no line.
            this.Read(this.process.StandardOutput, "");
            this.Read(this.process.StandardError, "stderr: ");
        }

        /// <summary>The program with the Pos settings DeviceID MethodID ConType IP Com.</summary>
        public static Running Program(params string[] settings)
        {
            return new Running(ProgramDir, "ValdaLor.exe", settings);
        }

        /// <summary>The stand-in terminal on 127.0.0.1:port with a balance of 10000.</summary>
        public static Running Terminal(int port)
        {
            Running terminal = new Running(TerminalDir, "PosTerminal.exe", port.ToString(), "10000");
            terminal.Expect("listening");
            return terminal;
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Send(string line)
        {
            this.process.StandardInput.WriteLine(line);
        }

        /// <summary>Reads on to the first line that starts with text; returns the lines read.</summary>
        public string Expect(string text, int seconds = 20)
        {
            return this.ExpectEach(seconds, text);
        }

        /// <summary>Reads on until a line has started with each of the texts, in any order.</summary>
        public string ExpectEach(int seconds, params string[] texts)
        {
            List<string> missing = texts.ToList();
            StringBuilder seen = new StringBuilder();
            DateTime end = DateTime.Now.AddSeconds(seconds);
            string line;
            while (missing.Count > 0 && this.lines.TryTake(out line, Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds)))
            {
                seen.AppendLine(line);
                missing.RemoveAll(text => line.StartsWith(text));
            }
            if (missing.Count > 0)
                Assert.Fail("No line starts with \"" + missing[0] + "\"; seen:\n" + seen);
            return seen.ToString();
        }

        public void Dispose()
        {
            try
            {
                this.process.Kill();
            }
            catch (InvalidOperationException)
            {
            }
            this.process.Dispose();
        }

        private void Read(StreamReader reader, string prefix)
        {
            new Thread(() =>
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                    this.lines.Add(prefix + line);
            }) { IsBackground = true }.Start();
        }

        private static string Folder(string key)
        {
            return typeof(Running).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == key).Value;
        }
    }
}
