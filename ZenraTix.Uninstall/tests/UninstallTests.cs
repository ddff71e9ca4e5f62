/*
 * End-to-end tests of the uninstaller. Each test builds a fake installation with Install, runs the
 * copied executable through Uninstall while answering its message boxes in a fixed order, then
 * checks which files, folders and processes are gone. Every test instance has its own root folder,
 * startFolder and scrcpy handle, and Dispose kills the process and deletes the root. Xdotool, Run,
 * WaitUntil and FindRepoFolder are the shared helpers for the tool calls, the polling and the path
 * lookup.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace ZenraTix.Uninstall.Tests
{
    /// <summary>
    /// Runs the built uninstaller under Mono from a temporary install folder, with HOME and the
    /// working directory (unless a test starts it in the install folder) in temporary folders and
    /// stubs/ first on PATH, and answers its message boxes by clicking their buttons with xdotool
    /// on the display that .ci/run starts.
    /// </summary>
    public sealed class UninstallTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" format is 32 hex digits, so every instance gets its own root folder.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "zenratix-uninstall-" + Guid.NewGuid().ToString("N"));
        private readonly string install;
        private readonly string home;
        private readonly string work;
        private readonly string userData;
        /// <summary>
        /// This field is not readonly so that a test can switch it to the install folder before
        /// calling Uninstall.
        /// </summary>
        private string startFolder;
        private Process scrcpy;

        public UninstallTests()
        {
            install = Directory.CreateDirectory(Path.Combine(root, "install")).FullName;
            home = Directory.CreateDirectory(Path.Combine(root, "home")).FullName;
            work = Directory.CreateDirectory(Path.Combine(root, "work")).FullName;
            // Only the path is built here; Install creates the folders and files under it.
            userData = Path.Combine(home, ".local", "share", "ZenraTix");
            startFolder = work;
            // Copying the built executable means the uninstaller deletes this copy and leaves the
            // test output folder alone.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZenraTix.Uninstall.exe"), Path.Combine(install, "ZenraTix.Uninstall.exe"));
        }

        public void Dispose()
        {
            // Each step swallows its own error, so a failed kill does not stop the folder
            // deletion. The kill matters in tests where the uninstaller is expected to leave the
            // process running.
            try { if (scrcpy != null && !scrcpy.HasExited) scrcpy.Kill(); } catch { }
            try { Directory.Delete(root, true); } catch { }
        }

        private void Install()
        {
            // UnverifiedInstallFolderRemovesNothing deletes this empty file and expects nothing to
            // be removed, so the file's presence is what marks the folder as a real install.
            File.WriteAllText(Path.Combine(install, "WELREREN.Motion.Desktop.exe"), "");
            Directory.CreateDirectory(Path.Combine(userData, "Logs"));
            File.WriteAllText(Path.Combine(userData, "Logs", "crash.log"), "log");
            File.WriteAllText(Path.Combine(userData, "welreren_session.dat"), "session");
            // These go in the work folder, which is the uninstaller's working directory unless
            // startFolder is changed.
            Directory.CreateDirectory(Path.Combine(work, "ZenraTix"));
            File.WriteAllText(Path.Combine(work, "ZenraTix.lnk"), "");
            string fakeScrcpy = Path.Combine(root, "scrcpy");
            // This is a copy of sleep saved under the name scrcpy and started with 120 seconds, so
            // it outlives any test unless something ends it. Run waits for chmod to finish before
            // the start.
            File.Copy("/bin/sleep", fakeScrcpy);
            Run("chmod", "+x " + fakeScrcpy);
            scrcpy = Process.Start(new ProcessStartInfo(fakeScrcpy, "120") { UseShellExecute = false });
        }

        [Fact]
        public void YesYesRemovesEverything()
        {
            Install();
            Uninstall(("Uninstall ZenraTix", "Yes"), ("Uninstall ZenraTix", "Yes"), ("ZenraTix", "OK"));

            // This passes only if the process ended within 5 seconds.
            Assert.True(scrcpy.WaitForExit(5000), "scrcpy was not ended");
            Assert.False(Directory.Exists(userData));
            Assert.False(Directory.Exists(Path.Combine(work, "ZenraTix")));
            Assert.False(File.Exists(Path.Combine(work, "ZenraTix.lnk")));
            // The check is polled for up to about 20 seconds instead of being made once.
            Assert.True(WaitUntil(() => !Directory.Exists(install)), "install folder was not removed");
        }

        [Fact]
        public void NoToUserDataKeepsIt()
        {
            Install();
            Uninstall(("Uninstall ZenraTix", "Yes"), ("Uninstall ZenraTix", "No"), ("ZenraTix", "OK"));

            // The second No keeps the user data, while the shortcut is still removed and the
            // process still ended.
            Assert.True(File.Exists(Path.Combine(userData, "welreren_session.dat")));
            Assert.True(File.Exists(Path.Combine(userData, "Logs", "crash.log")));
            Assert.True(scrcpy.WaitForExit(5000), "scrcpy was not ended");
            Assert.False(File.Exists(Path.Combine(work, "ZenraTix.lnk")));
            Assert.True(WaitUntil(() => !Directory.Exists(install)), "install folder was not removed");
        }

        [Fact]
        public void StartedFromItsOwnFolderStillRemovesIt()
        {
            Install();
            // This is set after Install, so the files still go into work while the uninstaller
            // runs from inside the folder it must delete.
            startFolder = install;
            Uninstall(("Uninstall ZenraTix", "Yes"), ("Uninstall ZenraTix", "No"), ("ZenraTix", "OK"));

            Assert.True(WaitUntil(() => !Directory.Exists(install)), "install folder was not removed");
        }

        [Fact]
        public void NoToUninstallRemovesNothing()
        {
            Install();
            Uninstall(("Uninstall ZenraTix", "No"));
            AssertNothingRemoved();
        }

        [Fact]
        public void UnverifiedInstallFolderRemovesNothing()
        {
            Install();
            File.Delete(Path.Combine(install, "WELREREN.Motion.Desktop.exe"));
            // Without the marker file, only one box is expected, with a different title, answered
            // with OK.
            Uninstall(("ZenraTix Uninstaller", "OK"));
            AssertNothingRemoved();
        }

        private void AssertNothingRemoved()
        {
            // Checking that nothing happens has no change to poll for, so a fixed wait is used.
            Thread.Sleep(2000);
            Assert.True(File.Exists(Path.Combine(install, "ZenraTix.Uninstall.exe")));
            Assert.True(File.Exists(Path.Combine(userData, "welreren_session.dat")));
            Assert.True(Directory.Exists(Path.Combine(work, "ZenraTix")));
            Assert.True(File.Exists(Path.Combine(work, "ZenraTix.lnk")));
            Assert.False(scrcpy.HasExited);
        }

        /// <summary>
        /// Starts the uninstaller and clicks the given button of each message box in turn, each
        /// box found by its title; the uninstaller must then exit with code 0.
        /// </summary>
        private void Uninstall(params (string title, string button)[] answers)
        {
            // The quotes keep a temp path with spaces as one argument.
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(install, "ZenraTix.Uninstall.exe") + "\"")
            {
                UseShellExecute = false,
                WorkingDirectory = startFolder,
                RedirectStandardError = true
            };
            psi.EnvironmentVariables["HOME"] = home;
            psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
            // Putting stubs first makes its programs win over those with the same names later on
            // PATH.
            psi.EnvironmentVariables["PATH"] = FindRepoFolder("stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            using (var uninstaller = Process.Start(psi))
            {
                foreach (var (title, button) in answers)
                {
                    string box = null;
                    // The lambda stores the first matching window id in box, and ^ and $ make the
                    // title an exact match.
                    Assert.True(WaitUntil(() => (box = Xdotool("search --onlyvisible --name \"^" + title + "$\"")) != ""), "no message box titled " + title);
                    string buttonWindow = Xdotool("search --name \"^" + button + "$\"");
                    Assert.NotEqual("", buttonWindow);
                    // This moves the pointer to 5,5 inside the button window and clicks the left
                    // button.
                    Xdotool("mousemove --window " + buttonWindow + " 5 5 click 1");
                    // The wait ends when the first visible window with this title differs from
                    // box, meaning it is gone or is a new box. That is how two boxes with the same
                    // title in a row are told apart.
                    Assert.True(WaitUntil(() => Xdotool("search --onlyvisible --name \"^" + title + "$\"") != box), "message box " + title + " did not close");
                }
                Assert.True(uninstaller.WaitForExit(20000), "the uninstaller did not exit");
                // When the exit code is not 0, the uninstaller's stderr becomes the failure
                // message.
                Assert.True(uninstaller.ExitCode == 0, uninstaller.StandardError.ReadToEnd());
            }
        }

        private static string Xdotool(string arguments)
        {
            // Only the first line of output is kept and trimmed, so no match gives "".
            return Run("xdotool", arguments).Split('\n').FirstOrDefault()?.Trim() ?? "";
        }

        private static string Run(string file, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // The whole output is read before WaitForExit.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        private static bool WaitUntil(Func<bool> condition)
        {
            // There are at most 100 checks 200 ms apart, so about 20 seconds in all. A condition
            // that is already true returns at once without sleeping.
            for (int i = 0; i < 100; i++)
            {
                if (condition()) return true;
                Thread.Sleep(200);
            }
            return false;
        }

        private static string FindRepoFolder(string name)
        {
            // The search walks up from the test output folder and returns the first ancestor that
            // holds the named folder, throwing at the filesystem root.
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string candidate = Path.Combine(dir.FullName, name);
                if (Directory.Exists(candidate)) return candidate;
            }
            throw new DirectoryNotFoundException(name);
        }
    }
}
