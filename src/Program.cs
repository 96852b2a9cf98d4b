/*
 * Starts a game client executable described by a JSON options file, copies the client's standard
 * output and error into a timestamped log file, and prints the client's PID on standard output as
 * one "RESULT:" line followed by JSON. Main checks the arguments, the options file, the game path
 * and the executable in that order, and returns 1 at the first failure. It then starts the client
 * with redirected streams and blocks until the client exits. An optional timer kills the client
 * after a number of seconds, and a background loop polls the console for Escape. All logging goes
 * through one shared writer under a lock, because the stream callbacks and the timer run on other
 * threads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Threading;

namespace FortniteProcessManager
{

    class Program
    {
        /// <summary>
        /// Serializes writes and the close, since output, error and timer callbacks can log at the
        /// same time.
        /// </summary>
        private static readonly object logLock = new object();
        /// <summary>
        /// Null if opening the file failed or after CloseLogging; LogMessage then drops messages
        /// silently.
        /// </summary>
        private static StreamWriter logWriter;
        private static string logFilePath;

        /// <summary>
        /// Returns 0 once the client has exited, and 1 for any validation failure or any exception
        /// caught below.
        /// </summary>
        static int Main(string[] args)
        {
            try
            {
                // Logging starts first so the checks below can record errors; these go only to the
                // file, never to the console.
                InitializeLogging();
                LogMessage("[FortniteProcessManager] Starting process manager...");

                if (args.Length < 1)
                {
                    LogMessage("[ERROR] Missing arguments. Please provide the launch options JSON file path.");
                    return 1;
                }

                string optionsFilePath = args[0];
                if (!File.Exists(optionsFilePath))
                {
                    LogMessage($"[ERROR] Options file not found: {optionsFilePath}");
                    return 1;
                }

                string jsonContent = File.ReadAllText(optionsFilePath);
                // Default serializer options match property names case-sensitively, so the JSON
                // keys must be GamePath, Arguments and AutoTerminate exactly.
                LaunchOptions options = JsonSerializer.Deserialize<LaunchOptions>(jsonContent);

                if (String.IsNullOrEmpty(options.GamePath) || !Directory.Exists(options.GamePath))
                {
                    LogMessage($"[ERROR] Invalid game path: {options.GamePath}");
                    return 1;
                }

                string binariesDir = Path.Combine(options.GamePath, "FortniteGame", "Binaries", "Win64");
                string clientPath = Path.Combine(binariesDir, "FortniteClient-Win64-Shipping.exe");

                if (!File.Exists(clientPath))
                {
                    LogMessage($"[ERROR] Fortnite client executable not found: {clientPath}");
                    return 1;
                }

                LogMessage("[INFO] Launching FortniteClient-Win64-Shipping.exe...");

                // UseShellExecute must be false for the stream redirection to work; the working
                // directory is the executable's own folder.
                var startInfo = new ProcessStartInfo
                {
                    FileName = clientPath,
                    WorkingDirectory = binariesDir,
                    UseShellExecute = false,
                    CreateNoWindow = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };

                // ArgumentList passes each entry as one argument, quoting as needed, so an entry
                // containing spaces stays whole; a null list starts the client with no arguments.
                if (options.Arguments != null)
                {
                    foreach (string argument in options.Arguments)
                    {
                        startInfo.ArgumentList.Add(argument);
                    }
                }

                using (var clientProcess = new Process { StartInfo = startInfo })
                {
                    // Handlers are attached before Start; a null Data marks end of stream, and
                    // empty lines are skipped as well.
                    clientProcess.OutputDataReceived += (sender, e) =>
                    {
                        if (!String.IsNullOrEmpty(e.Data))
                            LogMessage($"[FORTNITE] {e.Data}");
                    };

                    clientProcess.ErrorDataReceived += (sender, e) =>
                    {
                        if (!String.IsNullOrEmpty(e.Data))
                            LogMessage($"[FORTNITE-ERROR] {e.Data}");
                    };

                    clientProcess.Start();
                    // Without these calls the handlers never fire, and a client writing enough
                    // output could block on a full pipe.
                    clientProcess.BeginOutputReadLine();
                    clientProcess.BeginErrorReadLine();

                    LogMessage($"[INFO] Launched FortniteClient-Win64-Shipping.exe with PID: {clientProcess.Id}");

                    // For a PID of 1234 this gives RESULT:{"clientPid":1234}, which a caller can
                    // find by the prefix.
                    string resultJson = JsonSerializer.Serialize(new Dictionary<string, int>
                    {
                        { "clientPid", clientProcess.Id }
                    });

                    Console.WriteLine("RESULT:" + resultJson);
                    LogMessage("RESULT:" + resultJson);

                    CancellationTokenSource autoTerminateCts = null;
                    // Zero or a negative value leaves the client running with no timer.
                    if (options.AutoTerminate > 0)
                    {
                        LogMessage($"[INFO] Auto-termination will occur after {options.AutoTerminate} seconds");
                        autoTerminateCts = new CancellationTokenSource();

                        // Cancelling the token after the client exits makes the delay throw
                        // TaskCanceledException, which is swallowed without a log line.
                        Task.Run(async () =>
                        {
                            try
                            {
                                // The seconds become a TimeSpan, so no millisecond product can
                                // overflow. Task.Delay refuses more than about 49.7 days, and the
                                // catch below logs that as an error without killing the client.
                                await Task.Delay(TimeSpan.FromSeconds(options.AutoTerminate), autoTerminateCts.Token);
                                LogMessage($"[INFO] Auto-termination timer reached ({options.AutoTerminate} seconds)");

                                if (!clientProcess.HasExited)
                                {
                                    LogMessage($"[INFO] Auto-terminating FortniteClient-Win64-Shipping.exe (PID: {clientProcess.Id})");
                                    clientProcess.Kill();
                                }
                            }
                            catch (TaskCanceledException) { }
                            catch (Exception ex)
                            {
                                LogMessage($"[ERROR] Error in auto-termination task: {ex.Message}");
                            }
                        }, autoTerminateCts.Token);
                    }

                    using (var checkConsoleClosedCts = new CancellationTokenSource())
                    {
                        Task checkKeyTask = Task.Run(async () =>
                        {
                            // Polls every 500 ms instead of blocking on ReadKey, so the
                            // cancellation check gets a chance to run.
                            while (!checkConsoleClosedCts.Token.IsCancellationRequested)
                            {
                                try
                                {
                                    // KeyAvailable throws InvalidOperationException when console
                                    // input is redirected or unavailable; the catch ends the loop
                                    // after one log line.
                                    if (Console.KeyAvailable && Console.ReadKey(true).Key == ConsoleKey.Escape)
                                    {
                                        LogMessage("[INFO] ESC key pressed, preparing to exit...");
                                        // Leaving the loop only stops polling; the client keeps
                                        // running and Main keeps waiting for it.
                                        break;
                                    }
                                }
                                catch (InvalidOperationException)
                                {
                                    LogMessage("[INFO] Console window was closed, preparing to exit...");
                                    break;
                                }

                                await Task.Delay(500);
                            }
                        }, checkConsoleClosedCts.Token);

                        LogMessage("[INFO] Waiting for FortniteClient-Win64-Shipping.exe to exit...");
                        // With asynchronous reads in use, this overload also waits for both
                        // redirected streams to reach end of file.
                        clientProcess.WaitForExit();

                        if (autoTerminateCts != null)
                        {
                            // Cancel comes before Dispose so the pending delay ends through its
                            // token.
                            autoTerminateCts.Cancel();
                            autoTerminateCts.Dispose();
                        }

                        checkConsoleClosedCts.Cancel();
                        try
                        {
                            // Can take up to one 500 ms poll interval before the loop sees the
                            // cancellation.
                            checkKeyTask.Wait();
                        }
                        catch (AggregateException) { }
                    }

                    // Kept inside the using block because Id and ExitCode cannot be read once the
                    // Process is disposed.
                    LogMessage($"[INFO] FortniteClient-Win64-Shipping.exe (PID: {clientProcess.Id}) has exited with code: {clientProcess.ExitCode}");
                }

                LogMessage("[INFO] Process manager is shutting down gracefully.");
                CloseLogging();
                return 0;
            }
            catch (Exception ex)
            {
                // Written only if the log file opened; otherwise the failure leaves no output
                // apart from the exit code.
                LogMessage($"[ERROR] Process manager failed: {ex.Message}");
                LogMessage(ex.StackTrace);
                CloseLogging();
                return 1;
            }
        }

        static void InitializeLogging()
        {
            try
            {
                // The logs folder sits beside the application's base directory, one level up, and
                // is created if absent.
                string logDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "logs");
                Directory.CreateDirectory(logDir);

                // Local time to the second; two runs starting in the same second share a name, and
                // append mode puts both in one file.
                string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                logFilePath = Path.Combine(logDir, $"fortnite_manager_{timestamp}.log");

                logWriter = new StreamWriter(logFilePath, true);
                // AutoFlush sends each line to disk at once, so the log is complete even if the
                // process is ended abruptly.
                logWriter.AutoFlush = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Failed to initialize log file: {ex.Message}");
            }
        }

        static void LogMessage(string message)
        {
            // The timestamp is taken before the lock, so lines from different threads can appear
            // slightly out of time order.
            string timestampedMessage = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}";

            lock (logLock)
            {
                try
                {
                    logWriter?.WriteLine(timestampedMessage);
                }
                catch (Exception) { }
            }
        }

        static void CloseLogging()
        {
            lock (logLock)
            {
                try
                {
                    if (logWriter != null)
                    {
                        logWriter.Flush();
                        logWriter.Close();
                        // Clearing the field makes later LogMessage calls no-ops and a second
                        // CloseLogging harmless.
                        logWriter = null;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[ERROR] Failed to close log file: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Filled from the options file by JsonSerializer through the public setters.
        /// </summary>
        public class LaunchOptions
        {
            public string GamePath { get; set; }
            public List<string> Arguments { get; set; }
            /// <summary>
            /// Seconds before the client is killed; values of zero or below disable the timer.
            /// </summary>
            public int AutoTerminate { get; set; } = 0;
        }
    }
}
