/*
 * Runs TRobot end to end and judges it only from outside: by its log file, the window tree and the
 * files it leaves. The constructor builds a private copy of the program folder and points its
 * update address at the local machine. Start launches the program in that copy, and WaitFor
 * repeatedly polls the log, read through Log, and the window list, read through Windows, until a
 * test's condition holds. The trobot field always holds the most recent run, and Dispose ends it
 * and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Ionic.Zip;
using Microsoft.Win32;
using Xunit;

namespace TRobot.Tests
{
    // Each test starts TRobot.exe with mono, as a user does, in a fresh copy of its folder under the Xvfb display.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// The test output folder, the source of TRobot.exe, its config, DotNetZip.dll,
        /// Trobot_Updater.exe and update_server.sh.
        /// </summary>
        static readonly string built = AppDomain.CurrentDomain.BaseDirectory;
        readonly string dir = Path.Combine(Path.GetTempPath(), "trobot-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Each Start overwrites this, so a test that starts twice must end the earlier run itself,
        /// as the update test does.
        /// </summary>
        Process trobot;

        public ProgramTests()
        {
            // Start deletes temp/log.txt, and File.Delete throws when the directory is missing, so
            // temp must exist first.
            Directory.CreateDirectory(Path.Combine(dir, "temp"));
            foreach (string file in new[] { "TRobot.exe", "DotNetZip.dll", "Trobot_Updater.exe" })
                File.Copy(Path.Combine(built, file), Path.Combine(dir, file));
            // The default update address is a port that was free a moment ago and has no listener;
            // the update test replaces it with its own server's port.
            UpdateServer("http://127.0.0.1:" + FreePort() + "/");
        }

        public void Dispose()
        {
            // Null when the test never started TRobot, and already exited when the run ended by
            // itself.
            if (trobot != null && !trobot.HasExited)
            {
                trobot.Kill();
                trobot.WaitForExit();
            }
            Directory.Delete(dir, true);
        }

        // Every run looks for its update on this machine.
        void UpdateServer(string url)
        {
            string config = File.ReadAllText(Path.Combine(built, "TRobot.exe.config"));
            File.WriteAllText(Path.Combine(dir, "TRobot.exe.config"), config.Replace("https://updates.example/trobot_update/", url));
        }

        static int FreePort()
        {
            // Port 0 lets the system pick any free loopback port, and the listener is stopped so
            // that the caller can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static Process Run(string file, string arguments)
        {
            var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            return Process.Start(info);
        }

        void Start(string arguments = "", string language = "en_US.UTF-8")
        {
            // This removes the previous run's log, so that Log and WaitFor see only lines written
            // by the run that starts here.
            File.Delete(Path.Combine(dir, "temp", "log.txt"));
            var info = new ProcessStartInfo("mono", "TRobot.exe " + arguments) { UseShellExecute = false, WorkingDirectory = dir };
            // HOME inside dir keeps anything written under the user's home in the test folder,
            // which Dispose deletes.
            info.EnvironmentVariables["HOME"] = Path.Combine(dir, "home");
            // This makes Mono ignore case and accept backslashes in file paths.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Mono takes the program's culture from LANG, which is what the Turkish culture test
            // changes.
            info.EnvironmentVariables["LANG"] = language;
            trobot = Process.Start(info);
        }

        static string Windows()
        {
            using (Process xwininfo = Run("xwininfo", "-root -tree"))
            {
                // The output is read to the end before WaitForExit, so a full pipe cannot block
                // xwininfo.
                string tree = xwininfo.StandardOutput.ReadToEnd();
                xwininfo.WaitForExit();
                return tree;
            }
        }

        string Log()
        {
            string log = Path.Combine(dir, "temp", "log.txt");
            // This returns an empty string while no log exists yet, so Contains checks fail and
            // the polling goes on.
            return File.Exists(log) ? File.ReadAllText(log) : "";
        }

        static bool WaitFor(Func<bool> condition)
        {
            // The condition is tried 300 times with a 200 ms pause after each failure, about 60
            // seconds in all, before the result is false.
            for (int i = 0; i < 300; i++, Thread.Sleep(200))
                if (condition())
                    return true;
            return false;
        }

        // Under Mono, TRobot's scan of all processes ends with an exception when one of them exits during it:
        // the tests wait for each process they end, and run xwininfo only after the log line that follows the scan.
        void WaitForMainWindow(string title, string logLine)
        {
            Assert.True(WaitFor(() => Log().Contains(logLine)), "no " + logLine + " line");
            // The title is matched inside quotes, the way xwininfo prints names, so a longer title
            // that merely contains it does not match.
            Assert.True(WaitFor(() => Windows().Contains("\"" + title + "\"")), "no window titled " + title);
        }

        // Answers the message box with Return, again while it stands (a key pressed before it has the focus is lost);
        // it waits a second after each key and stops at the 6-- line, so that no xwininfo runs during the process scan.
        // True when TRobot then ends without that line, before its main window.
        bool AnswerMessageAndEndWithoutMainWindow()
        {
            // This becomes true once a window named OK has been seen and answered.
            bool message = false;
            Assert.True(WaitFor(() =>
            {
                // The polling stops either when TRobot has exited or when the main window's scan
                // line appears.
                if (trobot.HasExited || Log().Contains("6--"))
                    return true;
                if (Windows().Contains("\"OK\""))
                {
                    message = true;
                    using (Process xdotool = Run("xdotool", "key Return"))
                        xdotool.WaitForExit();
                    Thread.Sleep(1000);
                }
                return false;
            }));
            // For example, a box that was answered and then an exit with no 6-- line gives true,
            // while a box never shown, or a 6-- line, gives false.
            return message && !Log().Contains("6--");
        }

        [Fact]
        public void StartFromLinkOpensTheMainWindowForTheLink()
        {
            Start("trobot:abc");
            WaitForMainWindow("Trobot - trobot:abc", "7--");
        }

        [Fact]
        public void StartWithNoArgumentOpensTheStandardMainWindow()
        {
            Start();
            WaitForMainWindow("Trobot - Kontrol", "8--");
        }

        [Fact]
        public void StartRegistersTheTrobotProtocol()
        {
            Start();
            WaitForMainWindow("Trobot - Kontrol", "8--");
            // The expected command is the quoted path of the copied exe followed by %1.
            string command = "\"" + Path.Combine(dir, "TRobot.exe") + "\" %1";
            Assert.Equal("", ClassesRootValue("trobot", "URL Protocol"));
            Assert.Equal(command, ClassesRootValue(@"trobot\shell\open\command", ""));
        }

        static object ClassesRootValue(string key, string name)
        {
            using (RegistryKey opened = Registry.ClassesRoot.OpenSubKey(key))
                return opened?.GetValue(name);
        }

        [Fact]
        public void LanguageComesFromTheSystemCulture()
        {
            Start("", "tr_TR.UTF-8");
            WaitForMainWindow("Trobot - Kontrol", "8--");
            // Under tr_TR the 5-- line carries a date written as two digits, a dot, two digits, a
            // dot and four digits, then a space.
            Assert.Matches(new Regex(@"5--\d\d\.\d\d\.\d{4} "), Log());
        }

        [Fact]
        public void WrongFolderShowsTheMessageAndStops()
        {
            // A directory named temp.txt is placed in the folder; the run must show a message and
            // stop before its 5-- line.
            Directory.CreateDirectory(Path.Combine(dir, "temp.txt"));
            Start();
            Assert.True(AnswerMessageAndEndWithoutMainWindow());
            Assert.DoesNotContain("5--", Log());
        }

        [Fact]
        public void StartCleansTempAndEndsGeckodriver()
        {
            File.WriteAllText(Path.Combine(dir, "temp", "old.txt"), "left over");
            // A copy of sleep, named geckodriver, runs for 300 seconds; TRobot must end it within
            // 5 seconds after its main window.
            File.Copy("/bin/sleep", Path.Combine(dir, "geckodriver"));
            using (Process geckodriver = Run(Path.Combine(dir, "geckodriver"), "300"))
            {
                Start();
                WaitForMainWindow("Trobot - Kontrol", "8--");
                Assert.False(File.Exists(Path.Combine(dir, "temp", "old.txt")));
                Assert.True(geckodriver.WaitForExit(5000));
            }
        }

        [Fact]
        public void FirefoxOfAnotherVersionStopsTheStart()
        {
            const string appPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\firefox.exe";
            string firefox = Path.Combine(dir, "firefox.exe");
            // The App Paths entry points at a text file that holds no version; the run must log
            // 5-- but stop before 6--.
            File.WriteAllText(firefox, "no version here");
            try
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(appPath))
                    key.SetValue("", firefox);
                Start();
                Assert.True(AnswerMessageAndEndWithoutMainWindow());
                Assert.Contains("5--", Log());
                Assert.DoesNotContain("6--", Log());
            }
            finally
            {
                // Passing false means no error if the key is already gone.
                Registry.LocalMachine.DeleteSubKey(appPath, false);
            }
        }

        [Fact]
        public void UpdateOfFiveThousandBytesOrMoreIsInstalledAndSmallerOrBrokenOneIsNot()
        {
            string served = Path.Combine(dir, "served");
            Directory.CreateDirectory(served);
            int port = FreePort();
            using (Process server = Run("sh", Path.Combine(built, "update_server.sh") + " " + served + " " + port))
            {
                try
                {
                    UpdateServer("http://127.0.0.1:" + port + "/");
                    // 8000 random bytes with a fixed seed barely compress, so the zip stays well
                    // above 5000 bytes.
                    var content = new byte[8000];
                    new Random(1).NextBytes(content);
                    using (var zip = new ZipFile())
                    {
                        zip.AddEntry("update-check.bin", content);
                        zip.Save(Path.Combine(served, "trobot.186.zip"));
                    }
                    Start();
                    Assert.True(AnswerMessageAndEndWithoutMainWindow());
                    // After the box is answered, the unpacked file is in temp/update, the
                    // downloaded zip is gone, and the updater then copies the file into dir.
                    Assert.True(File.Exists(Path.Combine(dir, "temp", "update", "update-check.bin")));
                    Assert.False(File.Exists(Path.Combine(dir, "temp", "update", "trobot.zip")));
                    Assert.True(WaitFor(() => File.Exists(Path.Combine(dir, "update-check.bin"))), "the updater copied nothing");

                    using (var zip = new ZipFile())
                    {
                        // A zip holding only "small" is far under 5000 bytes, so the main window
                        // opens with no message.
                        zip.AddEntry("update-check.bin", "small");
                        zip.Save(Path.Combine(served, "trobot.186.zip"));
                    }
                    Start();
                    WaitForMainWindow("Trobot - Kontrol", "8--");
                    // This run is ended by hand, because the next Start replaces the trobot field.
                    trobot.Kill();
                    trobot.WaitForExit();

                    // Raw bytes that are over 5000 in size but are not a zip must not be installed
                    // either.
                    File.WriteAllBytes(Path.Combine(served, "trobot.186.zip"), content);
                    Start();
                    Assert.False(AnswerMessageAndEndWithoutMainWindow());
                    WaitForMainWindow("Trobot - Kontrol", "8--");
                }
                finally
                {
                    // The server is ended in finally so that it does not outlive a failed
                    // assertion.
                    server.Kill();
                }
            }
        }
    }
}
