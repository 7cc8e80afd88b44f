/*
 * Exercises the updater end to end: each test builds a zip in memory, starts the installed client,
 * then runs the updater DLL through dotnet with arguments pointing at a temporary install folder
 * and a local HTTP address. The constructor prepares the folders and starts a listener whose
 * background loop serves whatever the _zip field holds when each request arrives, so a test must
 * set _zip before starting the updater. Assertions then check installed files, which client
 * processes are alive, captured standard output and the log file. Dispose kills the clients, stops
 * serving and deletes the temporary tree.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Client.AutoUpdater.Tests
{
    /// <summary>
    /// Runs the built updater the way the client starts it, against the stand-in client and a zip served on 127.0.0.1.
    /// One class, so the tests run one at a time: the updater closes every IxriVex.exe process.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        private const string ClientName = "IxriVex.exe";

        private readonly string _root = Directory.CreateTempSubdirectory("ixrivex").FullName;
        private readonly string _installationPath;
        private readonly string _workPath;
        private readonly string _downloadUrl;
        private readonly HttpListener _listener = new HttpListener();

        /// <summary>
        /// The zip served at _downloadUrl; null gives 404
        /// </summary>
        private byte[] _zip;

        public ProgramTests()
        {
            _installationPath = Directory.CreateDirectory(Path.Combine(_root, "inst")).FullName;
            _workPath = Directory.CreateDirectory(Path.Combine(_root, "work")).FullName;
            // The install starts as the client executable from the test output folder plus
            // version.txt "1.0", which matches the -cv=1.0 argument the updater is given.
            File.Copy(Path.Combine(AppContext.BaseDirectory, ClientName), Path.Combine(_installationPath, ClientName));
            File.WriteAllText(Path.Combine(_installationPath, "version.txt"), "1.0");

            // Binding to port 0 makes the OS pick a free port; it is read and the socket released
            // so HttpListener can take that port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            _downloadUrl = $"http://127.0.0.1:{port}/update.zip";
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            Task.Run(Serve);
        }

        public void Dispose()
        {
            // Kills every client process by name, including ones the updater restarted, so none
            // outlives this test and affects the next.
            foreach (var process in Process.GetProcessesByName(ClientName))
            {
                process.Kill();
                process.WaitForExit();
            }
            // Closing the listener ends the Serve loop, since IsListening turns false.
            _listener.Close();
            Directory.Delete(_root, true);
        }

        [Fact]
        public void Update_InstallsZipRestartsClientAndCleansUp()
        {
            // Replaces version.txt and adds a file in a subfolder that does not exist yet, so both
            // overwrite and folder creation are checked.
            _zip = Zip(("version.txt", "2.0", false), ("data/new.txt", "new", false));
            var client = StartClient();

            var (updater, output) = StartUpdater("-ll=debug");

            Assert.True(updater.WaitForExit(60000));
            Assert.Equal(255, updater.ExitCode);
            Assert.Equal("2.0", File.ReadAllText(Path.Combine(_installationPath, "version.txt")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(_installationPath, "data", "new.txt")));
            Assert.True(client.HasExited);
            var running = Process.GetProcessesByName(ClientName);
            Assert.NotEmpty(running);
            // A client is running but with a new process id, which shows the updater stopped the
            // first one and started another.
            Assert.DoesNotContain(running, p => p.Id == client.Id);
            Assert.False(File.Exists(_installationPath + @"\upgrades\update.zip"));
            Assert.False(Directory.Exists(_installationPath + @"\upgrades\bak\1.0"));
            // Only this test passes the extra -ll=debug argument, and it checks that the download
            // address appears in the captured output.
            Assert.Contains("DownloadUrl: " + _downloadUrl, output.ToString());
            Assert.Contains("[INF]  IxriVex.exe Update started", ReadLog());
        }

        [Fact]
        public void Update_WhenBackupFails_KeepsInstalledFiles()
        {
            _zip = Zip(("version.txt", "2.0", false));
            Directory.CreateDirectory(Path.Combine(_installationPath, "data"));
            // The file stays open with FileShare.None until the test ends, so copying it during
            // backup fails and version.txt must keep "1.0".
            using var locked = new FileStream(Path.Combine(_installationPath, "data", "old.txt"), FileMode.Create, FileAccess.Write, FileShare.None);
            StartClient();

            var (updater, _) = StartUpdater();

            Assert.True(updater.WaitForExit(60000));
            Assert.Equal("1.0", File.ReadAllText(Path.Combine(_installationPath, "version.txt")));
            Assert.Contains("BackUp failed", ReadLog());
        }

        [Fact]
        public void RollBack_WhenRestartedClientIsNotRunning_RestoresBackupAndRestartsClient()
        {
            // The replacement client is a script that exits at once, so after the update no client
            // stays running and the updater must restore the backup.
            _zip = Zip(("version.txt", "2.0", false), (ClientName, "#!/bin/sh\nexit 0\n", true));
            var client = StartClient();

            var (updater, _) = StartUpdater();

            Assert.True(updater.WaitForExit(60000));
            Assert.Equal(255, updater.ExitCode);
            Assert.Equal("1.0", File.ReadAllText(Path.Combine(_installationPath, "version.txt")));
            // The installed client must match the copy in the test output folder byte for byte as
            // text, proving the original was restored.
            Assert.Equal(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, ClientName)),
                File.ReadAllText(Path.Combine(_installationPath, ClientName)));
            Assert.True(client.HasExited);
            Assert.NotEmpty(Process.GetProcessesByName(ClientName));
        }

        [Fact]
        public void DownloadFailure_LeavesClientAloneAndWaitsForNewline()
        {
            var client = StartClient();

            var (updater, _) = StartUpdater();
            // On this path the updater waits for a newline on standard input before exiting, so
            // this line lets it finish.
            updater.StandardInput.WriteLine();

            Assert.True(updater.WaitForExit(30000));
            Assert.Equal(0, updater.ExitCode);
            Assert.False(client.HasExited);
            Assert.Equal("1.0", File.ReadAllText(Path.Combine(_installationPath, "version.txt")));
            string log = ReadLog();
            Assert.Contains("Download failed", log);
            Assert.DoesNotContain("[INF]", log);
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                // _zip is read for each request, so a later change by a test takes effect on the
                // next download.
                if (_zip == null)
                {
                    context.Response.StatusCode = 404;
                }
                else
                {
                    await context.Response.OutputStream.WriteAsync(_zip);
                }
                context.Response.Close();
            }
        }

        private static byte[] Zip(params (string Name, string Text, bool Executable)[] entries)
        {
            var stream = new MemoryStream();
            // leaveOpen is true so disposing the archive, which writes the central directory,
            // leaves the MemoryStream readable for ToArray.
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                foreach (var (name, text, executable) in entries)
                {
                    var entry = archive.CreateEntry(name);
                    if (executable)
                    {
                        // The upper 16 bits hold Unix mode bits; rwxr-xr-x lets the extracted
                        // script be started as a process.
                        entry.ExternalAttributes = 0b111_101_101 << 16;
                    }
                    using var writer = new StreamWriter(entry.Open());
                    writer.Write(text);
                }
            }
            return stream.ToArray();
        }

        private Process StartClient()
        {
            return Process.Start(Path.Combine(_installationPath, ClientName));
        }

        private (Process, StringBuilder) StartUpdater(params string[] extraArgs)
        {
            // Standard input is redirected for the download-failure test; output is read line by
            // line in the background into the returned StringBuilder.
            var startInfo = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = _workPath,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "IxriVexClient.AutoUpdater.dll"));
            startInfo.ArgumentList.Add("-ep=" + Path.Combine(_installationPath, ClientName));
            startInfo.ArgumentList.Add("-bp=" + _installationPath);
            startInfo.ArgumentList.Add("-dl=" + _downloadUrl);
            startInfo.ArgumentList.Add("-cv=1.0");
            startInfo.ArgumentList.Add("-pn=" + ClientName);
            foreach (var arg in extraArgs)
            {
                startInfo.ArgumentList.Add(arg);
            }

            var output = new StringBuilder();
            var updater = Process.Start(startInfo);
            updater.OutputDataReceived += (_, e) => output.AppendLine(e.Data);
            updater.BeginOutputReadLine();
            return (updater, output);
        }

        /// <summary>
        /// The log lands beside the working folder, since "\" is no separator here
        /// </summary>
        private string ReadLog()
        {
            // Single throws unless exactly one file in _root starts with that name, so a missing
            // or repeated log fails the test.
            return File.ReadAllText(Directory.GetFiles(_root).Single(f => Path.GetFileName(f).StartsWith(@"work\autoupdate\updatelog")));
        }
    }
}
