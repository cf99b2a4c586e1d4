/*
 * These tests run the built launcher under mono as a separate process inside a throwaway folder,
 * and check its behaviour through two outputs: the lines printed by the palemoon.exe from
 * stubs/palemoon, which echoes its working directory and arguments, and the launcher's own
 * launcher.log. Each test first lays out a runtime, a profile or a config.ini, then calls Run or
 * RunToMessageBox. Run is for runs that end, and RunToMessageBox is for runs that block on a
 * dialog.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace NakornNirun.Client.Tests
{
    // Each test copies the built Launcher.exe into a fresh client folder, <top>/games/client, so that
    // the dev tree the launcher falls back to is <top>/YHZC_MicroClient, and runs it with Mono.
    public class LauncherTests : IDisposable
    {
        /// <summary>
        /// With the tests built to tests/bin/Debug/net48, Configuration is "Debug", so the tests
        /// load the other projects from the same configuration.
        /// </summary>
        static readonly string BuildDir = AppContext.BaseDirectory;
        static readonly string Configuration = new DirectoryInfo(BuildDir).Parent.Name;

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own 32-hex-digit folder
        /// and no test sees another's files.
        /// </summary>
        readonly string top = Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"));
        readonly string client;
        readonly string devTree;

        public LauncherTests()
        {
            client = Path.Combine(top, "games", "client");
            devTree = Path.Combine(top, "YHZC_MicroClient");
            Directory.CreateDirectory(client);
            // Only the top-level files of the launcher's build output are copied; subfolders are
            // not.
            foreach (string file in Directory.GetFiles(Built("src")))
            {
                File.Copy(file, Path.Combine(client, Path.GetFileName(file)));
            }
        }

        /// <summary>
        /// The recursive delete also removes the dev tree, which sits inside top.
        /// </summary>
        public void Dispose() => Directory.Delete(top, true);

        /// <summary>
        /// Four levels up from tests/bin/Debug/net48 is the repository root, so Built("src") gives
        /// &lt;root&gt;/src/bin/Debug/net48.
        /// </summary>
        static string Built(string project) =>
            Path.GetFullPath(Path.Combine(BuildDir, "..", "..", "..", "..", project, "bin", Configuration, "net48"));

        static string PutRuntime(string folder)
        {
            string runtime = Path.Combine(folder, "runtime");
            Directory.CreateDirectory(runtime);
            File.Copy(Path.Combine(Built(Path.Combine("stubs", "palemoon")), "palemoon.exe"), Path.Combine(runtime, "palemoon.exe"));
            return runtime;
        }

        /// <summary>
        /// This reads the whole file on each access and throws if the file is missing.
        /// </summary>
        string Log => File.ReadAllText(Path.Combine(client, "launcher.log"));

        Process Start(string[] args)
        {
            // ArgumentList quotes each entry, so an account containing a space reaches the
            // launcher as one argument.
            var info = new ProcessStartInfo("mono") { UseShellExecute = false, RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(client, "Launcher.exe"));
            foreach (string arg in args) info.ArgumentList.Add(arg);
            return Process.Start(info);
        }

        // Runs the launcher to its end and returns the lines that the stand-in printed.
        string[] Run(params string[] args)
        {
            using Process launcher = Start(args);
            // The read ends only when every holder of the redirected output closes it, that is,
            // when both the launcher and the runtime it started have exited.
            var output = launcher.StandardOutput.ReadToEndAsync();
            Assert.True(output.Wait(60000), "the launcher or the stand-in did not end");
            return output.Result.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        }

        // Runs a launcher that stops at a message box: waits for its line in launcher.log, then ends it.
        void RunToMessageBox(string line)
        {
            using Process launcher = Start(new string[0]);
            // The finally block kills the launcher even when the wait assertion fails, so no
            // process is left holding files that Dispose deletes.
            try
            {
                var clock = Stopwatch.StartNew();
                // File.Exists is checked first because Log throws before the launcher creates the
                // file; the loop polls every 100 ms for up to 60 s.
                while (!File.Exists(Path.Combine(client, "launcher.log")) || !Log.Contains(line))
                {
                    Assert.True(clock.Elapsed < TimeSpan.FromSeconds(60), $"no '{line}' in launcher.log");
                    Thread.Sleep(100);
                }
            }
            finally
            {
                launcher.Kill();
                launcher.WaitForExit();
            }
        }

        [Fact]
        public void LaunchStartsTheRuntimeOnTheGamePage()
        {
            string runtime = PutRuntime(client);
            string profile = Directory.CreateDirectory(Path.Combine(client, "profile")).FullName;
            // ZoneId becomes the s parameter of the URL, and the host and port form its authority.
            File.WriteAllText(Path.Combine(client, "config.ini"), "ServerHost=game.test\nWebPort=8080\nZoneId=2\n");

            string[] lines = Run("Somchai Jaidee");

            // The space in the account is escaped as %20, and the URL always comes after
            // -no-remote and -profile.
            Assert.Equal(new[]
            {
                "palemoon stand-in started",
                "cwd: " + runtime,
                "arg: -no-remote",
                "arg: -profile",
                "arg: " + profile,
                "arg: http://game.test:8080/client/game.php?account=Somchai%20Jaidee&s=2",
            }, lines);
            Assert.Contains("Launcher finished successfully.", Log);
        }

        /// <summary>
        /// In the first row "Account=a=b" is split only at its first '=', so the account is "a=b",
        /// escaped to a%3Db; in the second row the "cli" argument replaces it. In both rows
        /// game.test wins over first.test, because a later key replaces an earlier one regardless
        /// of case.
        /// </summary>
        [Theory]
        [InlineData("arg: http://game.test:9000/client/game.php?account=a%3Db&s=5")]
        [InlineData("arg: http://game.test:9000/client/game.php?account=cli&s=5", "cli")]
        public void ConfigSkipsCommentsMatchesKeysInAnyCaseAndLetsTheArgumentWin(string url, params string[] args)
        {
            PutRuntime(client);
            File.WriteAllText(Path.Combine(client, "config.ini"),
                "; ServerHost=comment.test\n# WebPort=1\n[Client]\nserverhost=first.test\nSERVERHOST=game.test\nwebport=9000\nZoneId=5\nAccount=a=b\n");

            Assert.Equal(url, Run(args).Last());
        }

        [Fact]
        public void WithoutConfigAccountOrProfileTheDefaultsApplyAndNoProfileIsPassed()
        {
            PutRuntime(client);

            // Skip(2) drops the start line and the cwd line; with no account, the URL carries only
            // s=1.
            Assert.Equal(new[] { "arg: -no-remote", "arg: http://127.0.0.1:8888/client/game.php?s=1" }, Run().Skip(2));
            Assert.Contains("config.ini not found, using default configuration", Log);
        }

        [Fact]
        public void RuntimeAndProfileFallBackToTheDevTree()
        {
            // No runtime is put in the client folder, so only the dev tree can supply one.
            string runtime = PutRuntime(devTree);
            string profile = Directory.CreateDirectory(Path.Combine(devTree, "profile")).FullName;

            string[] lines = Run();

            Assert.Equal("cwd: " + runtime, lines[1]);
            // Skip(3) drops the start, cwd and -no-remote lines.
            Assert.Equal(new[] { "arg: -profile", "arg: " + profile }, lines.Skip(3).Take(2));
        }

        [Fact]
        public void NoRuntimeAnywhereIsReportedAndNothingStarts()
        {
            RunToMessageBox("ERROR: runtime/palemoon.exe not found anywhere!");

            Assert.DoesNotContain("Starting Process", Log);
        }

        [Fact]
        public void StaleLocksAndSessionsAreRemovedAndOtherProfileFilesStay()
        {
            PutRuntime(client);
            string profile = Directory.CreateDirectory(Path.Combine(client, "profile")).FullName;
            foreach (string name in new[] { "parent.lock", "sessionCheckpoints.json", "sessionstore.js", "sessionstore-backups", "prefs.js" })
            {
                File.WriteAllText(Path.Combine(profile, name), "");
            }

            Run();

            Assert.Equal(new[] { "prefs.js" }, Directory.GetFiles(profile).Select(Path.GetFileName));
            // The cleanup line must be present (index 0 or more) and must come before "Starting
            // Process"; if either line is missing, the check fails.
            Assert.InRange(Log.IndexOf("Cleaned parent.lock"), 0, Log.IndexOf("Starting Process"));
        }

        [Fact]
        public void AFailedStartIsReported()
        {
            Directory.CreateDirectory(Path.Combine(client, "runtime"));
            // A text file under the runtime name makes the start itself fail, after the file has
            // been found.
            File.WriteAllText(Path.Combine(client, "runtime", "palemoon.exe"), "not a program");

            RunToMessageBox("CRITICAL ERROR");
        }
    }
}
