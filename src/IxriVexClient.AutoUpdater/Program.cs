/*
 * Updates an installed program from a zip file, driven by dash-prefixed command-line arguments.
 * Main reads the arguments into static fields and sets up a rolling file log, then StartUpdate
 * runs these steps in order: download the zip into an "upgrades" folder under the install path,
 * stop running processes with the given name, back up the install folder, extract the zip over it,
 * and start the executable again. After a restart, a 10-second timer checks whether a process with
 * that name is running. If one is, the zip and backup are deleted and the program exits; if none
 * is, the backup is copied back and the executable is started again. The download path and backup
 * path are only set by the download and backup steps, so the later steps depend on that order.
 */
using Serilog;
using Serilog.Core;
using Serilog.Events;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Timers;

namespace Client.AutoUpdater
{
    internal class Program
    {
        #region parameters from path

        /// <summary>
        /// The path to the Executable
        /// </summary>
        private static string _executablePath;

        /// <summary>
        /// IxriVex installation path
        /// </summary>
        private static string _installationPath;

        /// <summary>
        /// Current IxriVex process name
        /// </summary>
        private static string _processName;

        /// <summary>
        /// Logging level
        /// </summary>
        private static string _loglevel;

        /// <summary>
        /// URL where the Update can be found
        /// </summary>
        private static string _downloadUrl;

        /// <summary>
        /// Currently installed version
        /// </summary>
        private static string _currentVersion;

        #endregion parameters from path

        #region Current temp paths used

        /// <summary>
        /// Path where the update file is downloaded to
        /// </summary>
        private static string _downloadFilePath;

        /// <summary>
        /// Path to where the current installation is being backed up to
        /// </summary>
        private static string _backupPath;

        //Used to confirm that IxriVex restarts once the update has been installed
        private static Timer _runCheckTimer;

        #endregion Current temp paths used

