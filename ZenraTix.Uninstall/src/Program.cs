/*
 * Runs the whole uninstall as one sequence in Main. It first confirms that its start folder holds
 * the desktop executable and that the user agrees, then ends running processes and removes the
 * firewall rule, registry key and shortcuts. Per-user data is removed only on a second yes. Each
 * removal step catches its own errors, so one failure never stops the later steps. It ends by
 * starting a hidden shell that deletes the install folder once this process has exited.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ZenraTix.Uninstall
{
    internal static class Program
    {
        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(int wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // BaseDirectory ends with a separator, and trimming it gives a folder path without
            // one, which is later handed whole to rmdir.
            string installRoot = Path.GetFullPath(
                AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            string expectedExe = Path.Combine(installRoot, "WELREREN.Motion.Desktop.exe");
            // Nothing is changed unless the desktop executable sits beside this uninstaller, so a
            // copy run from another folder removes nothing.
            if (!File.Exists(expectedExe))
            {
                MessageBox.Show("The ZenraTix installation location could not be verified. No files were removed.", "ZenraTix Uninstaller", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            if (MessageBox.Show("Remove ZenraTix and its bundled capture tools from this PC?", "Uninstall ZenraTix", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }
            string[] names = { "WELREREN.Motion.Desktop", "scrcpy", "adb" };
            foreach (string name in names)
            {
                try
                {
                    // Every process matching each name is killed and then waited on for at most 3
                    // seconds. Errors for one process, such as it having already exited, are
                    // ignored so the rest are still tried.
                    foreach (Process process in Process.GetProcessesByName(name))
                    {
                        using (process)
                        {
                            try { process.Kill(); process.WaitForExit(3000); }
                            catch { }
                        }
                    }
                }
                catch { }
            }
            // RunHidden blocks until netsh exits, so the firewall step has finished before the
            // registry step starts.
            RunHidden(Path.Combine(Environment.SystemDirectory, "netsh.exe"),
                "advfirewall firewall delete rule name=\"ZenraTix - Private Networks\"");
            // Passing false means a missing key raises no error.
            try { Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZenraTix", false); }
            catch { }
            string startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "ZenraTix");
            string desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "ZenraTix.lnk");
            try { if (Directory.Exists(startMenu)) Directory.Delete(startMenu, true); }
            catch { }
            try { if (File.Exists(desktop)) File.Delete(desktop); } catch { }
            if (MessageBox.Show("Also remove saved sign-in session and application logs?", "Uninstall ZenraTix", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                string userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenraTix");
                try { if (Directory.Exists(userData)) Directory.Delete(userData, true); } catch { }
            }
            try { SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero); } catch { }
            MessageBox.Show("ZenraTix has been uninstalled successfully.", "ZenraTix", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // The ping with -n 2 adds a delay of about one second, so this process can exit and
            // release its files before rmdir removes the folder it runs from.
            var psi = new ProcessStartInfo(
                Path.Combine(Environment.SystemDirectory, "cmd.exe"),
                "/d /c ping 127.0.0.1 -n 2 > nul & rmdir /s /q \"%UNINSTALL_TARGET_DIR%\"");
            // The folder reaches the command through an environment variable that cmd expands,
            // instead of being spliced into the command text.
            psi.EnvironmentVariables["UNINSTALL_TARGET_DIR"] = installRoot;
            // The shell runs in the temporary folder, as rmdir cannot remove the shell's own
            // working folder, which this one inherits when started from the install folder.
            psi.WorkingDirectory = Path.GetTempPath();
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            Process.Start(psi);
        }

        /// <summary>
        /// Starts a program with no window and waits for it to exit, with no time limit. A failed
        /// start or any other error is ignored.
        /// </summary>
        private static void RunHidden(string file, string arguments)
        {
            try
            {
                var psi = new ProcessStartInfo(file, arguments);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                using (var process = Process.Start(psi))
                {
                    if (process != null) process.WaitForExit();
                }
            }
            catch { }
        }
    }
}
