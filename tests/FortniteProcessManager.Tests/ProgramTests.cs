/*
 * Runs the built program as a separate dotnet process against options files written to a fresh
 * temp folder, then checks its exit code, its stdout and the one log file it leaves behind. xUnit
 * creates a new instance, and so a new temp folder, for each test and calls Dispose afterwards to
 * delete it. Run copies the program into that folder's bin and starts it from the repository root.
 * Run requires exactly one log file, so a test that runs the program twice must clear the logs
 * folder between runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace FortniteProcessManager.Tests
{
    // Each test starts its own copy of the built program, as its users do, from the repository
    // root (so that "stubs" is a GamePath), and reads its exit code, its stdout and the log that
    // it writes to <temp>/logs.
    public class ProgramTests : IDisposable
    {
        private readonly string tempDir = Directory.CreateTempSubdirectory("fpm-").FullName;

        /// <summary>
        /// Computed once for the class by walking up from the test output folder until a folder
        /// containing "stubs" is found.
        /// </summary>
        private static readonly string repoRoot = FindRepoRoot();

        public void Dispose()
        {
            Directory.Delete(tempDir, true);
        }

        private static string FindRepoRoot()
        {
            string dir = AppContext.BaseDirectory;
            // If no ancestor has "stubs", GetDirectoryName eventually returns null and
            // Path.Combine throws instead of looping forever.
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
            {
                // Trimming matters when the path ends in a separator: "/r/bin/" would give
                // "/r/bin" back unchanged, while "/r/bin" gives "/r".
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            return dir;
        }

        private string WriteOptions(string json)
        {
            // The name is fixed, so a second call in the same test overwrites the first file.
            string path = Path.Combine(tempDir, "options.json");
            File.WriteAllText(path, json);
            return path;
        }

        private (int ExitCode, string Stdout, string Log, string LogName) Run(params string[] args)
        {
            string binDir = Directory.CreateDirectory(Path.Combine(tempDir, "bin")).FullName;
            foreach (string file in new[] { "FortniteProcessManager.dll", "FortniteProcessManager.runtimeconfig.json" })
            {
                // Overwrite is allowed because a test may call Run more than once.
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(binDir, file), true);
            }

            var startInfo = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = repoRoot,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            startInfo.ArgumentList.Add(Path.Combine(binDir, "FortniteProcessManager.dll"));
            foreach (string arg in args)
            {
                startInfo.ArgumentList.Add(arg);
            }

            using (var process = Process.Start(startInfo))
            {
                // Stdout is read to its end before waiting, so a child that fills the pipe buffer
                // cannot block both processes.
                string stdout = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Fails the test if the run left no log or more than one.
                string logPath = Assert.Single(Directory.GetFiles(Path.Combine(tempDir, "logs")));
                return (process.ExitCode, stdout, File.ReadAllText(logPath), Path.GetFileName(logPath));
            }
        }

        [Fact]
        public void LaunchLogsClientOutputAndExitCode()
        {
            var run = Run(WriteOptions("{\"GamePath\": \"stubs\", \"Arguments\": [\"-exit=3\", \"two words\", \"last\"]}"));

            Assert.Equal(0, run.ExitCode);
            // The whole of stdout must be a single RESULT line, with or without a carriage return.
            Match result = Regex.Match(run.Stdout, "^RESULT:\\{\"clientPid\":(\\d+)\\}\\r?\\n$");
            Assert.True(result.Success, run.Stdout);
            Assert.Contains($"[INFO] Launched FortniteClient-Win64-Shipping.exe with PID: {result.Groups[1].Value}\n", run.Log);
            Assert.Matches("^fortnite_manager_\\d{8}_\\d{6}\\.log$", run.LogName);

            int exitLine = run.Log.IndexOf($"(PID: {result.Groups[1].Value}) has exited with code: 3");
            int first = run.Log.IndexOf("[FORTNITE] -exit=3\n");
            int second = run.Log.IndexOf("[FORTNITE] two words\n");
            int third = run.Log.IndexOf("[FORTNITE] last\n");
            int error = run.Log.IndexOf("[FORTNITE-ERROR] stand-in client started");
            // Because first is at least 0 and each later index must be larger, this single check
            // also proves that the other three lines were found.
            Assert.True(0 <= first && first < second && second < third && third < exitLine, run.Log);
            Assert.True(0 <= error && error < exitLine, run.Log);
        }

        [Fact]
        public void AutoTerminateKillsOnlyAClientStillRunning()
        {
            var watch = Stopwatch.StartNew();
            var killed = Run(WriteOptions("{\"GamePath\": \"stubs\", \"Arguments\": [\"-sleep=20\"], \"AutoTerminate\": 1}"));
            // The client was asked to sleep 20 seconds, so finishing within 10 shows that the
            // one-second auto-termination stopped it.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), killed.Log);
            Assert.Contains("[INFO] Auto-terminating FortniteClient-Win64-Shipping.exe", killed.Log);
            Assert.Contains("has exited with code: 137", killed.Log);

            // Without this, the second Run would find two log files and fail its Single check.
            Directory.Delete(Path.Combine(tempDir, "logs"), true);
            var finished = Run(WriteOptions("{\"GamePath\": \"stubs\", \"Arguments\": [\"-exit=5\"], \"AutoTerminate\": 1}"));
            Assert.Contains("has exited with code: 5", finished.Log);
            // A client that exits on its own before the timer fires must not be reported as
            // auto-terminated.
            Assert.DoesNotContain("Auto-termination timer reached", finished.Log);
        }

        [Fact]
        public void ClosedConsoleStopsTheWatchButNotTheWait()
        {
            var run = Run(WriteOptions("{\"GamePath\": \"stubs\", \"Arguments\": [\"-sleep=1\"]}"));

            int closed = run.Log.IndexOf("[INFO] Console window was closed, preparing to exit...");
            int exited = run.Log.IndexOf("has exited with code: 0");
            Assert.True(0 <= closed && closed < exited, run.Log);
        }

        // A null file content passes no argument; an empty one names a file that does not exist.
        [Theory]
        [InlineData(null, "[ERROR] Missing arguments.")]
        [InlineData("", "[ERROR] Options file not found: ")]
        [InlineData("{\"GamePath\": \"no-such-folder\"}", "[ERROR] Invalid game path: no-such-folder")]
        [InlineData("{\"GamePath\": \"src\"}", "[ERROR] Fortnite client executable not found: ")]
        [InlineData("{\"GamePath\": ", "[ERROR] Process manager failed: ")]
        public void WrongInputLogsAnErrorAndExitsOne(string json, string error)
        {
            // A null value runs with no arguments, an empty string passes a path that is never
            // written, and any other value is written as the options file.
            var run = json == null ? Run() : Run(json == "" ? Path.Combine(tempDir, "none.json") : WriteOptions(json));

            Assert.Equal(1, run.ExitCode);
            Assert.Contains(error, run.Log);
            Assert.DoesNotContain("RESULT:", run.Stdout);
        }
    }
}
