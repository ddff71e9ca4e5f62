/*
 * Shows the phone model in a capture window and feeds it the phone's motion data.
 * StudioPopupWindow hosts a single PhoneScene, sets it up from its constructor arguments and
 * copies the caller's settings, latest screen image and telemetry into it on each Sync.
 * MotionReceiver runs three background threads. UDP telemetry and TCP telemetry both listen on the
 * same port number, and a third thread answers discovery datagrams. Both telemetry paths parse
 * frames, publish the newest one through a volatile field and update link statistics under one
 * lock. Start launches the threads, and Dispose clears the running flag and closes the sockets so
 * that blocked calls throw and the loops end.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Media;

namespace ZenraTix.Desktop
{
    /// <summary>
    /// The popup's whole content is one PhoneScene, and its keys act on that scene directly.
    /// </summary>
    internal sealed class StudioPopupWindow : Window
    {
        private readonly PhoneScene scene;
        public PhoneScene Scene { get { return scene; } }

        public StudioPopupWindow(PhoneScene.StudioBackground bg, PhoneScene.PhoneModelType modelType,
            double scale, bool translation, MainWindow.AspectRatioMode aspect)
        {
            scene = new PhoneScene();
            Title = "WELREREN 3D Studio — OBS Capture Window";
            MinWidth = 240;
            MinHeight = 240;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = new SolidColorBrush(Config.Ink950);

            Content = scene;

            // Keyboard controls inside the popup capture window
            PreviewKeyDown += (s, e) =>
            {
                // PreviewKeyDown tunnels down from the window first, so Space, C and R all call
                // Recenter before any child sees the key, and Handled stops the key going further.
                if (e.Key == System.Windows.Input.Key.Space || e.Key == System.Windows.Input.Key.C || e.Key == System.Windows.Input.Key.R)
                {
                    scene.Recenter(true);
                    e.Handled = true;
                }
                else if (e.Key == System.Windows.Input.Key.F)
                {
                    // This toggle holds only until the next Sync, because Sync overwrites IsFrozen
                    // with the caller's value.
                    scene.IsFrozen = !scene.IsFrozen;
                    if (scene.IsFrozen) scene.ShowSyncFeedback("🧊  POSE FROZEN (LOCKED IN PLACE)");
                    else scene.ShowSyncFeedback("▶  MOTION TRACKING ACTIVE");
                    e.Handled = true;
                }
            };

            // The scene is set up from the constructor arguments, and SetAspectMode runs last so
            // the window opens at the size that mode chooses.
            scene.SetBackground(bg);
            scene.SetPhoneModel(modelType);
            scene.ModelScale = scale;
            scene.TranslationEnabled = translation;

            SetAspectMode(aspect);
        }

        /// <summary>
        /// Sizes are in WPF device-independent units. Any mode other than the two named ones falls
        /// back to 840 by 600, and calling this again later resizes an open window.
        /// </summary>
        public void SetAspectMode(MainWindow.AspectRatioMode aspect)
        {
            if (aspect == MainWindow.AspectRatioMode.Ratio16_9)
            {
                Width = 960; Height = 540;
            }
            else if (aspect == MainWindow.AspectRatioMode.Ratio9_16)
            {
                Width = 540; Height = 960;
            }
            else
            {
                Width = 840; Height = 600;
            }
        }

        /// <summary>
        /// The model is rebuilt only when its type changes, while background, scale, translation
        /// and freeze state are set on every call. A null frame keeps the previous screen image,
        /// and a null telemetry skips the pose update, so dt is used only when telemetry is
        /// present.
        /// </summary>
        public void Sync(PhoneScene.StudioBackground bg, PhoneScene.PhoneModelType modelType, double scale,
            bool translation, bool isFrozen, ImageSource frame, TelemetryFrame telemetry, double dt)
        {
            if (scene.CurrentModelType != modelType) scene.SetPhoneModel(modelType);
            scene.SetBackground(bg);
            scene.ModelScale = scale;
            scene.TranslationEnabled = translation;
            scene.IsFrozen = isFrozen;

            if (frame != null) scene.SetScreenFrame(frame);
            if (telemetry != null) scene.Update(telemetry, dt);
        }
    }

    /// <summary>
    /// Both telemetry links write to the same Latest, PhoneAddress and Transport, so these always
    /// show whichever link delivered the last parsed frame.
    /// </summary>
    internal sealed class MotionReceiver : IDisposable
    {
        /// <summary>
        /// UDP and TCP are separate protocols, so the datagram socket and the listener can both use
        /// this port number.
        /// </summary>
        public const int TelemetryPort = 48111;
        public const int DiscoveryPort = 48112;

        /// <summary>
        /// statsLock guards the counters and the link strings. The latest frame is published
        /// through a volatile field instead, so readers get the newest reference without locking.
        /// </summary>
        private readonly object statsLock = new object();
        private volatile TelemetryFrame latest;
        private System.Threading.Thread telemetryThread;
        private System.Threading.Thread tcpThread;
        private System.Threading.Thread discoveryThread;
        private UdpClient telemetryClient;
        private UdpClient discoveryClient;
        private TcpListener tcpListener;
        private volatile bool running;
        /// <summary>
        /// The first rate window starts when the object is constructed, not when Start is called.
        /// </summary>
        private long rateWindowStart = System.Diagnostics.Stopwatch.GetTimestamp();
        private int rateWindowPackets;
        private int packetsPerSecond;
        /// <summary>
        /// A value of -1 means no frame has been seen yet, so the first frame counts no drops.
        /// </summary>
        private int lastSequence = -1;
        private long droppedPackets;
        private string phoneAddress = "—";
        private string transport = "—";

        public TelemetryFrame Latest { get { return latest; } }
        public int PacketsPerSecond { get { lock (statsLock) { return packetsPerSecond; } } }
        public long DroppedPackets { get { lock (statsLock) { return droppedPackets; } } }
        public string PhoneAddress { get { lock (statsLock) { return phoneAddress; } } }
        public string Transport { get { lock (statsLock) { return transport; } } }

        /// <summary>
        /// A second call while the receiver is running does nothing.
        /// </summary>
        public void Start()
        {
            if (running) return;
            running = true;
            telemetryThread = new System.Threading.Thread(TelemetryLoop) { IsBackground = true, Name = "WELREREN telemetry" };
            tcpThread = new System.Threading.Thread(TcpLoop) { IsBackground = true, Name = "WELREREN USB telemetry" };
            discoveryThread = new System.Threading.Thread(DiscoveryLoop) { IsBackground = true, Name = "WELREREN discovery" };
            telemetryThread.Start();
            tcpThread.Start();
            discoveryThread.Start();
        }

        /// <summary>
        /// The outer loop binds lazily and retries every 500 ms after any failure outside the inner
        /// loop. The 500 ms receive timeout makes Receive return regularly so that running is
        /// rechecked.
        /// </summary>
        private void TelemetryLoop()
        {
            while (running)
            {
                try
                {
                    if (telemetryClient == null)
                    {
                        telemetryClient = Bind(TelemetryPort);
                        telemetryClient.Client.ReceiveTimeout = 500;
                    }
                    var remote = new IPEndPoint(IPAddress.Any, 0);
                    while (running)
                    {
                        try
                        {
                            var bytes = telemetryClient.Receive(ref remote);
                            TelemetryFrame frame;
                            // Datagrams that fail to parse are skipped without touching the
                            // statistics.
                            if (!TelemetryFrame.TryParse(bytes, bytes.Length, out frame)) continue;
                            frame.ReceivedStopwatchTicks = System.Diagnostics.Stopwatch.GetTimestamp();
                            latest = frame;
                            UpdateStats(frame.Sequence, remote.Address.ToString(), "WI-FI / UDP");
                        }
                        catch (SocketException ex)
                        {
                            // Timeouts loop straight back to Receive, while other socket errors
                            // pause for 100 ms.
                            if (ex.SocketErrorCode != SocketError.TimedOut && running) System.Threading.Thread.Sleep(100);
                        }
                        catch (ObjectDisposedException)
                        {
                            // Dispose closes the client, which ends up here, and the outer loop
                            // then exits because running is already false.
                            break;
                        }
                    }
                }
                catch
                {
                    System.Threading.Thread.Sleep(500);
                }
            }
        }

        /// <summary>
        /// Clients are served one at a time. AcceptTcpClient has no timeout, so Dispose stopping
        /// the listener is what unblocks it.
        /// </summary>
        private void TcpLoop()
        {
            while (running)
            {
                try
                {
                    if (tcpListener == null)
                    {
                        tcpListener = new TcpListener(IPAddress.Any, TelemetryPort);
                        tcpListener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                        tcpListener.Start();
                    }
                    while (running)
                    {
                        try
                        {
                            using (var client = tcpListener.AcceptTcpClient())
                            {
                                if (client == null) continue;
                                client.NoDelay = true;
                                client.ReceiveBufferSize = 32 * 1024;
                                using (var stream = client.GetStream())
                                {
                                    // Frames on the stream are fixed at the buffer's length with
                                    // no length prefix. The buffer is reused for every frame of
                                    // this connection.
                                    var packet = new byte[208];
                                    // The loop ends when the peer closes the stream. The client is
                                    // then disposed and the next connection is accepted.
                                    while (running && ReadPacket(stream, packet))
                                    {
                                        TelemetryFrame frame;
                                        if (!TelemetryFrame.TryParse(packet, packet.Length, out frame)) continue;
                                        frame.ReceivedStopwatchTicks = System.Diagnostics.Stopwatch.GetTimestamp();
                                        latest = frame;
                                        UpdateStats(frame.Sequence, "USB DEVICE", "USB / TCP");
                                    }
                                }
                            }
                        }
                        catch (SocketException)
                        {
                            if (running) System.Threading.Thread.Sleep(100);
                        }
                        catch (ObjectDisposedException)
                        {
                            break;
                        }
                        catch (Exception)
                        {
                            // Errors other than socket errors pause for only 60 ms before the next
                            // accept.
                            if (running) System.Threading.Thread.Sleep(60);
                        }
                    }
                }
                catch (Exception)
                {
                    // The listener is discarded so that the next pass of the outer loop creates
                    // and starts a fresh one.
                    try { if (tcpListener != null) tcpListener.Stop(); } catch { }
                    tcpListener = null;
                    if (running) System.Threading.Thread.Sleep(500);
                }
            }
        }

        /// <summary>
        /// Keeps reading until the buffer is full. For example, reads of 100 and then 108 bytes
        /// fill 208 and return true, but 100 followed by 0 returns false and the partial bytes are
        /// dropped.
        /// </summary>
        private static bool ReadPacket(NetworkStream stream, byte[] packet)
        {
            var offset = 0;
            while (offset < packet.Length)
            {
                var read = stream.Read(packet, offset, packet.Length - offset);
                if (read <= 0) return false;
                offset += read;
            }
            return true;
        }

        /// <summary>
        /// The bind happens only once. If it throws, the outer catch swallows the error and
        /// discovery stays off for the life of the receiver.
        /// </summary>
        private void DiscoveryLoop()
        {
            try
            {
                discoveryClient = Bind(DiscoveryPort);
                discoveryClient.Client.ReceiveTimeout = 500;
                var remote = new IPEndPoint(IPAddress.Any, 0);
                while (running)
                {
                    try
                    {
                        var bytes = discoveryClient.Receive(ref remote);
                        var incoming = System.Text.Encoding.UTF8.GetString(bytes);
                        // Only an exact match of the whole datagram gets a reply.
                        if (incoming != "WELREREN_DISCOVER_V1") continue;
                        // The reply goes back to the sender's endpoint as three fields separated
                        // by '|': a marker, the machine name and the first local IPv4 address.
                        var response = "WELREREN_DESKTOP_V1|" + Environment.MachineName + "|" + PreferredAddress();
                        var data = System.Text.Encoding.UTF8.GetBytes(response);
                        discoveryClient.Send(data, data.Length, remote);
                    }
                    catch (SocketException ex)
                    {
                        if (ex.SocketErrorCode != SocketError.TimedOut && running) System.Threading.Thread.Sleep(100);
                    }
                    catch (ObjectDisposedException)
                    {
                        break;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// ReuseAddress is set before Bind, so the port can be shared with another socket that also
        /// sets it.
        /// </summary>
        private static UdpClient Bind(int port)
        {
            var client = new UdpClient();
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            client.Client.Bind(new IPEndPoint(IPAddress.Any, port));
            return client;
        }

        private void UpdateStats(int sequence, string address, string link)
        {
            var now = System.Diagnostics.Stopwatch.GetTimestamp();
            lock (statsLock)
            {
                phoneAddress = address;
                transport = link;
                if (lastSequence >= 0)
                {
                    // Casting the difference to uint turns backward steps into huge values. For
                    // example, going from 10 to 13 gives a gap of 3 and adds 2 drops, while going
                    // from 10 to 9 gives 4294967295, which is outside the accepted range and is
                    // not counted.
                    var gap = unchecked((uint)(sequence - lastSequence));
                    if (gap > 1 && gap < 100000) droppedPackets += gap - 1;
                }
                lastSequence = sequence;
                rateWindowPackets++;
                // The rate is recomputed once at least a second has passed. For example, 125
                // frames over 1.02 s gives Math.Round(122.55), which is 123, and the window then
                // restarts from now.
                var seconds = (now - rateWindowStart) / (double)System.Diagnostics.Stopwatch.Frequency;
                if (seconds >= 1)
                {
                    packetsPerSecond = (int)Math.Round(rateWindowPackets / seconds);
                    rateWindowPackets = 0;
                    rateWindowStart = now;
                }
            }
        }

        public static string PreferredAddress()
        {
            // Falls back to the loopback text when no usable address is found.
            return LocalAddresses().FirstOrDefault() ?? "127.0.0.1";
        }

        /// <summary>
        /// Collects IPv4 addresses from interfaces that are up and are neither loopback nor tunnel,
        /// in enumeration order. An exception keeps whatever was gathered so far, and Distinct
        /// drops duplicates across interfaces.
        /// </summary>
        public static System.Collections.Generic.IList<string> LocalAddresses()
        {
            var addresses = new System.Collections.Generic.List<string>();
            try
            {
                foreach (var network in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (network.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                    if (network.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
                    if (network.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Tunnel) continue;
                    foreach (var address in network.GetIPProperties().UnicastAddresses)
                    {
                        if (address.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                        if (IPAddress.IsLoopback(address.Address)) continue;
                        addresses.Add(address.Address.ToString());
                    }
                }
            }
            catch
            {
            }
            return addresses.Distinct().ToList();
        }

        public void Dispose()
        {
            // Running is cleared before the sockets close, so each loop sees false when its
            // blocked call throws. The method returns without waiting for the threads.
            running = false;
            if (telemetryClient != null) telemetryClient.Close();
            if (discoveryClient != null) discoveryClient.Close();
            if (tcpListener != null) tcpListener.Stop();
        }
    }

}
