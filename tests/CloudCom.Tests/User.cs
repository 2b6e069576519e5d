/*
 * Runs the built CloudCom.exe as a separate process, one run per call. Each User gives it a new
 * config folder through XDG_CONFIG_HOME and the server address through CLOUDCOM_SERVER, then
 * collects the printed lines. AppData and MakeFile build paths inside that same folder, so tests
 * can seed or inspect files between runs. SignInServer starts the server process on a free
 * loopback port and exposes its URL until it is disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace CloudCom.Tests
{
    // A new user of CloudCom: runs the built CloudCom.exe under mono, as a user would, with its own
    // fresh ApplicationData (XDG_CONFIG_HOME), and reads the lines it prints.
    public class User
    {
        /// <summary>
        /// CloudCom.exe and SignInServer.exe are looked up next to the test assembly.
        /// </summary>
        internal static readonly string BinFolder = AppDomain.CurrentDomain.BaseDirectory;

        public User(string server = null)
        {
            Server = server;
            // A new GUID gives every User its own folder, so runs from different Users never see
            // each other's tokens.
            ConfigHome = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "CloudComTests", Guid.NewGuid().ToString("N"))).FullName;
        }

        public string Server { get; }
        public string ConfigHome { get; }

        public IList<string> Run(params string[] args)
        {
            // Each argument is wrapped in double quotes, so a path containing spaces stays a
            // single argument.
            var start = new ProcessStartInfo("mono", string.Join(" ", new[] { Path.Combine(BinFolder, "CloudCom.exe") }.Concat(args).Select(arg => "\"" + arg + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = ConfigHome;
            // When there is no server, the variable is set to an empty string rather than left
            // unset.
            start.EnvironmentVariables["CLOUDCOM_SERVER"] = Server ?? string.Empty;
            using (var process = Process.Start(start))
            {
                // Standard output is read to the end before standard error, so every output line
                // comes before any error line in the result.
                var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                // Blank lines are dropped, so "OK\n" gives ["OK"] and a silent run gives an empty
                // list, which Assert.Empty relies on.
                return output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        public string AppData(params string[] parts)
        {
            // For example, AppData("Stubs", "Tweetinvi", "ann", "1", "text") gives
            // <ConfigHome>/Stubs/Tweetinvi/ann/1/text.
            return Path.Combine(new[] { ConfigHome }.Concat(parts).ToArray());
        }

        public string MakeFile(string name, string content)
        {
            // Input files go in a "local" folder inside the config folder, created here if needed.
            var fileName = AppData("local", name);
            Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            File.WriteAllText(fileName, content);
            return fileName;
        }
    }

    // The sign-in stand-in (stubs/SignInServer) on a free port of 127.0.0.1, for as long as a test class runs.
    public sealed class SignInServer : IDisposable
    {
        private readonly Process _process;

        public SignInServer()
        {
            // Port 0 lets the system choose a free port. The listener is stopped again so the
            // server process can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var exe = Path.Combine(User.BinFolder, "SignInServer.exe");
            _process = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {port}") { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the server prints its first line, so the fixture is not handed to tests
            // before that.
            _process.StandardOutput.ReadLine();
            Url = $"http://127.0.0.1:{port}";
        }

        public string Url { get; }

        public void Dispose()
        {
            // Kill ends the server without waiting for it to stop on its own.
            _process.Kill();
            _process.Dispose();
        }
    }
}
