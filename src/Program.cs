/*
 * Reads launcher settings from config.ini and the first command-line argument, then finds a
 * palemoon.exe runtime and a profile folder by checking fixed locations in order. It clears
 * leftover lock and session files from the profile, builds a game URL from the host, port, zone
 * and optional account, and starts the runtime with that URL. Progress goes to launcher.log beside
 * the executable. Any exception in Main is logged in full and shown to the user in a message box.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace NakornNirun.Client
{
    internal static class Program
    {
        /// <summary>
        /// Stays empty until Main sets it, so Log writes nothing before that point.
        /// </summary>
        private static string logFile = "";

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetProcessWorkingSetSize(IntPtr proc, int min, int max);

        /// <summary>
        /// Appends one timestamped line (local time, milliseconds, CRLF ending). Any I/O failure is
        /// swallowed so that logging can never stop the launch.
        /// </summary>
        private static void Log(string msg)
        {
            try
            {
                if (!string.IsNullOrEmpty(logFile))
                {
                    File.AppendAllText(logFile, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {msg}\r\n");
                }
            }
            catch { }
        }

        [STAThread]
        static void Main(string[] args)
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // Set before anything else so every later Log call, including the one in the outer
            // catch, has a file to write to.
            logFile = Path.Combine(baseDir, "launcher.log");

            try
            {
                Log("==================================================");
                Log("นครนิรันดร์ Online (The Empire of Eternity) Launcher");
                Log($"BaseDirectory: {baseDir}");

                System.Windows.Forms.Application.EnableVisualStyles();
                System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

                // 1. Read config.ini
                string configPath = Path.Combine(baseDir, "config.ini");
                // Defaults used for any key that config.ini lacks, or when the file is absent.
                string serverHost = "127.0.0.1";
                string webPort = "8888";
                string zoneId = "1";
                string account = "";
                string title = "นครนิรันดร์ Online (The Empire of Eternity)";

                // Only args[0] is read. It is trimmed after the empty check, so an argument of
                // spaces becomes "" and config.ini can still supply Account.
                if (args != null && args.Length > 0 && !string.IsNullOrEmpty(args[0]))
                {
                    account = args[0].Trim();
                    Log($"Command line account override: {account}");
                }

                if (File.Exists(configPath))
                {
                    Log($"Parsing config.ini: {configPath}");
                    string[] lines = File.ReadAllLines(configPath);
                    for (int i = 0; i < lines.Length; i++)
                    {
                        var line = lines[i].Trim();
                        // Trimming first means an indented ";" or "#" still marks a comment. Lines
                        // with no "=" are skipped, so parts[1] below always exists.
                        if (line.StartsWith(";") || line.StartsWith("#") || !line.Contains("=")) continue;
                        // The count of 2 keeps any later "=" in the value: "Account=a=b" gives key
                        // "Account" and value "a=b". Keys match without regard to case, and a
                        // repeated key overwrites the earlier one, except Account, which is only
                        // taken when still empty.
                        var parts = line.Split(new char[] { '=' }, 2);
                        var key = parts[0].Trim();
                        var val = parts[1].Trim();
                        if (key.Equals("ServerHost", StringComparison.OrdinalIgnoreCase)) serverHost = val;
                        else if (key.Equals("WebPort", StringComparison.OrdinalIgnoreCase)) webPort = val;
                        else if (key.Equals("ZoneId", StringComparison.OrdinalIgnoreCase)) zoneId = val;
                        else if (key.Equals("Account", StringComparison.OrdinalIgnoreCase) && string.IsNullOrEmpty(account)) account = val;
                        else if (key.Equals("GameTitle", StringComparison.OrdinalIgnoreCase)) title = val;
                    }
                }
                else
                {
                    Log("config.ini not found, using default configuration");
                }

                // 2. Resolve runtime path
                string runtimePath = Path.Combine(baseDir, "runtime", "palemoon.exe");
                Log($"Checking local runtimePath: {runtimePath} (Exists: {File.Exists(runtimePath)})");

                // Dev development folder structure fallback
                if (!File.Exists(runtimePath))
                {
                    // Two folders above baseDir: with baseDir C:\a\b\c\ this resolves to
                    // C:\a\YHZC_MicroClient\runtime\palemoon.exe.
                    string devRuntimePath = Path.GetFullPath(Path.Combine(baseDir, "..", "..", "YHZC_MicroClient", "runtime", "palemoon.exe"));
                    Log($"Checking dev runtimePath: {devRuntimePath} (Exists: {File.Exists(devRuntimePath)})");
                    if (File.Exists(devRuntimePath))
                    {
                        runtimePath = devRuntimePath;
                    }
                }

                // System installation fallback
                if (!File.Exists(runtimePath))
                {
                    // The last candidate, checked only when both the local and dev paths are
                    // missing.
                    string sysRuntimePath = @"C:\Program Files\Pale Moon\palemoon.exe";
                    Log($"Checking sys runtimePath: {sysRuntimePath} (Exists: {File.Exists(sysRuntimePath)})");
                    if (File.Exists(sysRuntimePath))
                    {
                        runtimePath = sysRuntimePath;
                    }
                }

                // If no candidate exists, the user is pointed to a download page built from the
                // configured host and port, and Main returns without launching anything.
                if (!File.Exists(runtimePath))
                {
                    Log("ERROR: runtime/palemoon.exe not found anywhere!");
                    System.Windows.Forms.MessageBox.Show(
                        $"ไม่พบไฟล์แกนหลักไมโครไคลเอนต์ (runtime/palemoon.exe)!\n\nกรุณาตรวจสอบว่าได้ทำการแตกไฟล์ ZIP ทั้งหมดเรียบร้อยแล้ว หรือดาวน์โหลดตัวเกมเวอร์ชันสมบูรณ์จาก:\nhttp://{serverHost}:{webPort}/download/",
                        title, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    return;
                }

                // 3. Resolve profile path
                string profilePath = Path.Combine(baseDir, "profile");
                Log($"Checking local profilePath: {profilePath} (Exists: {Directory.Exists(profilePath)})");

                // Dev development folder structure fallback
                if (!Directory.Exists(profilePath))
                {
                    // Same two-levels-up rule as the runtime. No system-wide profile fallback
                    // exists, so profilePath may still be missing here.
                    string devProfilePath = Path.GetFullPath(Path.Combine(baseDir, "..", "..", "YHZC_MicroClient", "profile"));
                    Log($"Checking dev profilePath: {devProfilePath} (Exists: {Directory.Exists(devProfilePath)})");
                    if (Directory.Exists(devProfilePath))
                    {
                        profilePath = devProfilePath;
                    }
                }

                // Clean leftover corrupt browser locks AND session checkpoint JSON files to prevent startup blockade
                if (Directory.Exists(profilePath))
                {
                    try
                    {
                        // The order matters. If deleting parent.lock or sessionCheckpoints.json
                        // throws, the outer catch logs it and the sessionstore* files are left
                        // alone. In the loop, one failed delete does not stop the others.
                        string parentLock = Path.Combine(profilePath, "parent.lock");
                        if (File.Exists(parentLock)) { File.Delete(parentLock); Log("Cleaned parent.lock"); }

                        string sessionCheckpoints = Path.Combine(profilePath, "sessionCheckpoints.json");
                        if (File.Exists(sessionCheckpoints)) { File.Delete(sessionCheckpoints); Log("Cleaned sessionCheckpoints.json"); }

                        string[] sessionFiles = Directory.GetFiles(profilePath, "sessionstore*");
                        for (int i = 0; i < sessionFiles.Length; i++)
                        {
                            string sf = sessionFiles[i];
                            try { File.Delete(sf); Log($"Cleaned {Path.GetFileName(sf)}"); } catch { }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log($"Lock cleanup note: {ex.Message}");
                    }
                }

                // 4. Build target game URL
                string gameUrl;
                // Only the account is URL-escaped, so "a b" is sent as "a%20b". Host, port and
                // zone go in as written.
                if (!string.IsNullOrEmpty(account))
                {
                    gameUrl = string.Format("http://{0}:{1}/client/game.php?account={2}&s={3}", serverHost, webPort, Uri.EscapeDataString(account), zoneId);
                }
                else
                {
                    gameUrl = string.Format("http://{0}:{1}/client/game.php?s={2}", serverHost, webPort, zoneId);
                }

                Log($"Target Game URL: {gameUrl}");

                // 5. Launch process
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = runtimePath;
                if (Directory.Exists(profilePath))
                {
                    // The profile and URL are quoted so that paths with spaces survive. -profile
                    // is passed only when the folder exists. Otherwise the runtime picks its own
                    // profile.
                    startInfo.Arguments = string.Format("-no-remote -profile \"{0}\" \"{1}\"", profilePath, gameUrl);
                }
                else
                {
                    startInfo.Arguments = string.Format("-no-remote \"{0}\"", gameUrl);
                }
                // Runs the runtime from its own folder, whichever of the three candidates was
                // chosen.
                startInfo.WorkingDirectory = Path.GetDirectoryName(runtimePath);
                startInfo.UseShellExecute = true;

                Log($"Starting Process: {startInfo.FileName} {startInfo.Arguments}");
                Process p = Process.Start(startInfo);
                // Process.Start can return null when no new process is started. That case is only
                // logged.
                if (p != null)
                {
                    Log($"Client process started successfully with PID: {p.Id}");
                    try
                    {
                        // Raising the priority can fail, for example because of permissions or
                        // because the process has already exited. The failure is ignored because
                        // the client is already running.
                        p.PriorityClass = System.Diagnostics.ProcessPriorityClass.High;
                    }
                    catch { }
                }
                else
                {
                    Log("Process.Start returned null!");
                }
                // Logged even when Process.Start returned null.
                Log("Launcher finished successfully.");
            }
            catch (Exception ex)
            {
                // ToString keeps the stack trace in the log, while the user sees only the message.
                Log($"CRITICAL ERROR: {ex.ToString()}");
                System.Windows.Forms.MessageBox.Show(
                    $"เกิดข้อผิดพลาดในการเปิดตัวเกม:\n{ex.Message}\n\nกรุณาตรวจสอบว่ามีโปรแกรม Pale Moon เปิดค้างอยู่หรือไม่",
                    "นครนิรันดร์ Online (The Empire of Eternity)", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }
    }
}