        /// <summary>
        /// With no arguments nothing runs and the program only waits at ReadLine. Otherwise it
        /// parses the arguments, configures logging, creates the idle confirmation timer and runs
        /// the update on this thread.
        /// </summary>
        private static void Main(string[] args)
        {
            //If incorrect parameters, exit update process
            if (args.Length != 0)
            {
                #region Parse the arguments and setup the logging

                // Each argument is matched by its prefix, and Replace removes every "-xx=" in it,
                // not only the leading one. An argument with no "=", such as "-epC:\app.exe",
                // keeps its prefix in the value. Unknown arguments are ignored, and a repeated one
                // overwrites the earlier value.
                foreach (string arg in args)
                {
                    if (arg.StartsWith("-ep"))
                    {
                        _executablePath = arg.Replace("-ep=", string.Empty).Trim();
                    }
                    else if (arg.StartsWith("-bp"))
                    {
                        _installationPath = arg.Replace("-bp=", string.Empty).Trim();
                    }
                    else if (arg.StartsWith("-dl"))
                    {
                        _downloadUrl = arg.Replace("-dl=", string.Empty).Trim();
                    }
                    else if (arg.StartsWith("-cv"))
                    {
                        _currentVersion = arg.Replace("-cv=", string.Empty).Trim();
                    }
                    else if (arg.StartsWith("-pn"))
                    {
                        _processName = arg.Replace("-pn=", string.Empty).Trim();
                    }
                    else if (arg.StartsWith("-ll"))
                    {
                        _loglevel = arg.Replace("-ll=", string.Empty).Trim();
                    }
                }

                // The level defaults to Error. A missing or unrecognised level, or "error", keeps
                // Error. Matching ignores case, so "Debug" selects Debug.
                var levelSwitch = new LoggingLevelSwitch(LogEventLevel.Error);

                if (!string.IsNullOrEmpty(_loglevel))
                {
                    switch (_loglevel.ToLower().Trim())
                    {
                        case "verbose":
                            levelSwitch.MinimumLevel = LogEventLevel.Verbose;
                            break;

                        case "debug":
                            levelSwitch.MinimumLevel = LogEventLevel.Debug;
                            break;

                        case "information":
                            levelSwitch.MinimumLevel = LogEventLevel.Information;
                            break;

                        case "warning":
                            levelSwitch.MinimumLevel = LogEventLevel.Warning;
                            break;

                        case "error":

                        default:
                            levelSwitch.MinimumLevel = LogEventLevel.Error;
                            break;
                    }
                }

                // Logs go under the working directory with "autoupdate" appended unless the path
                // already contains that exact lowercase word. For example, C:\App and C:\App\ both
                // become C:\App\autoupdate.
                string dirPath = Directory.GetCurrentDirectory();

                // Put the log file in it's own folder
                if (!string.IsNullOrEmpty(dirPath) && !dirPath.Contains("autoupdate"))
                {
                    if (dirPath.EndsWith(@"\"))
                    {
                        dirPath += "autoupdate";
                    }
                    else
                    {
                        dirPath += @"\autoupdate";
                    }
                }

                // The log file rolls daily and at 10,000,000 bytes, and at most three files are
                // kept.
                Log.Logger = new LoggerConfiguration()
                    .MinimumLevel.ControlledBy(levelSwitch)
                    .WriteTo.File($@"{dirPath}\updatelog.txt",
                        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                        fileSizeLimitBytes: 10000000L,
                        rollingInterval: RollingInterval.Day, rollOnFileSizeLimit: true, retainedFileCountLimit: 3)
                                    .CreateLogger();

                #endregion Parse the arguments and setup the logging

                Log.Information("**** Args List **** ");
                Log.Information("ExecutablePath: " + _executablePath + " ");
                Log.Information("InstallationPath: " + _installationPath + " ");
                Log.Information("DownloadUrl: " + _downloadUrl + " ");
                Log.Information("CurrentVersion: " + _currentVersion + " ");
                Log.Information("ProcessName: " + _processName + " ");
                Log.Information("Loglevel: " + _loglevel + " ");
                Log.Information("****************** ");

                // The arguments are echoed to the console only when the level is exactly Debug;
                // Verbose, though lower, does not echo them.
                if (levelSwitch.MinimumLevel == LogEventLevel.Debug)
                {
                    Console.WriteLine("**** Args List **** ");
                    Console.WriteLine("ExecutablePath: " + _executablePath + " ");
                    Console.WriteLine("InstallationPath: " + _installationPath + " ");
                    Console.WriteLine("DownloadUrl: " + _downloadUrl + " ");
                    Console.WriteLine("CurrentVersion: " + _currentVersion + " ");
                    Console.WriteLine("ProcessName: " + _processName + " ");
                    Console.WriteLine("Loglevel: " + _loglevel + " ");
                    Console.WriteLine("****************** ");
                }

                // The timer is created disabled. Only StartIxriVexRunConfirmation starts it, after
                // a process start that did not throw.
                _runCheckTimer = new Timer();
                _runCheckTimer.Interval = 10000;
                _runCheckTimer.Elapsed += _runCheckTimer_Elapsed;
                _runCheckTimer.Enabled = false;

                // Main then waits at ReadLine, which keeps the process alive so the timer callback
                // can run on a thread-pool thread.
                StartUpdate();
            }

            //Prevent console from closing
            Console.ReadLine();
        }

        /// <summary>
        /// This is the run check, made ten seconds after a restart. If a process with the
        /// configured name exists, install files are cleaned up and the program exits. Otherwise it
        /// rolls back and restarts, and the restart starts the timer again, so the check repeats
        /// until a process is found.
        /// </summary>
        private static void _runCheckTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // AutoReset is left at its default of true, so stopping here keeps each start of the
            // timer to a single check.
            _runCheckTimer.Stop();
            if (Process.GetProcessesByName(_processName).Length > 0)
            {
                CleanUpInstallFiles();
                ExitApplication();
                return;
            }
            // The result of RollBackUpdate is ignored, so the restart happens whether or not the
            // copy back succeeded.
            RollBackUpdate();
            ReStartIxriVexProcess();
        }

        /// <summary>
        /// Execute the update
        /// </summary>
        private static void StartUpdate()
        {
            // Processes are stopped only after a successful download, so a failed download leaves
            // the running client untouched. The backup is taken before extraction so that a
            // rollback has a source to copy from.
            Log.Information($" {_processName} Update started");

            if (DownloadUpdateFile())
            {
                ExitIxriVexProcesses();

                if (BackUpExistingDir())
                {
                    // If extraction fails part-way, some files may already be replaced, so the
                    // backup is copied back before restarting.
                    if (UpdateClientFiles())
                    {
                        ReStartIxriVexProcess();
                        return;
                    }
                    Log.Error("Update failed");
                    RollBackUpdate();
                    ReStartIxriVexProcess();
                    return;
                }
                // A failed backup happens before anything is extracted, so the old files are
                // started again without a rollback. The confirmation timer still runs and may roll
                // back from a partial backup.
                ReStartIxriVexProcess();
                Log.Error("BackUp failed");
                return;
            }

            // After a failed download, no process was stopped and no restart or timer is started,
            // so Main just waits at ReadLine.
            Log.Error("Download failed");
        }

        /// <summary>
        /// Start the run confirmation ( just a timer at the moment
        /// </summary>
        private static void StartIxriVexRunConfirmation()
        {
            // Start re-enables the timer, and the first Elapsed event comes one full interval, 10
            // seconds, later.
            _runCheckTimer.Start();
        }

        /// <summary>
        /// Dumps the new installed files and replaces with the old
        /// </summary>
        private static bool RollBackUpdate()
        {
            try
            {
                // The backup is copied over the install folder with overwrite on. Files added by
                // the update that have no counterpart in the backup stay in place, and upgrades
                // folders are skipped.
                return DirectoryCopy(_backupPath, _installationPath, true);
            }
            catch (Exception x)
            {
                Log.Error($"RollBackUpdate {x.Message} ");
                return false;
            }
        }

        /// <summary>
        /// Clean up install files after successful install
        /// </summary>
        private static void CleanUpInstallFiles()
        {
            try
            {
                // Both deletes share one try, so an exception on the zip file skips removing the
                // backup tree.
                File.Delete(_downloadFilePath);

                Directory.Delete(_backupPath, true);
            }
            catch (Exception x)
            {
                Log.Error($"CleanUpInstallFiles {x.Message}");
            }
        }

        private static void ExitApplication()
        {
            Log.Information($" {_processName} Version update complete");

            // The exit code is -1 even on this success path.
            Environment.Exit(-1);
        }

        /// <summary>
        /// Download the zipped update file
        /// </summary>
        /// <returns></returns>
        private static bool DownloadUpdateFile()
        {
            try
            {
                Log.Debug("DownloadUpdateFile started");
                var webClient = new WebClient();
                string filename = "update.zip";
                // The file name is the text after the last '/'. For example, a URL ending in
                // /files/client-2.zip gives client-2.zip. A URL whose only '/' is at index 0, or
                // which has none, keeps "update.zip". A URL ending in '/' gives an empty name, so
                // the target becomes the folder itself.
                if (_downloadUrl.LastIndexOf('/') > 0)
                {
                    filename = _downloadUrl.Substring(_downloadUrl.LastIndexOf('/') + 1, _downloadUrl.Length - (_downloadUrl.LastIndexOf('/') + 1));
                }

                // This path is later read by UpdateClientFiles for extraction and by
                // CleanUpInstallFiles for deletion.
                _downloadFilePath = _installationPath + @"\upgrades\" + filename;

                if (!Directory.Exists(_installationPath + @"\upgrades\"))
                {
                    Directory.CreateDirectory(_installationPath + @"\upgrades\");
                }

                // DownloadFile blocks until it finishes and throws on failure, and the catch below
                // turns that into false. The Exists check is a second confirmation.
                webClient.DownloadFile(_downloadUrl, _downloadFilePath);
                if (File.Exists(_downloadFilePath))
                {
                    Log.Debug("DownloadUpdateFile complete");
                    return true;
                }
                Log.Debug("DownloadUpdateFile failed to confirm file");
                return false;
            }
            catch (Exception x)
            {
                Log.Error($"DownloadUpdateFile error {x.Message}");
                return false;
            }
        }

        /// <summary>
        /// Backup the existing installation
        /// </summary>
        /// <returns></returns>
        private static bool BackUpExistingDir()
        {
            try
            {
                Log.Debug("BackUpExistingDir started");

                //Define backup path
                _backupPath = _installationPath + @"\upgrades\bak\" + _currentVersion;

                //backup;
                if (!DirectoryCopy(_installationPath, _backupPath, true))
                {
                    return false;
                }
                Log.Debug("BackUpExistingDir finished");

                return true;
            }
            catch (Exception x)
            {
                Log.Error($"BackUpExistingDir error {x.Message}");
                return false;
            }
        }

        /// <summary>
        /// Update the client directory with the files from the downloaded zip file
        /// </summary>
        /// <returns></returns>
        private static bool UpdateClientFiles()
        {
            try
            {
                Log.Debug("UpdateClientFiles started");
                // Extraction runs with overwrite on. Zip entries replace files at the same
                // relative path, and other installed files are left as they are.
                ZipFile.ExtractToDirectory(_downloadFilePath, _installationPath, true);

                Log.Debug("UpdateClientFiles complete");

                return true;
            }
            catch (Exception x)
            {
                Log.Error($"UpdateClientFiles error {x.Message}");
                return false;
            }
        }

        /// <summary>
        /// Exits all IxriVex processes
        /// </summary>
        private static void ExitIxriVexProcesses()
        {
            try
            {
                Log.Debug("ExitIxriVexProcesses started");

                // Each process is asked to close its main window and given up to 10 seconds to
                // exit. One that has no main window, or has not exited in that time, is killed. An
                // exception on one process ends the loop, so the remaining processes are skipped.
                foreach (var process in Process.GetProcessesByName(_processName))
                {
                    if (process.CloseMainWindow())
                        process.WaitForExit(TimeSpan.FromSeconds(10));

                    if (!process.HasExited)
                        process.Kill();
                }
                Log.Debug("ExitIxriVexProcesses finished");
            }
            catch (Exception x)
            {
                Log.Error($"ExitIxriVexProcesses error {x.Message}");
            }
        }

        /// <summary>
        /// Start the IxriVex process
        /// </summary>
        private static void ReStartIxriVexProcess()
        {
            try
            {
                Log.Debug("ReStartIxriVexProcess started");

                // The executable path has ".dll" replaced with ".exe", so C:\App\client.dll starts
                // C:\App\client.exe. It runs from the install folder with no window.
                Process ixriVexProcess = new Process
                {
                    StartInfo = { FileName = _executablePath.Replace(".dll", ".exe"), UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = _installationPath, WindowStyle = ProcessWindowStyle.Hidden }
                };

                ixriVexProcess.Start();
                Log.Debug("ReStartIxriVexProcess complete");

                //Confirm the client is running for automatic rollback
                StartIxriVexRunConfirmation();
            }
            catch (Exception x)
            {
                Log.Error($"ReStartIxriVexProcess error {x.Message}");
            }
        }

        /// <summary>
        /// Copy a directory for the client, skipping the upgrades folder
        /// </summary>
        /// <param name="sourceDirName"></param>
        /// <param name="destDirName"></param>
        /// <param name="copySubDirs"></param>
        private static bool DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
        {
            // The top-level files are copied with overwrite, then every subdirectory not named
            // "upgrades" is copied recursively. The results are ANDed, so one failing subtree
            // makes the result false while the other subtrees are still copied. When copySubDirs
            // is false, only top-level files are copied.
            try
            {
                Log.Debug("DirectoryCopy started");

                // Get the subdirectories for the specified directory.
                DirectoryInfo dir = new DirectoryInfo(sourceDirName);

                // GetDirectories runs before the Exists check, so a missing source throws here and
                // returns false through the catch.
                DirectoryInfo[] dirs = dir.GetDirectories();

                if (!dir.Exists)
                {
                    Log.Debug("DirectoryCopy Source directory does not exist or could not be found");
                    return false;
                }

                if (!Directory.Exists(destDirName))
                {
                    Directory.CreateDirectory(destDirName);
                }

                // Get the files in the directory and copy them to the new location.
                FileInfo[] files = dir.GetFiles();

                foreach (FileInfo file in files)
                {
                    string tempPath = Path.Combine(destDirName, file.Name);
                    // Existing destination files are replaced, and files that exist only in the
                    // destination are kept.
                    file.CopyTo(tempPath, true);
                }

                bool copied = true;
                // If copying subdirectories, copy them and their contents to new location.
                if (copySubDirs)
                {
                    foreach (DirectoryInfo subdir in dirs)
                    {
                        // The name comparison is exact and case-sensitive, and SubDirectoryCopy
                        // applies it again at every depth.
                        if (subdir.Name != "upgrades")
                        {
                            string tempPath = Path.Combine(destDirName, subdir.Name);
                            copied &= SubDirectoryCopy(subdir.FullName, tempPath, copySubDirs);
                        }
                    }
                }

                Log.Debug("DirectoryCopy complete");
                return copied;
            }
            catch (Exception x)
            {
                Log.Error($"DirectoryCopy  error {x.Message}");

                return false;
            }
        }

        /// <summary>
        /// Copy subdirectories for the client directory
        /// </summary>
        /// <param name="sourceDirName"></param>
        /// <param name="destDirName"></param>
        /// <param name="copySubDirs"></param>
        private static bool SubDirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
        {
            // The steps match DirectoryCopy, except that the Exists branch logs at Error and
            // carries on rather than returning. Any exception inside one subtree is caught at that
            // level and reported as false to its parent.
            try
            {
                // Get the subdirectories for the specified directory.
                DirectoryInfo dir = new DirectoryInfo(sourceDirName);

                DirectoryInfo[] dirs = dir.GetDirectories();

                if (!dir.Exists)
                {
                    Log.Error("SubDirectoryCopy Source directory does not exist or could not be found");
                }

                if (!Directory.Exists(destDirName))
                {
                    Directory.CreateDirectory(destDirName);
                }

                // Get the files in the directory and copy them to the new location.
                FileInfo[] files = dir.GetFiles();

                foreach (FileInfo file in files)
                {
                    string tempPath = Path.Combine(destDirName, file.Name);
                    file.CopyTo(tempPath, true);
                }

                bool copied = true;
                // If copying subdirectories, copy them and their contents to new location.
                if (copySubDirs)
                {
                    foreach (DirectoryInfo subdir in dirs)
                    {
                        if (subdir.Name != "upgrades")
                        {
                            string tempPath = Path.Combine(destDirName, subdir.Name);
                            // The recursion follows the depth of the directory tree, and each
                            // level ANDs its children's results into its own.
                            copied &= SubDirectoryCopy(subdir.FullName, tempPath, copySubDirs);
                        }
                    }
                }
                return copied;
            }
            catch (Exception x)
            {
                Log.Error($"SubDirectoryCopy error {x.Message}");
                return false;
            }
        }
    }
}
