/*
 * Mirrors the phone's screen through scrcpy and finds adb for the setup steps. StartUsb and
 * StartWifi stop any running mirror and hand the rest to a background worker: it finds
 * scrcpy.exe (the bundled scrcpy folder first, then PATH), starts it with a window title of its
 * own, and copies that window's client area about 30 times a second into a frozen BitmapSource.
 * The render loop reads LatestFrame and FrameNumber without locking. Each start gets a new run
 * number, and a worker whose number is no longer current stops and leaves the status alone.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZenraTix.Desktop
{
    internal sealed class ScrcpyBridge : IDisposable
    {
        private const string WindowTitle = "ZenraTix Screen Mirror";
        /// <summary>
        /// PrintWindow flags: client area only, and the full content of hardware-rendered windows.
        /// </summary>
        private const uint PW_CLIENTONLY = 1;
        private const uint PW_RENDERFULLCONTENT = 2;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string? className, string windowName);

        [DllImport("user32.dll")]
        private static extern bool GetClientRect(IntPtr hwnd, out MainWindow.RECT rect);

        [DllImport("user32.dll")]
        private static extern bool PrintWindow(IntPtr hwnd, IntPtr hdc, uint flags);

        private readonly object sync = new object();
        private Process? process;
        private int runNumber;
        private long frameNumber;
        private volatile ImageSource? latestFrame;
        private volatile string status = "STOPPED";

        public ImageSource? LatestFrame => latestFrame;
        public long FrameNumber => Interlocked.Read(ref frameNumber);
        public string Status => status;

        public bool IsRunning
        {
            get
            {
                lock (sync)
                {
                    try { return process != null && !process.HasExited; }
                    catch { return false; }
                }
            }
        }

        /// <summary>
        /// adb.exe ships beside scrcpy.exe in the bundled capture tools; adb on PATH is the
        /// fallback. Null when neither is there.
        /// </summary>
        public static string? GetAdbExecutable() => FindTool("adb");

        /// <summary>
        /// Serials that `adb devices` lists as ready ("device"); unauthorised or offline phones are
        /// left out. Empty when adb is missing or fails.
        /// </summary>
        public static List<string> GetAdbDeviceList()
        {
            var devices = new List<string>();
            string? adb = GetAdbExecutable();
            if (adb == null) return devices;
            try
            {
                var psi = new ProcessStartInfo(adb, "devices")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                using var proc = Process.Start(psi);
                if (proc == null) return devices;
                string output = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit(10000);
                foreach (string line in output.Split('\n'))
                {
                    string[] parts = line.Split(new[] { '\t', ' ', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 2 && parts[1] == "device") devices.Add(parts[0]);
                }
            }
            catch { }
            return devices;
        }

        public void StartUsb() => Start("--select-usb", "USB");

        /// <summary>
        /// --tcpip switches the USB-connected phone to TCP/IP and connects to it over Wi-Fi.
        /// </summary>
        public void StartWifi() => Start("--tcpip", "WI-FI");

        public void Dispose() => Stop();

        /// <summary>
        /// Returns at once: finding and starting scrcpy happen on the worker, since where.exe and
        /// the process start may take a moment and this runs on the UI thread.
        /// </summary>
        private void Start(string modeArgument, string label)
        {
            int run = Stop();
            status = "STARTING " + label;
            new Thread(() => Run(run, modeArgument, label)) { IsBackground = true, Name = "scrcpy bridge" }.Start();
        }

        /// <summary>
        /// Ends the current run and kills its scrcpy; returns the new run number.
        /// </summary>
        private int Stop()
        {
            lock (sync)
            {
                try { if (process != null && !process.HasExited) process.Kill(); }
                catch { }
                process = null;
                return ++runNumber;
            }
        }

        private void Run(int run, string modeArgument, string label)
        {
            string? scrcpy = FindTool("scrcpy");
            if (scrcpy == null)
            {
                SetStatus(run, "SCRCPY NOT FOUND");
                return;
            }
            Process? started;
            lock (sync)
            {
                if (run != runNumber) return;
                try
                {
                    started = Process.Start(new ProcessStartInfo(scrcpy, modeArgument + " --window-title=\"" + WindowTitle + "\"")
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WorkingDirectory = Path.GetDirectoryName(scrcpy)
                    });
                }
                catch
                {
                    started = null;
                }
                process = started;
            }
            if (started == null)
            {
                SetStatus(run, "SCRCPY FAILED");
                return;
            }

            using (started)
            {
                while (run == Volatile.Read(ref runNumber) && !started.HasExited)
                {
                    if (CaptureFrame()) SetStatus(run, label + " LIVE");
                    Thread.Sleep(33);
                }
            }
            SetStatus(run, "STOPPED");
        }

        private void SetStatus(int run, string text)
        {
            lock (sync)
            {
                if (run == runNumber) status = text;
            }
        }

        /// <summary>
        /// Copies the mirror window's client area into a frozen BitmapSource, which the UI thread
        /// can then use. False while the window is not there yet or has no size.
        /// </summary>
        private bool CaptureFrame()
        {
            IntPtr hwnd = FindWindow(null, WindowTitle);
            if (hwnd == IntPtr.Zero || !GetClientRect(hwnd, out MainWindow.RECT rect)) return false;
            int width = rect.Right - rect.Left;
            int height = rect.Bottom - rect.Top;
            if (width <= 0 || height <= 0) return false;

            using var bitmap = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                IntPtr hdc = graphics.GetHdc();
                bool printed = PrintWindow(hwnd, hdc, PW_CLIENTONLY | PW_RENDERFULLCONTENT);
                graphics.ReleaseHdc(hdc);
                if (!printed) return false;
            }
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
            try
            {
                var frame = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgr32, null, data.Scan0, data.Stride * height, data.Stride);
                frame.Freeze();
                latestFrame = frame;
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
            Interlocked.Increment(ref frameNumber);
            return true;
        }

        /// <summary>
        /// The bundled capture tools folder beside the exe first, then the first match that
        /// where.exe finds on PATH.
        /// </summary>
        private static string? FindTool(string name)
        {
            string bundled = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scrcpy", name + ".exe");
            if (File.Exists(bundled)) return bundled;
            try
            {
                var psi = new ProcessStartInfo("where.exe", name)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                using var proc = Process.Start(psi);
                string? first = proc?.StandardOutput.ReadLine()?.Trim();
                if (!string.IsNullOrEmpty(first) && File.Exists(first)) return first;
            }
            catch { }
            return null;
        }
    }
}
