/*
 * Builds and runs the main studio window entirely in code, with no markup. BuildInterface
 * assembles the element tree once and stores every part that changes later in a nullable field.
 * Two sources feed it, the motion receiver and the scrcpy bridge. OnRendering reads both once per
 * composited frame to drive the 3D scene, the recorder and any open popup, and a 100 ms timer
 * (UpdateInterface) turns the same latest frame into text, meters and sparklines. User actions go
 * through small setters that update the scene, the matching control visuals and the popup
 * together. Gated actions pass through GuardedAction, and EntitlementsChanged rebuilds the gated
 * panels.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Diagnostics;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;

namespace ZenraTix.Desktop
{
    internal sealed class MainWindow : Window
    {
        /// <summary>
        /// Palette aliases copied once from Config when the type is initialised. Brush() turns each
        /// into a new frozen brush whenever a control is styled, so these Color values are the only
        /// shared colour state.
        /// </summary>
        private static readonly Color BgApp = Config.Ink950;
        private static readonly Color BgInspector = Config.Ink900;
        private static readonly Color BgElevated = Config.Ink850;
        private static readonly Color BgSurfaceAlt = Config.Ink800;
        
        private static readonly Color BorderLow = Config.Mineral700;  // Hairline border
        private static readonly Color BorderMid = Config.Mineral600;
        
        private static readonly Color TextMuted = Config.Aluminum400;
        private static readonly Color TextLight = Config.Aluminum300;
        private static readonly Color TextMain = Config.Parchment100;
        
        private static readonly Color CanvasBone = Config.Bone50;
        private static readonly Color RedSignal = Config.SignalRed;
        private static readonly Color RedHover = Config.SignalRedHover;
        private static readonly Color GreenLed = Config.StatusLed;

        /// <summary>
        /// A second set of names for Config colours already aliased above. Parchment100 equals
        /// TextMain, Aluminum400 equals TextMuted, and SignalRed equals RedSignal, so either name
        /// gives the same brush.
        /// </summary>
        private static readonly Color Parchment100 = Config.Parchment100;
        private static readonly Color Aluminum400 = Config.Aluminum400;
        private static readonly Color SignalRed = Config.SignalRed;
        private static readonly Color StatusLed = Config.StatusLed;

        /// <summary>
        /// Win32 message sent while Windows computes the size and position of a maximised window.
        /// WindowProc intercepts it so that this borderless window maximises to the monitor work
        /// area rather than to the full monitor rectangle.
        /// </summary>
        private const int WM_GETMINMAXINFO = 0x0024;
        /// <summary>
        /// Flag for MonitorFromWindow that returns the monitor nearest the window when the window
        /// lies on none. WmGetMinMaxInfo therefore still gets a monitor handle when the window is
        /// partly off screen.
        /// </summary>
        private const uint MONITOR_DEFAULTTONEAREST = 2;

        /// <summary>
        /// Native pair used only by WmGetMinMaxInfo: the first finds the monitor under the window,
        /// and the second fills in that monitor's full and work-area rectangles.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

        /// <summary>
        /// Sequential layouts mirroring the Win32 POINT, RECT, MONITORINFO and MINMAXINFO
        /// structures. Field order and types must match the native ones exactly, because Marshal
        /// copies them field by field to and from native memory.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int x;
            public int y;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct MONITORINFO
        {
            /// <summary>
            /// Must hold Marshal.SizeOf(MONITORINFO) before GetMonitorInfo is called, or the call
            /// returns false. WmGetMinMaxInfo sets it right before the call.
            /// </summary>
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;
        }

        /// <summary>
        /// Only ptMaxPosition and ptMaxSize are rewritten by WmGetMinMaxInfo. The reserved field
        /// and the track sizes pass back exactly as Windows supplied them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MINMAXINFO
        {
            public POINT ptReserved;
            public POINT ptMaxSize;
            public POINT ptMaxPosition;
            public POINT ptMinTrackSize;
            public POINT ptMaxTrackSize;
        }

        /// <summary>
        /// Top-level page selection. SelectNavTab swaps mainBodyGrid's single child according to
        /// it, and OnEntitlementsChanged reads it to decide whether the visible account page must
        /// be rebuilt.
        /// </summary>
        private enum MainNavTab { Studio, Analytics, Account }

        /// <summary>
        /// Long-lived parts owned by this window. The receiver and the bridge are started in
        /// OnLoaded and disposed in OnClosed. The scene element sits inside the stage frame and is
        /// read by the render loop, the UI timer and the control handlers.
        /// </summary>
        private readonly MotionReceiver receiver = new MotionReceiver();
        private readonly ScrcpyBridge scrcpy = new ScrcpyBridge();
        private readonly PhoneScene scene = new PhoneScene();
        /// <summary>
        /// Both timers tick on the UI thread: uiTimer refreshes readouts every 100 ms, and
        /// entitlementTimer re-queries licences every five minutes. The constructor creates them,
        /// but only OnLoaded starts them, so no tick runs before the window has loaded.
        /// </summary>
        private readonly DispatcherTimer uiTimer;
        private readonly DispatcherTimer entitlementTimer;
        /// <summary>
        /// renderClock measures the time between Rendering callbacks for the scene's delta.
        /// sessionClock starts when the window is constructed and feeds the uptime KPI, so uptime
        /// counts from window creation rather than from the first packet.
        /// </summary>
        private readonly Stopwatch renderClock = Stopwatch.StartNew();
        private readonly Stopwatch sessionClock = Stopwatch.StartNew();
        /// <summary>
        /// Tick count of the previous OnRendering call. OnRendering substitutes a fixed 1/60 s
        /// delta only when this is zero, and OnLoaded resets it so the first measured delta starts
        /// from load time.
        /// </summary>
        private long lastRenderTicks;
        /// <summary>
        /// Sequence number of the last frame handed to scene.Update. It starts at int.MinValue to
        /// mark that no frame has been rendered yet, and OnRendering overwrites it on each applied
        /// frame.
        /// </summary>
        private int renderedSequence = int.MinValue;
        /// <summary>
        /// Connection state as last decided by UpdateInterface: true while the latest frame is
        /// under 800 ms old. HandleBlenderButtonClick reads it to choose between a live recording
        /// and an immediate test export.
        /// </summary>
        private bool connected;

        /// <summary>
        /// Declared internal because StudioPopupWindow receives these values through its
        /// constructor and SetAspectMode.
        /// </summary>
        internal enum AspectRatioMode { Ratio9_16, Ratio16_9, Full }
        private enum SidebarTab { Studio, Stats }

        /// <summary>
        /// Current selections. OpenPopupWindow copies them into a new popup. During 3D focus mode
        /// currentAspect is forced to Full, and on exit it is restored from aspectBeforeFullscreen.
        /// </summary>
        private AspectRatioMode currentAspect = AspectRatioMode.Ratio9_16;
        private SidebarTab currentTab = SidebarTab.Studio;
        private MainNavTab currentNav = MainNavTab.Studio;
        private PhoneScene.StudioBackground currentBg = PhoneScene.StudioBackground.StudioGrey;
        /// <summary>
        /// Capture popup, or null when none is open. Its Closed handler clears this field, and
        /// every caller also checks IsLoaded, so a popup that is not yet loaded is never driven.
        /// </summary>
        private StudioPopupWindow? popupWindow;

        /// <summary>
        /// Kept so that Toggle3DStageFullscreen and SelectNavTab can collapse and restore the top
        /// bar (68), bottom strip (88), divider (1) and inspector (420). Those literal sizes are
        /// repeated in BuildInterface and Toggle3DStageFullscreen, and all copies must stay equal.
        /// </summary>
        private RowDefinition? topRowDef;
        private RowDefinition? bottomRowDef;
        private ColumnDefinition? inspectorColDef;
        private ColumnDefinition? dividerColDef;
        private Grid? stageWorkspaceGrid;
        private Button? stageFullscreenBtn;
        /// <summary>
        /// True while the stage fills the window. Escape leaves this mode only while the flag is
        /// set, and aspectBeforeFullscreen holds the aspect to restore on exit.
        /// </summary>
        private bool is3DStageFullscreen = false;
        private AspectRatioMode aspectBeforeFullscreen = AspectRatioMode.Ratio9_16;

        /// <summary>
        /// The root border returned as the window content; ApplyWindowChromePadding changes its
        /// border when the window state changes. mainBodyGrid always holds exactly one of the three
        /// page views.
        /// </summary>
        private Border? outerWindowBorder;
        private Grid? mainBodyGrid;
        /// <summary>
        /// liveStudioBody is built once and re-added on each Studio visit. analyticsView is built
        /// lazily on the first Analytics visit and then cached. accountView is rebuilt every time
        /// it is shown.
        /// </summary>
        private UIElement? liveStudioBody;
        private UIElement? analyticsView;
        private UIElement? accountView;

        private Grid? stageContainer;
        private Border? stageFrame;
        private TextBlock? stageAspectBadge;
        private TextBlock? inlineStatusText;
        private Ellipse? inlineStatusLed;
        private TextBlock? topDeviceText;
        private Ellipse? topDeviceLed;

        private Button? navStudioBtn, navAnalyticsBtn, navAccountBtn;
        private Border? navStudioUnderline, navAnalyticsUnderline, navAccountUnderline;

        private Button? tabStudioBtn, tabStatsBtn;
        private Border? tabStudioUnderline, tabStatsUnderline;

        /// <summary>
        /// The two inspector tab contents; sidebarScroll.Content points at one of them.
        /// OnEntitlementsChanged replaces studioPanel with a newly built panel, so the previous
        /// instance and its controls are dropped.
        /// </summary>
        private UIElement? studioPanel;
        private UIElement? statsPanel;
        private ScrollViewer? sidebarScroll;

        /// <summary>
        /// Segment buttons restyled by UpdateAspectButtons and UpdatePhoneModelButtons. They are
        /// reassigned each time BuildStudioInspectorSections runs, so the restyling always reaches
        /// the panel built most recently.
        /// </summary>
        private Button? btn9_16, btn16_9, btnFull;
        private PhoneScene.PhoneModelType currentPhoneModel = PhoneScene.PhoneModelType.Original;
        private Button? btnModelOriginal, btnModelIphone, btnModelSamsung;

        /// <summary>
        /// isSideMovementOn and isFreezePoseOn hold the switch states. The panel builder reads
        /// them, so a rebuilt panel shows the switches in their current positions.
        /// </summary>
        private Border? swatchStudio, swatchGreen, swatchBlue, swatchDark, swatchWhite;
        private Slider? sizeSlider;
        private TextBlock? sizeLabel;
        private Border? toggleSideMovement, toggleSideThumb;
        private bool isSideMovementOn = false;
        private Border? toggleFreezePose, toggleFreezeThumb;
        private bool isFreezePoseOn = false;

        /// <summary>
        /// Second scale slider and label, in the Stats tab. SetPhoneScale writes both pairs, so the
        /// Studio and Stats sliders always show the same value.
        /// </summary>
        private Slider? statsSizeSlider;
        private TextBlock? statsSizeLabel;

        /// <summary>
        /// Bottom-strip motion label and its 24 meter bars. UpdateInterface recolours the bars on
        /// every tick according to the combined gyro and acceleration magnitude.
        /// </summary>
        private TextBlock? motionStrengthText;
        private StackPanel? motionMeterBars;

        /// <summary>
        /// Readouts in the bottom strip and the Stats tab. UpdateInterface writes them every tick,
        /// and each write is behind a null check because the fields are assigned only when the
        /// builders run.
        /// </summary>
        private Button? bottomOpenCaptureBtn;
        private TextBlock? statusText;
        private TextBlock? phoneText;
        private TextBlock? ppsText;
        private TextBlock? delayText;
        private TextBlock? headingText;
        private TextBlock? pitchText;
        private TextBlock? rollText;
        private TextBlock? gyroText;
        private TextBlock? accelerationText;
        private TextBlock? gravityText;
        private TextBlock? magnetText;
        private TextBlock? qualityText;
        private TextBlock? packetText;
        private TextBlock? translationModeText;
        private TextBlock? scrcpyStatusText;
        private TextBlock? scrcpyFrameText;
        private Sparkline? gyroChart;
        private Sparkline? accelerationChart;
        /// <summary>
        /// scrcpy frame counter whose image was last handed to the scene. OnRendering uploads a new
        /// screen texture only when scrcpy.FrameNumber differs from it.
        /// </summary>
        private long displayedScreenFrame = 0;

        /// <summary>
        /// Analytics page readouts, which stay null until the page is first opened because
        /// BuildAnalyticsView is lazy. Until then, UpdateInterface skips them.
        /// </summary>
        private TextBlock? anRateKpi, anLatencyKpi, anLossKpi, anMagKpi, anFpsKpi;
        private TextBlock? anPeakGyroKpi, anAccelMagKpi, anUptimeKpi;
        /// <summary>Highest gyro rate of the current connection, shown by anPeakGyroKpi.</summary>
        private double peakGyro;
        private Sparkline? anGyroSparkline, anAccelSparkline, anQuatSparkline;

        /// <summary>
        /// Cells of the raw telemetry grid, assigned through the out parameters of
        /// CreateTelemetryCell and filled by the connected branch of UpdateInterface.
        /// </summary>
        private TextBlock? rawPitchVal, rawRollVal, rawYawVal;
        private TextBlock? rawQwVal, rawQxVal, rawQyVal;
        private TextBlock? rawGyroMagVal, rawAccelMagVal, rawMagVal, rawGravVal;
        private TextBlock? rawSeqVal, rawTransportVal;

        /// <summary>
        /// Recorder and exporter shared by the render loop (RecordFrame each frame while
        /// recording), the bottom export button, and the import, clear and export controls in the
        /// Studio tab. It outlives panel rebuilds. isExportingBlender blocks a second export while
        /// one runs in the background.
        /// </summary>
        private readonly BlenderExporter blenderExporter = new BlenderExporter();
        private Button? blenderExportBtn;
        private TextBlock? blenderVideoStatusText;
        /// <summary>
        /// Created on the first live recording and reused after that. It ticks every 250 ms to show
        /// the elapsed recording time on the export button.
        /// </summary>
        private DispatcherTimer? recordTimer;
        private bool isExportingBlender = false;

        /// <summary>
        /// Configures a borderless window and builds the whole UI before any handler is attached,
        /// so every control field is assigned by the time Loaded fires. Rendering is subscribed
        /// here and removed in OnClosed.
        /// </summary>
        public MainWindow()
        {
            Title = "WELREREN / MOTION — Live Studio";
            Icon = CreateAppIconSource();
            Width = 1380; Height = 860; MinWidth = 1120; MinHeight = 700;
            Background = Brush(BgApp); Foreground = Brush(TextMain);
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI, Inter, Arial");
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // No system title bar. The WindowChrome below keeps a 7-pixel resize border with no
            // caption area, so moving, maximising and closing are handled by the custom top bar.
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.CanResize;
            
            System.Windows.Shell.WindowChrome.SetWindowChrome(this, new System.Windows.Shell.WindowChrome
            {
                CaptionHeight = 0,
                ResizeBorderThickness = new Thickness(7),
                CornerRadius = new CornerRadius(0),
                GlassFrameThickness = new Thickness(0),
                UseAeroCaptionButtons = false
            });

            // Builds the tree now, so the fields that the timers and event handlers dereference
            // are all set before the window is shown.
            Content = BuildInterface();
            Loaded += OnLoaded;
            Closed += OnClosed;
            StateChanged += OnWindowStateChanged;
            CompositionTarget.Rendering += OnRendering;
            PreviewKeyDown += OnPreviewKeyDown;

            // Created here but started in OnLoaded. Each tick calls UpdateInterface, which is the
            // only place that writes the text readouts.
            uiTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            uiTimer.Tick += UpdateInterface;

            entitlementTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
            // The refresh result is not used here. Any change reaches this window through the
            // EntitlementsChanged subscription below.
            entitlementTimer.Tick += async (s, e) =>
            {
                await EntitlementManager.RefreshEntitlementsAsync();
            };

            // This is a static event. OnClosed removes the handler, so a closed window stops
            // receiving entitlement changes.
            EntitlementManager.EntitlementsChanged += OnEntitlementsChanged;
        }

        /// <summary>
        /// Uses the preview phase, so keys are seen before a focused control such as a slider
        /// handles them. Escape acts only in focus mode, and F11 toggles focus mode either way.
        /// Space, C and R recenter both the main scene and the popup. F flips freeze based on the
        /// scene's own IsFrozen value.
        /// </summary>
        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                if (is3DStageFullscreen)
                {
                    Toggle3DStageFullscreen();
                    e.Handled = true;
                    return;
                }
            }
            else if (e.Key == Key.F11)
            {
                Toggle3DStageFullscreen();
                e.Handled = true;
                return;
            }

            // Escape outside focus mode falls through to here, matches none of these keys and is
            // left unhandled.
            if (e.Key == Key.Space || e.Key == Key.C || e.Key == Key.R)
            {
                scene.Recenter(true);
                if (popupWindow != null && popupWindow.IsLoaded)
                {
                    popupWindow.Scene.Recenter(true);
                }
                e.Handled = true;
            }
            else if (e.Key == Key.F)
            {
                SetFreezePose(!scene.IsFrozen);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Sets the scene, the flag, the switch visual and the popup in one call, so they cannot
        /// disagree, then shows a banner. The popup's freeze state is also sent again every frame
        /// by OnRendering through Sync.
        /// </summary>
        private void SetFreezePose(bool freeze)
        {
            scene.IsFrozen = freeze;
            isFreezePoseOn = freeze;
            UpdateSwitchVisual(toggleFreezePose, toggleFreezeThumb, freeze);
            
            if (popupWindow != null && popupWindow.IsLoaded)
            {
                popupWindow.Scene.IsFrozen = freeze;
            }

            if (freeze)
            {
                scene.ShowSyncFeedback("🧊  POSE FROZEN (LOCKED IN PLACE)");
            }
            else
            {
                scene.ShowSyncFeedback("▶  MOTION TRACKING RESUMED");
            }
        }

        private void OnWindowStateChanged(object? sender, EventArgs e)
        {
            ApplyWindowChromePadding();
        }

        /// <summary>
        /// Shows the 1-pixel outer border only while the window is not maximised; the margin stays
        /// zero either way. Returns early if called before BuildInterface has assigned the border.
        /// </summary>
        private void ApplyWindowChromePadding()
        {
            if (outerWindowBorder == null) return;
            
            if (WindowState == WindowState.Maximized)
            {
                outerWindowBorder.Margin = new Thickness(0);
                outerWindowBorder.BorderThickness = new Thickness(0);
            }
            else
            {
                outerWindowBorder.Margin = new Thickness(0);
                outerWindowBorder.BorderThickness = new Thickness(1);
            }
        }

        /// <summary>
        /// Three root rows: a 68 px top bar, a star-sized body and an 88 px bottom strip. The
        /// body's studio grid has three columns: a stage column (star, at least 300 px), a 1 px
        /// divider and a 420 px inspector. The column and row definitions are kept in fields so
        /// focus mode and page switches can resize them.
        /// </summary>
        private UIElement BuildInterface()
        {
            outerWindowBorder = new Border
            {
                Background = Brush(BgApp),
                BorderBrush = Brush(BorderLow),
                BorderThickness = new Thickness(1),
                SnapsToDevicePixels = true
            };

            var root = new Grid();
            topRowDef = new RowDefinition { Height = new GridLength(68) };
            bottomRowDef = new RowDefinition { Height = new GridLength(88) };
            root.RowDefinitions.Add(topRowDef);
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(bottomRowDef);
            outerWindowBorder.Child = root;

            var topBar = BuildTopBar();
            Grid.SetRow(topBar, 0);
            root.Children.Add(topBar);

            mainBodyGrid = new Grid();
            Grid.SetRow(mainBodyGrid, 1);
            root.Children.Add(mainBodyGrid);

            var studioGrid = new Grid();
            // The stage takes whatever width the divider and the inspector leave. Its 300 px
            // minimum applies while the inspector is visible.
            studioGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 300 });
            dividerColDef = new ColumnDefinition { Width = new GridLength(1) };
            inspectorColDef = new ColumnDefinition { Width = new GridLength(420) };
            studioGrid.ColumnDefinitions.Add(dividerColDef);
            studioGrid.ColumnDefinitions.Add(inspectorColDef);

            var divider = new System.Windows.Shapes.Rectangle 
            { 
                Fill = Brush(BorderLow), 
                Width = 1, 
                HorizontalAlignment = HorizontalAlignment.Center 
            };
            Grid.SetColumn(divider, 1);
            studioGrid.Children.Add(divider);

            var stage = BuildStageWorkspace();
            Grid.SetColumn(stage, 0);
            studioGrid.Children.Add(stage);

            var inspector = BuildInspector();
            Grid.SetColumn(inspector, 2);
            studioGrid.Children.Add(inspector);

            liveStudioBody = studioGrid;
            mainBodyGrid.Children.Add(liveStudioBody);

            var bottomStrip = BuildBottomStrip();
            Grid.SetRow(bottomStrip, 2);
            root.Children.Add(bottomStrip);

            return outerWindowBorder;
        }

        private UIElement BuildTopBar()
        {
            var bar = new Border
            {
                Height = 68, Background = Brush(BgApp), BorderBrush = Brush(BorderLow), BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(24, 0, 16, 0),
            };
            // A double-click toggles maximise. A single press calls DragMove, which moves the
            // borderless window and needs the left button held down; this handler only runs on a
            // left-button press.
            bar.MouseLeftButtonDown += (_, e) => { if (e.ClickCount == 2) { WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized; } else { DragMove(); } };
            var layout = new Grid();
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // Logo/Title
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) }); // Spacer
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // Nav tabs
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // Spacer
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // Device status pill
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) }); // Spacer
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // Window buttons
            bar.Child = layout;

            var titleStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var logoIcon = CreateGeometricCubeLogo();
            logoIcon.Margin = new Thickness(0, 0, 14, 0);
            titleStack.Children.Add(logoIcon);
            titleStack.Children.Add(new TextBlock { Text = "WELREREN / MOTION", FontSize = 14, FontWeight = FontWeights.Medium, Foreground = Brush(TextMain), VerticalAlignment = VerticalAlignment.Center });
            Grid.SetColumn(titleStack, 0);
            layout.Children.Add(titleStack);

            // Nav tabs (Studio | Analytics | Account)
            var navStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Stretch };
            // Studio starts active. The out arguments store each tab's button and underline, so
            // SelectNavTab can restyle all three later.
            navStack.Children.Add(CreateNavTab("Studio", MainNavTab.Studio, out navStudioBtn, out navStudioUnderline, isActive: true));
            navStack.Children.Add(CreateNavTab("Analytics", MainNavTab.Analytics, out navAnalyticsBtn, out navAnalyticsUnderline, isActive: false));
            navStack.Children.Add(CreateNavTab("Account", MainNavTab.Account, out navAccountBtn, out navAccountUnderline, isActive: false));
            Grid.SetColumn(navStack, 2);
            layout.Children.Add(navStack);

            // Device Status Pill and Action Buttons
            var statusPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var topStatusPill = new Border
            {
                BorderBrush = Brush(BorderLow), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
                Padding = new Thickness(12, 6, 12, 6), Background = Brush(BgInspector),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0)
            };
            var pillInner = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            
            topDeviceLed = new Ellipse
            {
                Width = 6, Height = 6, Fill = Brush(RedSignal), Margin = new Thickness(0, 0, 8, 0)
            };
            pillInner.Children.Add(topDeviceLed);
            
            topDeviceText = new TextBlock
            {
                Text = "WAITING / 0 DEVICES", FontSize = 11, FontWeight = FontWeights.Medium,
                Foreground = Brush(TextMuted), VerticalAlignment = VerticalAlignment.Center
            };
            pillInner.Children.Add(topDeviceText);
            topStatusPill.Child = pillInner;

            statusPanel.Children.Add(topStatusPill);

            var settingsBtn = new Button
            {
                Content = "⚙", Width = 32, Height = 32, Background = Brush(BgElevated), Foreground = Brush(TextMain),
                BorderBrush = Brush(BorderLow), BorderThickness = new Thickness(1), FontSize = 14, Cursor = Cursors.Hand,
                ToolTip = "Hardware & System Settings"
            };
            ApplyFlatButtonTemplate(settingsBtn, new CornerRadius(3));
            // Opens the modal settings dialog, which receives callbacks back into this window.
            settingsBtn.Click += (_, _) => OpenSettingsDialog();
            statusPanel.Children.Add(settingsBtn);

            Grid.SetColumn(statusPanel, 4);
            layout.Children.Add(statusPanel);

            // Custom minimise, maximise/restore and close buttons, needed because the window has
            // no system caption.
            var windowPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            windowPanel.Children.Add(CreateWindowButton("—", (_, _) => WindowState = WindowState.Minimized));
            windowPanel.Children.Add(CreateWindowButton("□", (_, _) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized));
            windowPanel.Children.Add(CreateWindowButton("✕", (_, _) => Close()));
            Grid.SetColumn(windowPanel, 6);
            layout.Children.Add(windowPanel);

            return bar;
        }

        /// <summary>
        /// Passes three callbacks into the dialog: run auto-setup, restart USB mirroring with a
        /// banner, and launch the phone setup script. The dialog is modal and owned by this window.
        /// </summary>
        private void OpenSettingsDialog()
        {
            var dlg = new SettingsDialog(
                () => AutoSetupEverything(),
                () => 
                { 
                    scrcpy.StartUsb(); 
                    scene.ShowSyncFeedback("RESTARTING SCRCPY MIRROR...");
                },
                () => 
                { 
                    LaunchPhoneSetupHelper();
                }
            ) { Owner = this };
            dlg.ShowDialog();
        }

        /// <summary>
        /// Runs the adb steps on a thread-pool task because each RunProcessSilent call can block
        /// for up to 10 s. Every scene update goes back through Dispatcher.Invoke. A missing adb, an
        /// empty device list or a failed install or reverse step stops early with a failure banner.
        /// </summary>
        private void AutoSetupEverything()
        {
            scene.ShowSyncFeedback("⚡ RUNNING AUTO-SETUP...");
            
            // Fixed order: find adb, list devices, install the APK when one is found, set up the
            // reverse tunnel, launch the app, wait 500 ms, then start mirroring on the UI thread.
            Task.Factory.StartNew(() =>
            {
                string? adbPath = ScrcpyBridge.GetAdbExecutable();
                if (adbPath == null)
                {
                    Dispatcher.Invoke(() => scene.ShowSyncFeedback("✕ AUTO-SETUP FAILED: ADB NOT FOUND"));
                    return;
                }

                var devices = ScrcpyBridge.GetAdbDeviceList();
                if (devices.Count == 0)
                {
                    Dispatcher.Invoke(() => 
                    {
                        scene.ShowSyncFeedback("✕ NO USB DEVICE DETECTED");
                        MessageBox.Show("No Android device found via USB.\n\nPlease ensure:\n1. USB Cable is plugged into your PC.\n2. USB Debugging is ENABLED on your phone.\n3. You tapped 'Allow USB Debugging' if prompted on phone screen.", 
                            "ZenraTix Auto Setup", MessageBoxButton.OK, MessageBoxImage.Information);
                    });
                    return;
                }

                // Only the first listed device is used. Quote characters are stripped because the
                // serial is placed inside double quotes in each adb command line, and a null entry
                // becomes an empty string.
                string serial = (devices[0] ?? string.Empty).Replace("\"", string.Empty);
                
                // 1. Locate APK
                string apkPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "android", "ZenraTix-Android.apk");
                // When the APK is not in the android folder beside the app, the path two levels up
                // under .tooling/apk is tried. If neither exists, the install step is skipped and
                // the later steps still run.
                if (!File.Exists(apkPath))
                {
                    // Dev path fallback
                    string repoRoot = System.IO.Path.GetFullPath(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", ".."));
                    apkPath = System.IO.Path.Combine(repoRoot, ".tooling", "apk", "ZenraTix-Android.apk");
                }

                // 2. Install
                if (File.Exists(apkPath))
                {
                    Dispatcher.Invoke(() => scene.ShowSyncFeedback("INSTALLING / VERIFYING APK..."));
                    // -r replaces an installed copy and -d allows a version downgrade, so the
                    // bundled APK replaces any version already on the phone.
                    if (!RunProcessSilent(adbPath, $"-s \"{serial}\" install -r -d \"{apkPath}\""))
                    {
                        Dispatcher.Invoke(() => scene.ShowSyncFeedback("✕ AUTO-SETUP FAILED: APK INSTALL"));
                        return;
                    }
                }

                // 3. ADB Reverse
                Dispatcher.Invoke(() => scene.ShowSyncFeedback("CONFIGURING MOTION REVERSE TUNNEL..."));
                // Forwards TCP port 48111 on the phone to the same port on this PC, so the phone
                // app can reach the desktop over the USB link.
                if (!RunProcessSilent(adbPath, $"-s \"{serial}\" reverse tcp:48111 tcp:48111"))
                {
                    Dispatcher.Invoke(() => scene.ShowSyncFeedback("✕ AUTO-SETUP FAILED: REVERSE TUNNEL"));
                    return;
                }

                // 4. Launch App
                Dispatcher.Invoke(() => scene.ShowSyncFeedback("LAUNCHING MOBILE APP..."));
                // Starts the companion app's main activity by its package and component name.
                RunProcessSilent(adbPath, $"-s \"{serial}\" shell am start -n com.zenratix.mobile/.MainActivity");
                
                // Waits 500 ms after launching the activity before mirroring starts.
                Thread.Sleep(500);
                
                // 5. Start scrcpy
                Dispatcher.Invoke(() => 
                {
                    // scrcpy must be started on the UI thread together with the banner, which is
                    // why it sits inside the Invoke rather than on the worker.
                    scrcpy.StartUsb();
                    scene.ShowSyncFeedback("✓ AUTO-SETUP COMPLETE: STREAMING LIVE");
                });
            });
        }

        /// <summary>
        /// Starts the program with no shell and no window and waits at most 10 s. A process still
        /// running after that is left running. True only when it exited with code 0 in time; a
        /// start failure gives false.
        /// </summary>
        private static bool RunProcessSilent(string exe, string args)
        {
            try
            {
                var psi = new ProcessStartInfo(exe, args)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using var process = Process.Start(psi);
                // Process.Start can return null, which counts as a failure, and so does a timeout.
                return process != null && process.WaitForExit(10000) && process.ExitCode == 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Stacks the button and a bottom-aligned 2.5 px underline in one grid cell. The out
        /// parameters return both, so SelectNavTab can restyle them later.
        /// </summary>
        private UIElement CreateNavTab(string label, MainNavTab tab, out Button btn, out Border underline, bool isActive)
        {
            var container = new Grid { Margin = new Thickness(0, 0, 28, 0), VerticalAlignment = VerticalAlignment.Stretch };
            
            btn = new Button
            {
                Content = label, Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0),
                Foreground = Brush(isActive ? TextMain : TextMuted), FontSize = 14, FontWeight = FontWeights.Normal,
                Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(0, 0, 0, 0)
            };
            ApplyFlatButtonTemplate(btn, new CornerRadius(0));

            underline = new Border
            {
                Height = 2.5, Background = isActive ? Brush(RedSignal) : System.Windows.Media.Brushes.Transparent,
                VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 0)
            };

            btn.Click += (_, _) => SelectNavTab(tab);

            container.Children.Add(btn);
            container.Children.Add(underline);
            return container;
        }

        /// <summary>
        /// Restyles all three tabs, then replaces the body's only child. Studio restores the 88 px
        /// strip and refits the stage frame to the container's current size, while Analytics and
        /// Account hide the strip. Analytics is cached so its readout fields stay bound. Account is
        /// rebuilt on each visit so it shows current entitlement data.
        /// </summary>
        private void SelectNavTab(MainNavTab tab)
        {
            currentNav = tab;
            
            // Update Tab Button Visual
            UpdateNavTabVisual(navStudioBtn!, navStudioUnderline!, tab == MainNavTab.Studio);
            UpdateNavTabVisual(navAnalyticsBtn!, navAnalyticsUnderline!, tab == MainNavTab.Analytics);
            UpdateNavTabVisual(navAccountBtn!, navAccountUnderline!, tab == MainNavTab.Account);

            if (mainBodyGrid == null) return;
            mainBodyGrid.Children.Clear();

            if (tab == MainNavTab.Studio)
            {
                if (bottomRowDef != null) bottomRowDef.Height = new GridLength(88);
                mainBodyGrid.Children.Add(liveStudioBody!);
                UpdateStageAspect();
            }
            else if (tab == MainNavTab.Analytics)
            {
                if (bottomRowDef != null) bottomRowDef.Height = new GridLength(0);
                // Built on the first visit only. Rebuilding it would reassign the an* and raw*
                // fields that UpdateInterface writes.
                if (analyticsView == null) analyticsView = BuildAnalyticsView();
                mainBodyGrid.Children.Add(analyticsView);
            }
            else if (tab == MainNavTab.Account)
            {
                if (bottomRowDef != null) bottomRowDef.Height = new GridLength(0);
                // Rebuilt every time, so the page shows the entitlement snapshot as it is at the
                // moment the tab opens.
                accountView = BuildAccountView();
                mainBodyGrid.Children.Add(accountView);
            }
        }

        /// <summary>
        /// Builds the analytics page once. The out parameters of CreateLiveKpiCard and
        /// CreateTelemetryCell assign the fields that UpdateInterface fills, and the placeholder
        /// strings given here stay visible until the next connected tick.
        /// </summary>
        private UIElement BuildAnalyticsView()
        {
            var root = new Grid { Margin = new Thickness(28, 20, 28, 24) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // Header
            var headerGrid = new Grid { Margin = new Thickness(0, 0, 0, 18) };
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var hLeft = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical };
            hLeft.Children.Add(Text("TELEMETRY & SENSOR ANALYTICS", 14, Parchment100, FontWeights.Bold));
            hLeft.Children.Add(Text("High-frequency 6DOF IMU fusion, real-time angular drift, magnetic accuracy, and transport diagnostics", 11, Aluminum400, FontWeights.Normal));
            headerGrid.Children.Add(hLeft);

            var hRight = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var zeroBtn = ActionButton("⟲ Zero Orientation", false);
            zeroBtn.Height = 34; zeroBtn.Width = 135; zeroBtn.Margin = new Thickness(0, 0, 10, 0);
            // Zeroes orientation in both the main scene and the popup, then shows a confirmation
            // banner on the main scene.
            zeroBtn.Click += (_, _) =>
            {
                scene.Recenter(true);
                if (popupWindow != null && popupWindow.IsLoaded)
                {
                    popupWindow.Scene.Recenter(true);
                }
                scene.ShowSyncFeedback("⟲  SENSORS ZEROED & CALIBRATED");
            };
            hRight.Children.Add(zeroBtn);
            var openCaptureBtn = ActionButton("🎥 Open OBS Capture", false);
            openCaptureBtn.Height = 34; openCaptureBtn.Width = 145;
            // Goes through the same OBS_POPUP gate as the bottom strip's capture button.
            openCaptureBtn.Click += (_, _) => GuardedAction("OBS_POPUP", "OBS Popup Window", () => OpenPopupWindow());
            hRight.Children.Add(openCaptureBtn);
            Grid.SetColumn(hRight, 1);
            headerGrid.Children.Add(hRight);

            root.Children.Add(headerGrid);

            // Scroll content (telemetry cards)
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical };

            // KPI Row 1
            var kpiGrid = new Grid { Margin = new Thickness(0, 0, 0, 18) };
            // Four content columns with 14 px gap columns between them, so the cards sit in
            // columns 0, 2, 4 and 6. Rows 0 and 2 hold cards, with a 12 px gap row between them.
            for (int i = 0; i < 4; i++)
            {
                kpiGrid.ColumnDefinitions.Add(new ColumnDefinition());
                if (i < 3) kpiGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            }
            kpiGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            kpiGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(12) });
            kpiGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Tile 0: Tx Rate
            kpiGrid.Children.Add(CreateLiveKpiCard("TRANSMISSION RATE", out anRateKpi, "60.0 HZ", "TARGET: 60 HZ", 0, 0));
            // Tile 1: Latency
            kpiGrid.Children.Add(CreateLiveKpiCard("PIPELINE LATENCY", out anLatencyKpi, "4.2 MS", "SUB-8MS LOW LATENCY", 2, 0));
            // Tile 2: Drops
            kpiGrid.Children.Add(CreateLiveKpiCard("PACKET DROPS", out anLossKpi, "0 DROPS", "100% RELIABILITY", 4, 0));
            // Tile 3: Mag
            kpiGrid.Children.Add(CreateLiveKpiCard("MAGNETOMETER ACCURACY", out anMagKpi, "HIGH (3)", "FUSED 9DOF IMU", 6, 0));

            // KPI Row 2
            // Tile 4: FPS
            kpiGrid.Children.Add(CreateLiveKpiCard("SCREEN MIRROR FPS", out anFpsKpi, "60 FPS", "SCRCPY ADB H.264", 0, 2));
            // Tile 5: Gyro Peak
            kpiGrid.Children.Add(CreateLiveKpiCard("PEAK GYRO VELOCITY", out anPeakGyroKpi, "0.00 RAD/S", "ROTATIONAL DYNAMICS", 2, 2));
            // Tile 6: Accel Mag
            kpiGrid.Children.Add(CreateLiveKpiCard("ACCELERATION MAGNITUDE", out anAccelMagKpi, "0.00 M/S²", "LINEAR MOTION VECTOR", 4, 2));
            // Tile 7: Uptime
            kpiGrid.Children.Add(CreateLiveKpiCard("SESSION UPTIME", out anUptimeKpi, "00:00", "ACTIVE TELEMETRY LINK", 6, 2));

            content.Children.Add(kpiGrid);

            // Sparklines Row
            var sparkGrid = new Grid { Margin = new Thickness(0, 0, 0, 18) };
            sparkGrid.ColumnDefinitions.Add(new ColumnDefinition());
            sparkGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            sparkGrid.ColumnDefinitions.Add(new ColumnDefinition());
            sparkGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            sparkGrid.ColumnDefinitions.Add(new ColumnDefinition());

            // Spark 1: Gyro
            var gyroCard = Card(0); var gyroCol = Stack();
            gyroCol.Children.Add(SectionTitle("GYROSCOPE ANGULAR VELOCITY (RAD/S)"));
            gyroCol.Children.Add(new TextBlock { Text = "3-axis rotational velocity profile. Analyzes high-frequency user gesture curves.", FontSize = 10, Foreground = Brush(Aluminum400), Margin = new Thickness(0, 4, 0, 10) });
            // The analytics sparklines get one point per connected UI tick (every 100 ms) from
            // UpdateInterface and nothing while the link is down.
            anGyroSparkline = new Sparkline { LineColor = CanvasBone, Height = 56 };
            gyroCol.Children.Add(anGyroSparkline);
            gyroCard.Child = gyroCol;
            Grid.SetColumn(gyroCard, 0);
            sparkGrid.Children.Add(gyroCard);

            // Spark 2: Accel
            var accelCard = Card(0); var accelCol = Stack();
            accelCol.Children.Add(SectionTitle("LINEAR ACCELERATION VECTOR (M/S²)"));
            accelCol.Children.Add(new TextBlock { Text = "Gravity-compensated dynamic acceleration. Monitored for positional drift prediction.", FontSize = 10, Foreground = Brush(Aluminum400), Margin = new Thickness(0, 4, 0, 10) });
            anAccelSparkline = new Sparkline { LineColor = GreenLed, Height = 56 };
            accelCol.Children.Add(anAccelSparkline);
            accelCard.Child = accelCol;
            Grid.SetColumn(accelCard, 2);
            sparkGrid.Children.Add(accelCard);

            // Spark 3: Quat
            var quatCard = Card(0); var quatCol = Stack();
            quatCol.Children.Add(SectionTitle("QUATERNION FUSION STABILITY"));
            quatCol.Children.Add(new TextBlock { Text = "Orientation quaternion variance curve across pitch, yaw, and roll integration.", FontSize = 10, Foreground = Brush(Aluminum400), Margin = new Thickness(0, 4, 0, 10) });
            anQuatSparkline = new Sparkline { LineColor = RedSignal, Height = 56 };
            quatCol.Children.Add(anQuatSparkline);
            quatCard.Child = quatCol;
            Grid.SetColumn(quatCard, 4);
            sparkGrid.Children.Add(quatCard);

            content.Children.Add(sparkGrid);

            // Raw Telemetry protocol grid
            var rawCard = Card(0);
            var rawCol = Stack();
            rawCol.Children.Add(SectionTitle("LIVE RAW TELEMETRY DATA MATRIX"));
            var rawGrid = new Grid { Margin = new Thickness(0, 12, 0, 4) };
            // Six content columns with five 14 px gaps, so the cells sit in columns 0, 2, 4, 6, 8
            // and 10. Rows 0 and 2 hold cells, as in the KPI grid.
            for (int i = 0; i < 6; i++)
            {
                rawGrid.ColumnDefinitions.Add(new ColumnDefinition());
                if (i < 5) rawGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            }
            rawGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            rawGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(12) });
            rawGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Row 0 cells
            rawGrid.Children.Add(CreateTelemetryCell("CALIBRATED YAW", out rawYawVal, "000.0°", 0, 0));
            rawGrid.Children.Add(CreateTelemetryCell("PITCH", out rawPitchVal, "+0.0°", 2, 0));
            rawGrid.Children.Add(CreateTelemetryCell("ROLL", out rawRollVal, "+0.0°", 4, 0));
            rawGrid.Children.Add(CreateTelemetryCell("QUATERNION QW", out rawQwVal, "1.000", 6, 0));
            rawGrid.Children.Add(CreateTelemetryCell("QUATERNION QX", out rawQxVal, "0.000", 8, 0));
            rawGrid.Children.Add(CreateTelemetryCell("QUATERNION QY", out rawQyVal, "0.000", 10, 0));

            // Row 2 cells
            rawGrid.Children.Add(CreateTelemetryCell("GYRO MAGNITUDE", out rawGyroMagVal, "0.00 rad/s", 0, 2));
            rawGrid.Children.Add(CreateTelemetryCell("LINEAR ACCEL", out rawAccelMagVal, "0.00 m/s²", 2, 2));
            rawGrid.Children.Add(CreateTelemetryCell("MAGNETIC FIELD", out rawMagVal, "0.0 µT", 4, 2));
            rawGrid.Children.Add(CreateTelemetryCell("GRAVITY VECTOR", out rawGravVal, "9.81 m/s²", 6, 2));
            rawGrid.Children.Add(CreateTelemetryCell("PACKET SEQUENCE", out rawSeqVal, "#000000", 8, 2));
            rawGrid.Children.Add(CreateTelemetryCell("LINK TRANSPORT", out rawTransportVal, "USB ADB", 10, 2));

            rawCol.Children.Add(rawGrid);
            rawCard.Child = rawCol;
            content.Children.Add(rawCard);

            scroll.Content = content;
            Grid.SetRow(scroll, 1);
            root.Children.Add(scroll);

            return root;
        }

        /// <summary>
        /// Returns a card already positioned at (col, row) of the caller's grid; the caller still
        /// adds it. Only valueBlock is updated later; the title and subtitle stay fixed.
        /// </summary>
        private UIElement CreateLiveKpiCard(string title, out TextBlock valueBlock, string initialValue, string sub, int col, int row)
        {
            var card = new Border
            {
                Background = Brush(BgElevated), BorderBrush = Brush(BorderLow), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3), Padding = new Thickness(16, 14, 16, 14)
            };
            var stack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical };
            stack.Children.Add(Text(title, 9, Aluminum400, FontWeights.Bold));
            valueBlock = Text(initialValue, 20, Parchment100, FontWeights.Bold);
            valueBlock.Margin = new Thickness(0, 4, 0, 2);
            stack.Children.Add(valueBlock);
            stack.Children.Add(Text(sub, 9, StatusLed, FontWeights.Medium));
            card.Child = stack;
            Grid.SetColumn(card, col);
            Grid.SetRow(card, row);
            return card;
        }

        /// <summary>
        /// Same pattern as CreateLiveKpiCard, with smaller text and a lighter surface: a positioned
        /// cell whose value text block is handed back through the out parameter.
        /// </summary>
        private UIElement CreateTelemetryCell(string label, out TextBlock valueBlock, string initialValue, int col, int row)
        {
            var box = new Border
            {
                Background = Brush(BgSurfaceAlt), BorderBrush = Brush(BorderLow), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(2), Padding = new Thickness(10, 8, 10, 8)
            };
            var stack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical };
            stack.Children.Add(Text(label, 8, TextMuted, FontWeights.Bold));
            valueBlock = Text(initialValue, 13, Parchment100, FontWeights.SemiBold);
            valueBlock.Margin = new Thickness(0, 4, 0, 0);
            stack.Children.Add(valueBlock);
            box.Child = stack;
            Grid.SetColumn(box, col);
            Grid.SetRow(box, row);
            return box;
        }

        /// <summary>
        /// Reads one snapshot from EntitlementManager.GetEntitlementInfo. A null result shows only
        /// a sign-in message. Because the page is a snapshot, SelectNavTab and
        /// OnEntitlementsChanged rebuild it rather than update it in place.
        /// </summary>
        private UIElement BuildAccountView()
        {
            var root = new Grid { Margin = new Thickness(28, 20, 28, 24) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // Header
            var headerGrid = new Grid { Margin = new Thickness(0, 0, 0, 18) };
            var hLeft = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical };
            hLeft.Children.Add(Text("ACCOUNT & LICENSE MANAGEMENT", 14, Parchment100, FontWeights.Bold));
            hLeft.Children.Add(Text("License tier, pairing access codes, device entitlements, and active sessions", 11, Aluminum400, FontWeights.Normal));
            headerGrid.Children.Add(hLeft);
            root.Children.Add(headerGrid);

            var entitlement = EntitlementManager.GetEntitlementInfo();
            if (entitlement == null)
            {
                var notSigned = Card(0);
                notSigned.Child = Text("Not signed in. Please sign in or restart the app.", 12, TextMuted, FontWeights.Normal);
                Grid.SetRow(notSigned, 1);
                root.Children.Add(notSigned);
                return root;
            }

            // A case-insensitive match of Plan against "pro" decides the tier. Any other plan
            // string, including one that differs only by extra spaces, is treated as free.
            bool isPro = entitlement.Plan.Equals("pro", StringComparison.OrdinalIgnoreCase);

            var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical };

            // Account Status Row (User Profile + Entitlements)
            var row1 = new Grid { Margin = new Thickness(0, 0, 0, 18) };
            row1.ColumnDefinitions.Add(new ColumnDefinition());
            row1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
            row1.ColumnDefinitions.Add(new ColumnDefinition());

            // A. User Profile Card
            var profileCard = Card(0);
            var profileStack = Stack();
            profileStack.Children.Add(SectionTitle("USER PROFILE"));
            var pInner = new Grid { Margin = new Thickness(0, 14, 0, 0) };
            pInner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            pInner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            pInner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Icon logo
            var iconBorder = new Border
            {
                Width = 44, Height = 44, Background = Brush(BgSurfaceAlt),
                BorderBrush = Brush(BorderMid), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4), Margin = new Thickness(0, 0, 14, 0),
                Child = CreateGeometricCubeLogo()
            };
            Grid.SetColumn(iconBorder, 0);
            pInner.Children.Add(iconBorder);

            // Name and device code
            var pNameStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            // Fallback chain: DisplayName, then "Device " followed by CodeMask, then "Studio
            // User". Whitespace-only strings count as empty, so an empty name with a non-empty
            // mask produces the Device form.
            string displayUser = string.IsNullOrWhiteSpace(entitlement.DisplayName) ? 
                               (!string.IsNullOrWhiteSpace(entitlement.CodeMask) ? "Device " + entitlement.CodeMask : "Studio User") : entitlement.DisplayName;
            pNameStack.Children.Add(Text(displayUser, 17, TextMain, FontWeights.Bold));
            pNameStack.Children.Add(Text("PAIRED HARDWARE DEVICE", 9, TextMuted, FontWeights.SemiBold));
            Grid.SetColumn(pNameStack, 1);
            pInner.Children.Add(pNameStack);

            // Pro Tier Badge
            var badge = Text(isPro ? "PRO LIFETIME" : "FREE TIER", 9, isPro ? Config.Ink950 : TextMain, FontWeights.Bold);
            // The Pro badge uses a light background with dark text, and the free badge a dark
            // surface with light text.
            badge.Background = Brush(isPro ? CanvasBone : BgSurfaceAlt);
            badge.Padding = new Thickness(10, 5, 10, 5);
            badge.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(badge, 2);
            pInner.Children.Add(badge);

            profileStack.Children.Add(pInner);
            profileStack.Children.Add(SpacerAccount(16));

            // Access code & sync timestamps
            var codeGrid = new Grid();
            codeGrid.ColumnDefinitions.Add(new ColumnDefinition());
            codeGrid.ColumnDefinitions.Add(new ColumnDefinition());

            var codeCol = Stack();
            codeCol.Children.Add(Text("DEVICE ACCESS CODE", 8, TextMuted, FontWeights.Bold));
            codeCol.Children.Add(Text(entitlement.CodeMask, 14, Parchment100, FontWeights.Bold));
            Grid.SetColumn(codeCol, 0);
            codeGrid.Children.Add(codeCol);

            var lastCheckedCol = Stack();
            lastCheckedCol.Children.Add(Text("LAST VERIFIED", 8, TextMuted, FontWeights.Bold));
            string syncLabel = entitlement.IsOfflineCached ? " (Offline Cached)" : " (Live Sync)";
            // CachedAt is converted to local time before formatting, and the suffix shows whether
            // the data came from the offline cache or from a live sync.
            lastCheckedCol.Children.Add(Text(entitlement.CachedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm") + syncLabel, 11, Aluminum400, FontWeights.Normal));
            Grid.SetColumn(lastCheckedCol, 1);
            codeGrid.Children.Add(lastCheckedCol);

            profileStack.Children.Add(codeGrid);
            profileCard.Child = profileStack;
            Grid.SetColumn(profileCard, 0);
            row1.Children.Add(profileCard);

            // B. Active License Entitlements Card
            var planCard = Card(0);
            var planStack = Stack();
            planStack.Children.Add(SectionTitle(isPro ? "PRO LICENSE ENTITLEMENTS" : "GET PRO ACCESS"));
            
            if (!isPro)
            {
                planStack.Children.Add(new TextBlock
                {
                    Text = "Upgrade to ZenraTix Pro to unlock 16:9 cinematic mode, all chroma backdrops, OBS standalone popups, side drift movement, scale zooming, and Wi-Fi streaming.",
                    FontSize = 11, Foreground = Brush(TextMuted), TextWrapping = TextWrapping.Wrap, LineHeight = 16,
                    Margin = new Thickness(0, 10, 0, 0)
                });
                // Only free accounts see this button; it opens a modal upgrade dialog owned by
                // this window.
                var upgradeBtn = ActionButton("💳  Get Pro — ₾10 Lifetime", true);
                upgradeBtn.Height = 40;
                upgradeBtn.Margin = new Thickness(0, 14, 0, 0);
                upgradeBtn.Click += (_, _) =>
                {
                    var dlg = new UpgradeDialog("ZenraTix Pro") { Owner = this };
                    dlg.ShowDialog();
                };
                planStack.Children.Add(upgradeBtn);
            }
            else
            {
                var entitlementsList = new Grid { Margin = new Thickness(0, 10, 0, 0) };
                entitlementsList.ColumnDefinitions.Add(new ColumnDefinition());
                entitlementsList.ColumnDefinitions.Add(new ColumnDefinition());

                var leftChecks = new StackPanel();
                leftChecks.Children.Add(MakeProCheck("Chroma Green & Blue Backdrops"));
                leftChecks.Children.Add(MakeProCheck("9:16 & 16:9 Cinema Aspect Ratios"));
                leftChecks.Children.Add(MakeProCheck("OBS Standalone Popup Window"));
                leftChecks.Children.Add(MakeProCheck("Lifetime Commercial License"));
                Grid.SetColumn(leftChecks, 0);
                entitlementsList.Children.Add(leftChecks);

                var rightChecks = new StackPanel();
                rightChecks.Children.Add(MakeProCheck("Side Movement (6DOF Drift)"));
                rightChecks.Children.Add(MakeProCheck("Scale Slider (40% - 250%)"));
                rightChecks.Children.Add(MakeProCheck("Wi-Fi UDP Streaming Mode"));
                rightChecks.Children.Add(MakeProCheck("Priority Pipeline Updates"));
                Grid.SetColumn(rightChecks, 1);
                entitlementsList.Children.Add(rightChecks);

                planStack.Children.Add(entitlementsList);
            }

            planCard.Child = planStack;
            Grid.SetColumn(planCard, 2);
            row1.Children.Add(planCard);

            content.Children.Add(row1);

            // C. Companion Android & Hardware Setup block
            var companionCard = Card(0);
            companionCard.Margin = new Thickness(0, 0, 0, 18);
            var companionStack = Stack();
            companionStack.Children.Add(SectionTitle("ANDROID COMPANION & HARDWARE SETUP"));
            companionStack.Children.Add(new TextBlock
            {
                Text = "Deploy the ZenraTix sensor companion APK to your Android device over USB. Automatically configures the ADB high-frequency motion tunnel, runtime permissions, and launches the app.",
                FontSize = 11, Foreground = Brush(Aluminum400), TextWrapping = TextWrapping.Wrap, LineHeight = 16, Margin = new Thickness(0, 8, 0, 12)
            });

            var adbBtnStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            var setupBtn = ActionButton("📱  Set Up Android Phone over USB", true);
            setupBtn.Height = 38; setupBtn.Padding = new Thickness(16, 0, 16, 0); setupBtn.Margin = new Thickness(0, 0, 12, 0);
            setupBtn.Click += (_, _) => LaunchPhoneSetupHelper();
            adbBtnStack.Children.Add(setupBtn);

            var apkFolderBtn = ActionButton("📁  Open APK Folder", false);
            apkFolderBtn.Height = 38; apkFolderBtn.Padding = new Thickness(14, 0, 14, 0);
            apkFolderBtn.Click += (_, _) => OpenCompanionApkFolder();
            adbBtnStack.Children.Add(apkFolderBtn);

            companionStack.Children.Add(adbBtnStack);
            companionCard.Child = companionStack;
            content.Children.Add(companionCard);

            // D. Regenerate Code & Session Signout block
            var row2 = new Grid { Margin = new Thickness(0, 0, 0, 18) };
            row2.ColumnDefinitions.Add(new ColumnDefinition());
            row2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
            row2.ColumnDefinitions.Add(new ColumnDefinition());

            // Regenerate Card
            var regenCard = Card(0);
            var regenStack = Stack();
            regenStack.Children.Add(SectionTitle("ACCESS CODE SECURITY"));
            regenStack.Children.Add(new TextBlock
            {
                Text = "Regenerating your access code immediately revokes current pairings and signs out all active sessions.",
                FontSize = 10, Foreground = Brush(TextMuted), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0)
            });
            var regenStatus = Text("", 11, GreenLed, FontWeights.SemiBold);
            regenStatus.Margin = new Thickness(0, 6, 0, 0);
            regenStatus.TextWrapping = TextWrapping.Wrap;
            regenStack.Children.Add(regenStatus);
            var regenBtn = ActionButton("🔄  Regenerate Access Code", false);
            regenBtn.Height = 36; regenBtn.Margin = new Thickness(0, 8, 0, 0);
            // Disables the button for the duration of the call and re-enables it on every path.
            // The new code and token are shown in a modal dialog, and the success text appears
            // only after that dialog is closed. Any exception from the call or the dialog becomes
            // the status text.
            regenBtn.Click += async (_, _) =>
            {
                regenBtn.IsEnabled = false; regenStatus.Text = "Generating new code…";
                // Without a stored session the server is not contacted; the status shows the error
                // and the button is enabled again.
                if (!SessionStore.TryLoad(out var sd) || sd == null) { regenStatus.Text = "Error: no active session."; regenBtn.IsEnabled = true; return; }
                try
                {
                    var result = await AuthClient.RegenerateCodeAsync(sd.SessionToken);
                    var dlg = new RegenerateCodeDialog(result.NewAccessCode, result.NewSessionToken) { Owner = this };
                    dlg.ShowDialog();
                    regenStatus.Text = "✓ Code regenerated successfully.";
                    regenBtn.IsEnabled = true;
                }
                catch (Exception ex)
                {
                    regenStatus.Text = ex.Message;
                    regenBtn.IsEnabled = true;
                }
            };
            regenStack.Children.Add(regenBtn);
            regenCard.Child = regenStack;
            Grid.SetColumn(regenCard, 0);
            row2.Children.Add(regenCard);

            // Sign Out Card
            var signOutCard = Card(0);
            var signOutStack = Stack();
            signOutStack.Children.Add(SectionTitle("SESSION CONTROL"));
            signOutStack.Children.Add(new TextBlock
            {
                Text = "Sign out from this workstation. You will need your WELREREN access code to sign back in.",
                FontSize = 10, Foreground = Brush(TextMuted), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0)
            });
            var signOutBtn = ActionButton("Sign Out", false);
            signOutBtn.Height = 36; signOutBtn.Margin = new Thickness(0, 12, 0, 0);
            // Server logout is attempted only when a stored session exists. After that, the local
            // session is cleared, the AuthWindow is made the application's main window and shown,
            // and only then does this window close, so one window is always open.
            signOutBtn.Click += async (_, _) =>
            {
                signOutBtn.IsEnabled = false;
                if (SessionStore.TryLoad(out var sd) && sd != null)
                {
                    // A failed server logout is ignored, so the local sign-out always goes ahead.
                    try { await AuthClient.LogoutAsync(sd.SessionToken); } catch { }
                }
                EntitlementManager.ClearSession();
                var authWin = new AuthWindow();
                Application.Current.MainWindow = authWin;
                authWin.Show();
                Close();
            };
            signOutStack.Children.Add(signOutBtn);
            signOutCard.Child = signOutStack;
            Grid.SetColumn(signOutCard, 2);
            row2.Children.Add(signOutCard);

            content.Children.Add(row2);

            scroll.Content = content;
            Grid.SetRow(scroll, 1);
            root.Children.Add(scroll);

            return root;
        }

        /// <summary>
        /// Tries three script locations in order: beside the app, two levels up under installer,
        /// and under Program Files. It runs the first one that exists in a visible PowerShell
        /// window that stays open afterwards, with the script's folder as working directory.
        /// -ExecutionPolicy Bypass lets the script run regardless of the machine's script policy.
        /// </summary>
        private void LaunchPhoneSetupHelper()
        {
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string[] candidates = new[] {
                    System.IO.Path.Combine(baseDir, "android", "install-phone.ps1"),
                    System.IO.Path.Combine(baseDir, "..", "..", "installer", "install-phone.ps1"),
                    System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ZenraTix", "android", "install-phone.ps1")
                };
                // FirstOrDefault follows the array order, so an installed copy beside the app is
                // preferred over a development or Program Files copy.
                string? ps1Path = candidates.FirstOrDefault(System.IO.File.Exists);
                if (ps1Path != null)
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = "powershell.exe",
                        Arguments = "-NoProfile -ExecutionPolicy Bypass -NoExit -File \"" + ps1Path + "\"",
                        UseShellExecute = true,
                        WorkingDirectory = System.IO.Path.GetDirectoryName(ps1Path)
                    };
                    Process.Start(psi);
                }
                else
                {
                    MessageBox.Show("The phone setup helper script (install-phone.ps1) was not found. Please verify the installation.", "ZenraTix", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not launch phone setup helper:\n\n" + ex.Message, "ZenraTix", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The candidates mix files and folders and are tried in order; the first that exists as
        /// either one is used. If none exists a warning is shown, and any start failure shows its
        /// message.
        /// </summary>
        private void OpenCompanionApkFolder()
        {
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string[] candidates = new[] {
                    System.IO.Path.Combine(baseDir, "android", "ZenraTix-Android.apk"),
                    System.IO.Path.Combine(baseDir, "android"),
                    System.IO.Path.Combine(baseDir, "..", "..", "desktop", "bin", "android", "ZenraTix-Android.apk"),
                    System.IO.Path.Combine(baseDir, "..", "..", "android", "app", "build", "outputs", "apk", "debug", "app-debug.apk"),
                    System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ZenraTix", "android", "ZenraTix-Android.apk"),
                    System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ZenraTix", "android")
                };
                
                string? targetPath = candidates.FirstOrDefault(c => System.IO.File.Exists(c) || System.IO.Directory.Exists(c));
                if (targetPath != null)
                {
                    if (System.IO.File.Exists(targetPath))
                    {
                        // For a file, explorer's /select option opens the containing folder with
                        // that file highlighted. For a folder, the folder itself is opened.
                        Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + targetPath + "\"") { UseShellExecute = true });
                    }
                    else
                    {
                        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + targetPath + "\"") { UseShellExecute = true });
                    }
                }
                else
                {
                    MessageBox.Show("Companion Android APK was not found.", "ZenraTix", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not open APK folder:\n\n" + ex.Message, "ZenraTix", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// A green check-mark line used only by the Pro entitlement list.
        /// </summary>
        private static TextBlock MakeProCheck(string text)
        {
            var tb = Text("✓  " + text, 11, GreenLed, FontWeights.Normal);
            tb.Margin = new Thickness(0, 3, 0, 3);
            return tb;
        }

        /// <summary>
        /// Active tabs get the main text colour and a red underline; inactive ones get muted text
        /// and a transparent underline, which keeps its height so the layout does not shift.
        /// </summary>
        private static void UpdateNavTabVisual(Button btn, Border underline, bool active)
        {
            if (btn == null || underline == null) return;
            btn.Foreground = Brush(active ? TextMain : TextMuted);
            underline.Background = active ? Brush(RedSignal) : System.Windows.Media.Brushes.Transparent;
        }

        /// <summary>
        /// Loads app.ico from the folder of the executing assembly and returns its widest frame.
        /// OnLoad caching reads the file in full while decoding. A missing file, an icon with no
        /// frames or any exception falls through to the drawn cube.
        /// </summary>
        internal static System.Windows.Media.ImageSource CreateAppIconSource()
        {
            try
            {
                string? dir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                if (!string.IsNullOrEmpty(dir))
                {
                    string icoPath = System.IO.Path.Combine(dir, "app.ico");
                    if (File.Exists(icoPath))
                    {
                        var decoder = new System.Windows.Media.Imaging.IconBitmapDecoder(new Uri(icoPath, UriKind.Absolute), System.Windows.Media.Imaging.BitmapCreateOptions.None, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                        if (decoder.Frames != null && decoder.Frames.Count > 0)
                        {
                            // Keeps the first frame unless a later one is strictly wider. For
                            // example, frames 16, 48 and 256 px wide end on 256; with two frames
                            // of equal width, the earlier one wins.
                            var bestFrame = decoder.Frames[0];
                            for (int i = 1; i < decoder.Frames.Count; i++)
                            {
                                if (decoder.Frames[i].PixelWidth > bestFrame.PixelWidth)
                                    bestFrame = decoder.Frames[i];
                            }
                            return bestFrame;
                        }
                    }
                }
            }
            catch { }

            // Fallback to vector WELREREN cube logo icon
            var cubeDrawing = CreateCubeDrawingGroup(1.2);
            return new System.Windows.Media.DrawingImage(cubeDrawing);
        }

        /// <summary>
        /// Draws in a 24-unit space: a hexagon outline through six points, plus three spokes from
        /// the centre (11, 11) to the top, lower-right and lower-left corners. The pen, the
        /// geometry and the group are frozen, so the result is read-only and can be shared by
        /// several images.
        /// </summary>
        private static System.Windows.Media.DrawingGroup CreateCubeDrawingGroup(double strokeThickness)
        {
            // WELREREN Cube Logo coordinates relative to a 24x24 grid
            var pTop = new Point(11, 2);
            var pRight = new Point(20, 7);
            var pBottomRight = new Point(20, 15);
            var pBottom = new Point(11, 20);
            var pBottomLeft = new Point(2, 15);
            var pTopLeft = new Point(2, 7);
            var pCenter = new Point(11, 11);

            var pen = new Pen(Brush(TextLight), strokeThickness);
            pen.Freeze();

            var drawingGroup = new System.Windows.Media.DrawingGroup();
            using (var dc = drawingGroup.Open())
            {
                // Draw hexagon outer border
                var hexGeom = new System.Windows.Media.StreamGeometry();
                using (var gc = hexGeom.Open())
                {
                    // isFilled is true, but DrawGeometry gets a null brush, so only the outline is
                    // painted. isClosed adds the sixth edge back to the top point.
                    gc.BeginFigure(pTop, isFilled: true, isClosed: true);
                    gc.LineTo(pRight, true, false);
                    gc.LineTo(pBottomRight, true, false);
                    gc.LineTo(pBottom, true, false);
                    gc.LineTo(pBottomLeft, true, false);
                    gc.LineTo(pTopLeft, true, false);
                }
                hexGeom.Freeze();
                dc.DrawGeometry(null, pen, hexGeom);

                // Draw 3 internal lines
                dc.DrawLine(pen, pCenter, pTop);
                dc.DrawLine(pen, pCenter, pBottomRight);
                dc.DrawLine(pen, pCenter, pBottomLeft);
            }
            drawingGroup.Freeze();
            return drawingGroup;
        }

        /// <summary>
        /// Wraps a new cube drawing in a 22 px Image for the title bar and the account page.
        /// </summary>
        internal static FrameworkElement CreateGeometricCubeLogo()
        {
            var img = new Image
            {
                Source = new System.Windows.Media.DrawingImage(CreateCubeDrawingGroup(1.2)),
                Width = 22, Height = 22
            };
            return img;
        }

        /// <summary>
        /// Transparent, flat title-bar button. The click handler is passed in, so the same helper
        /// serves minimise, maximise and close.
        /// </summary>
        private static Button CreateWindowButton(string text, RoutedEventHandler onClick)
        {
            var btn = new Button
            {
                Content = text, Width = 36, Height = 32, Background = System.Windows.Media.Brushes.Transparent, Foreground = Brush(TextMuted),
                BorderThickness = new Thickness(0), FontSize = 13, Cursor = Cursors.Hand, Margin = new Thickness(2, 0, 0, 0)
            };
            ApplyFlatButtonTemplate(btn, new CornerRadius(0));
            btn.Click += onClick;
            return btn;
        }

        /// <summary>
        /// Rows: a header, a 16 px gap and a star-sized stage. The stage container fills its row
        /// and clips, while the frame inside it is sized by UpdateStageAspect. Inside the frame,
        /// one grid layers the scene, the crop marks, the aspect badge and the tool buttons, with
        /// later children drawn on top.
        /// </summary>
        private UIElement BuildStageWorkspace()
        {
            stageWorkspaceGrid = new Grid { Margin = new Thickness(28, 20, 28, 20) };
            var root = stageWorkspaceGrid;
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(16) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var header = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var titleText = new TextBlock { Text = "LIVE STUDIO", FontSize = 17, FontWeight = FontWeights.Medium, Foreground = Brush(TextMain), Margin = new Thickness(0, 0, 16, 0) };
            header.Children.Add(titleText);

            inlineStatusLed = new Ellipse
            {
                Width = 6, Height = 6, Fill = Brush(RedSignal), Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center
            };
            header.Children.Add(inlineStatusLed);

            inlineStatusText = new TextBlock
            {
                Text = "MOTION LINK / DISCONNECTED", FontSize = 11, FontWeight = FontWeights.Normal,
                Foreground = Brush(TextMuted), VerticalAlignment = VerticalAlignment.Center
            };
            header.Children.Add(inlineStatusText);

            Grid.SetRow(header, 0);
            root.Children.Add(header);

            stageContainer = new Grid { Background = Brush(BgApp), ClipToBounds = true };
            // Every resize of the container refits the frame, so the aspect stays correct as the
            // window or the columns change size.
            stageContainer.SizeChanged += (_, _) => UpdateStageAspect();

            stageFrame = new Border
            {
                CornerRadius = new CornerRadius(3), BorderBrush = Brush(BorderLow), BorderThickness = new Thickness(1),
                Background = Brush(CanvasBone), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                ClipToBounds = true
            };

            var frameInner = new Grid();
            // The scene is the same element instance for the whole life of the window; it is
            // placed here once and never re-parented.
            frameInner.Children.Add(scene);
            AddCornerCropMarks(frameInner);

            var aspectBadgeWrap = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(16, 16, 0, 0), BorderBrush = Brush(BorderLow), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(2),
                Background = Brush(Color.FromArgb(180, 247, 244, 234)), Padding = new Thickness(10, 4, 10, 4)
            };
            stageAspectBadge = new TextBlock { Text = "9:16", FontSize = 11, FontWeight = FontWeights.Medium, Foreground = Brush(BgApp) };
            aspectBadgeWrap.Child = stageAspectBadge;
            frameInner.Children.Add(aspectBadgeWrap);

            // Top Right Recentering and Zoom Buttons
            var canvasToolsStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 14, 16, 0) };
            // ModelScale is a fraction, so multiplying by 115 asks for 15% more as a percentage.
            // At 1.0 this requests 115; at 2.4 it requests 276, which SetPhoneScale clamps to 250.
            canvasToolsStack.Children.Add(CreateCanvasToolBtn("⊕", "Zoom In", (_, _) => SetPhoneScale(scene.ModelScale * 115)));
            // Asks for 85% of the current scale. For example, 0.5 requests 42.5, and the next
            // click at 0.425 requests 36.1, which is clamped to 40.
            canvasToolsStack.Children.Add(CreateCanvasToolBtn("⊖", "Zoom Out", (_, _) => SetPhoneScale(scene.ModelScale * 85)));
            canvasToolsStack.Children.Add(CreateCanvasToolBtn("⟲", "Reset View [SPACE]", (_, _) => scene.Recenter(true)));
            // Kept in a field because Toggle3DStageFullscreen changes its icon and tooltip on
            // entering and leaving focus mode.
            stageFullscreenBtn = CreateCanvasToolBtn("⛶", "3D Focus Mode [F11 / ESC]", (_, _) => Toggle3DStageFullscreen());
            canvasToolsStack.Children.Add(stageFullscreenBtn);
            frameInner.Children.Add(canvasToolsStack);

            stageFrame.Child = frameInner;
            stageContainer.Children.Add(stageFrame);
            Grid.SetRow(stageContainer, 2);
            root.Children.Add(stageContainer);

            return root;
        }

        private static Button CreateCanvasToolBtn(string icon, string tooltip, RoutedEventHandler onClick)
        {
            var btn = new Button
            {
                Content = icon, ToolTip = tooltip, Width = 28, Height = 28, Margin = new Thickness(4, 0, 0, 0),
                Background = System.Windows.Media.Brushes.Transparent, Foreground = Brush(Config.Ink950), BorderThickness = new Thickness(0), FontSize = 14, Cursor = Cursors.Hand
            };
            ApplyFlatButtonTemplate(btn, new CornerRadius(2));
            btn.Click += onClick;
            return btn;
        }

        /// <summary>
        /// Four 14 px canvases, each anchored 10 px in from a corner, with two lines forming an L
        /// that opens toward the centre. Hit testing is off, so the marks never take clicks from
        /// the scene underneath.
        /// </summary>
        private static void AddCornerCropMarks(Grid grid)
        {
            // High-precision crop marks
            double markLength = 14;
            double thickness = 1.2;
            var markBrush = Brush(Color.FromArgb(140, 52, 55, 48)); // Slate color semi-transparent

            // Top-Left
            var tlMarks = new Canvas { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(10, 10, 0, 0), Width = markLength, Height = markLength, IsHitTestVisible = false };
            // markBrush is already a SolidColorBrush, so the Brush(Brush) overload returns it
            // unchanged.
            tlMarks.Children.Add(new Line { X1 = 0, Y1 = 0, X2 = markLength, Y2 = 0, Stroke = Brush(markBrush), StrokeThickness = thickness });
            tlMarks.Children.Add(new Line { X1 = 0, Y1 = 0, X2 = 0, Y2 = markLength, Stroke = Brush(markBrush), StrokeThickness = thickness });
            grid.Children.Add(tlMarks);

            // Top-Right
            var trMarks = new Canvas { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 10, 10, 0), Width = markLength, Height = markLength, IsHitTestVisible = false };
            trMarks.Children.Add(new Line { X1 = 0, Y1 = 0, X2 = markLength, Y2 = 0, Stroke = Brush(markBrush), StrokeThickness = thickness });
            trMarks.Children.Add(new Line { X1 = markLength, Y1 = 0, X2 = markLength, Y2 = markLength, Stroke = Brush(markBrush), StrokeThickness = thickness });
            grid.Children.Add(trMarks);

            // Bottom-Left
            var blMarks = new Canvas { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(10, 0, 0, 10), Width = markLength, Height = markLength, IsHitTestVisible = false };
            blMarks.Children.Add(new Line { X1 = 0, Y1 = markLength, X2 = markLength, Y2 = markLength, Stroke = Brush(markBrush), StrokeThickness = thickness });
            blMarks.Children.Add(new Line { X1 = 0, Y1 = 0, X2 = 0, Y2 = markLength, Stroke = Brush(markBrush), StrokeThickness = thickness });
            grid.Children.Add(blMarks);

            // Bottom-Right
            var brMarks = new Canvas { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 10, 10), Width = markLength, Height = markLength, IsHitTestVisible = false };
            brMarks.Children.Add(new Line { X1 = 0, Y1 = markLength, X2 = markLength, Y2 = markLength, Stroke = Brush(markBrush), StrokeThickness = thickness });
            brMarks.Children.Add(new Line { X1 = markLength, Y1 = 0, X2 = markLength, Y2 = markLength, Stroke = Brush(markBrush), StrokeThickness = thickness });
            grid.Children.Add(brMarks);
        }

        /// <summary>
        /// Fits the frame into the container less 16 px in each direction. It returns without
        /// changes while either dimension is 10 px or less, as before the first layout pass. Each
        /// mode also updates the badge text.
        /// </summary>
        private void UpdateStageAspect()
        {
            if (stageContainer == null || stageFrame == null) return;
            double availableWidth = stageContainer.ActualWidth - 16;
            double availableHeight = stageContainer.ActualHeight - 16;
            if (availableWidth <= 10 || availableHeight <= 10) return;

            if (currentAspect == AspectRatioMode.Ratio9_16)
            {
                // Tries full height first. With 800 × 600 available, the width is 337.5, which
                // fits, so the frame is 337.5 × 600. With 300 × 600, 337.5 is too wide, so the
                // width becomes 300 and the height 533.3.
                double width = availableHeight * (9.0 / 16.0);
                if (width > availableWidth)
                {
                    width = availableWidth;
                    stageFrame.Width = width;
                    stageFrame.Height = width * (16.0 / 9.0);
                }
                else
                {
                    stageFrame.Width = width;
                    stageFrame.Height = availableHeight;
                }
                stageAspectBadge!.Text = "9:16";
            }
            else if (currentAspect == AspectRatioMode.Ratio16_9)
            {
                // Tries full width first. With 800 × 600 available, the height is 450, which fits,
                // so the frame is 800 × 450. With 1000 × 400, 562.5 is too tall, so the height
                // becomes 400 and the width 711.1.
                double width = availableWidth * (9.0 / 16.0);
                if (width > availableHeight)
                {
                    stageFrame.Height = availableHeight;
                    stageFrame.Width = availableHeight * (16.0 / 9.0);
                }
                else
                {
                    stageFrame.Width = availableWidth;
                    stageFrame.Height = width;
                }
                stageAspectBadge!.Text = "16:9";
            }
            else
            {
                // NaN clears the explicit size, so the frame stretches to fill the container.
                stageFrame.Width = double.NaN;
                stageFrame.Height = double.NaN;
                stageFrame.HorizontalAlignment = HorizontalAlignment.Stretch;
                stageFrame.VerticalAlignment = VerticalAlignment.Stretch;
                stageAspectBadge!.Text = "FULL";
            }
        }

        /// <summary>
        /// Stores the mode, restyles the segment buttons, refits the frame and passes the mode on
        /// to a loaded popup.
        /// </summary>
        private void SetAspectMode(AspectRatioMode mode)
        {
            currentAspect = mode;
            UpdateAspectButtons();
            UpdateStageAspect();

            if (popupWindow != null && popupWindow.IsLoaded)
            {
                popupWindow.SetAspectMode(mode);
            }
        }

        /// <summary>
        /// Entering saves the aspect, collapses the top bar, bottom strip, divider and inspector to
        /// zero, removes the stage margin and forces Full. Leaving restores the literal sizes from
        /// BuildInterface and the saved aspect. The window state is not changed, so the stage fills
        /// whatever size the window currently has. Focus mode is entered only from the Studio page.
        /// </summary>
        private void Toggle3DStageFullscreen()
        {
            if (!is3DStageFullscreen && currentNav != MainNavTab.Studio) return;
            if (!is3DStageFullscreen)
            {
                // Enter fullscreen mode
                is3DStageFullscreen = true;
                // Saved before currentAspect is overwritten with Full below; exiting reads it
                // back.
                aspectBeforeFullscreen = currentAspect;

                if (topRowDef != null) topRowDef.Height = new GridLength(0);
                if (bottomRowDef != null) bottomRowDef.Height = new GridLength(0);
                if (inspectorColDef != null) inspectorColDef.Width = new GridLength(0);
                if (dividerColDef != null) dividerColDef.Width = new GridLength(0);

                if (stageWorkspaceGrid != null)
                    stageWorkspaceGrid.Margin = new Thickness(0);

                currentAspect = AspectRatioMode.Full;
                UpdateAspectButtons();
                UpdateStageAspect();

                if (stageFullscreenBtn != null)
                {
                    stageFullscreenBtn.Content = "✕";
                    stageFullscreenBtn.ToolTip = "Exit 3D Focus Mode [ESC / F11]";
                }

                scene.ShowSyncFeedback("⛶  3D FOCUS MODE (ESC TO EXIT)");
            }
            else
            {
                // Exit fullscreen mode
                is3DStageFullscreen = false;

                // These values must match the sizes set in BuildInterface, or leaving focus mode
                // would change the layout.
                if (topRowDef != null) topRowDef.Height = new GridLength(68);
                if (bottomRowDef != null) bottomRowDef.Height = new GridLength(currentNav == MainNavTab.Studio ? 88 : 0);
                if (inspectorColDef != null) inspectorColDef.Width = new GridLength(420);
                if (dividerColDef != null) dividerColDef.Width = new GridLength(1);

                if (stageWorkspaceGrid != null)
                    stageWorkspaceGrid.Margin = new Thickness(28, 20, 28, 20);

                currentAspect = aspectBeforeFullscreen;
                UpdateAspectButtons();
                UpdateStageAspect();

                if (stageFullscreenBtn != null)
                {
                    stageFullscreenBtn.Content = "⛶";
                    stageFullscreenBtn.ToolTip = "3D Focus Mode [F11 / ESC]";
                }

                scene.ShowSyncFeedback("✕  EXITED 3D FOCUS MODE");
            }
        }

        /// <summary>
        /// A fixed 56 px header above a scrolling body. Both tab panels are built here up front,
        /// and switching tabs only swaps the scroll viewer's content, so the Stats readouts exist
        /// and are updated even while hidden.
        /// </summary>
        private UIElement BuildInspector()
        {
            var card = new Grid { Background = Brush(BgInspector) };
            card.RowDefinitions.Add(new RowDefinition { Height = new GridLength(56) });
            card.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // Inspector header: "CONTROL" label on left + Tabs on right
            var headerGrid = new Grid();
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // CONTROL title
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // Spacer
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // Tabs

            var controlText = new TextBlock
            {
                Text = "CONTROL", FontSize = 13, FontWeight = FontWeights.Medium, Foreground = Brush(TextLight), VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(controlText, 0);
            headerGrid.Children.Add(controlText);

            var tabsStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Stretch };
            tabsStack.Children.Add(CreateInspectorTab("Studio", SidebarTab.Studio, out tabStudioBtn, out tabStudioUnderline, isActive: true));
            tabsStack.Children.Add(CreateInspectorTab("Stats", SidebarTab.Stats, out tabStatsBtn, out tabStatsUnderline, isActive: false));
            Grid.SetColumn(tabsStack, 2);
            headerGrid.Children.Add(tabsStack);

            var headerBorder = new Border
            {
                Padding = new Thickness(24, 0, 24, 0),
                Background = Brush(BgInspector),
                Child = headerGrid
            };
            Grid.SetRow(headerBorder, 0);
            card.Children.Add(headerBorder);

            // The Stats panel is built only here, unlike studioPanel, which OnEntitlementsChanged
            // rebuilds.
            studioPanel = BuildStudioInspectorSections();
            statsPanel = BuildStatsTab();

            sidebarScroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = studioPanel,
                Padding = new Thickness(24, 8, 24, 24)
            };
            Grid.SetRow(sidebarScroll, 1);
            card.Children.Add(sidebarScroll);
            return card;
        }

        /// <summary>
        /// Same overlay layout as CreateNavTab, with a 2 px underline, wired to SwitchInspectorTab.
        /// </summary>
        private UIElement CreateInspectorTab(string label, SidebarTab tab, out Button btn, out Border underline, bool isActive)
        {
            var container = new Grid { Margin = new Thickness(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Stretch };
            
            btn = new Button
            {
                Content = label, Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0),
                Foreground = Brush(isActive ? TextMain : TextMuted), FontSize = 13, FontWeight = FontWeights.Normal,
                Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center
            };
            ApplyFlatButtonTemplate(btn, new CornerRadius(0));

            underline = new Border
            {
                Height = 2, Background = isActive ? Brush(RedSignal) : System.Windows.Media.Brushes.Transparent, VerticalAlignment = VerticalAlignment.Bottom
            };

            btn.Click += (_, _) => SwitchInspectorTab(tab);

            container.Children.Add(btn);
            container.Children.Add(underline);
            return container;
        }

        /// <summary>
        /// Records the tab, restyles both headers and points the scroll viewer at the matching
        /// panel. The panels keep their state because they are swapped, not rebuilt.
        /// </summary>
        private void SwitchInspectorTab(SidebarTab tab)
        {
            currentTab = tab;
            UpdateInspectorTabVisual(tabStudioBtn!, tabStudioUnderline!, tab == SidebarTab.Studio);
            UpdateInspectorTabVisual(tabStatsBtn!, tabStatsUnderline!, tab == SidebarTab.Stats);

            if (tab == SidebarTab.Studio)
            {
                sidebarScroll!.Content = studioPanel;
            }
            else if (tab == SidebarTab.Stats)
            {
                sidebarScroll!.Content = statsPanel;
            }
        }

        private static void UpdateInspectorTabVisual(Button btn, Border underline, bool active)
        {
            if (btn == null || underline == null) return;
            btn.Foreground = Brush(active ? TextMain : TextMuted);
            underline.Background = active ? Brush(RedSignal) : System.Windows.Media.Brushes.Transparent;
        }

        /// <summary>
        /// Runs the action only when EntitlementManager allows featureKey. Otherwise it shows a
        /// modal upgrade dialog named after featureName, and the action is dropped rather than run
        /// after the dialog.
        /// </summary>
        private void GuardedAction(string featureKey, string featureName, Action action)
        {
            if (EntitlementManager.CanUseFeature(featureKey))
            {
                action();
            }
            else
            {
                var dlg = new UpgradeDialog(featureName) { Owner = this };
                dlg.ShowDialog();
            }
        }

        /// <summary>
        /// Builds the Studio tab and reassigns every control field it owns. It runs again on each
        /// entitlement change, so the lock labels follow the current licence. The aspect, model,
        /// side-movement and freeze controls start from the current state fields.
        /// </summary>
        private UIElement BuildStudioInspectorSections()
        {
            var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical };

            // SECTION: FORMAT
            panel.Children.Add(MakeSectionLabel("FORMAT", 18));
            var grid = new Grid { Margin = new Thickness(0, 10, 0, 24) };
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());

            // The lock suffix is only a label. The click handlers still go through GuardedAction,
            // which checks the entitlement again at click time.
            bool isFree = !EntitlementManager.CanUseFeature("ALL_ASPECT_RATIOS");
            string ratio9_16_Label = isFree ? "9:16 🔒" : "9:16";
            string ratio16_9_Label = isFree ? "16:9 🔒" : "16:9";

            btn9_16 = CreateSegmentButton(ratio9_16_Label, currentAspect == AspectRatioMode.Ratio9_16, () => 
            {
                GuardedAction("ALL_ASPECT_RATIOS", "9:16 Aspect Ratio", () => SetAspectMode(AspectRatioMode.Ratio9_16));
            });
            Grid.SetColumn(btn9_16, 0);
            grid.Children.Add(btn9_16);

            btn16_9 = CreateSegmentButton(ratio16_9_Label, currentAspect == AspectRatioMode.Ratio16_9, () => 
            {
                GuardedAction("ALL_ASPECT_RATIOS", "16:9 Aspect Ratio", () => SetAspectMode(AspectRatioMode.Ratio16_9));
            });
            Grid.SetColumn(btn16_9, 2);
            grid.Children.Add(btn16_9);

            // FULL is not gated, so free accounts can always switch to it.
            btnFull = CreateSegmentButton("FULL", currentAspect == AspectRatioMode.Full, () => SetAspectMode(AspectRatioMode.Full));
            Grid.SetColumn(btnFull, 4);
            grid.Children.Add(btnFull);
            panel.Children.Add(grid);

            panel.Children.Add(CreateHairlineDivider());

            // SECTION: 3D DEVICE MODEL
            panel.Children.Add(MakeSectionLabel("3D DEVICE MODEL", 18));
            var modelGrid = new Grid { Margin = new Thickness(0, 12, 0, 24) };
            modelGrid.ColumnDefinitions.Add(new ColumnDefinition());
            modelGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            modelGrid.ColumnDefinitions.Add(new ColumnDefinition());
            modelGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            modelGrid.ColumnDefinitions.Add(new ColumnDefinition());

            // Model buttons are not gated. SetPhoneModel updates the scene, these buttons and a
            // loaded popup.
            btnModelOriginal = CreateSegmentButton("ORIGINAL", currentPhoneModel == PhoneScene.PhoneModelType.Original, () => SetPhoneModel(PhoneScene.PhoneModelType.Original));
            Grid.SetColumn(btnModelOriginal, 0);
            modelGrid.Children.Add(btnModelOriginal);

            btnModelIphone = CreateSegmentButton("iPHONE 16", currentPhoneModel == PhoneScene.PhoneModelType.Test_iphone, () => SetPhoneModel(PhoneScene.PhoneModelType.Test_iphone));
            Grid.SetColumn(btnModelIphone, 2);
            modelGrid.Children.Add(btnModelIphone);

            btnModelSamsung = CreateSegmentButton("GALAXY S24", currentPhoneModel == PhoneScene.PhoneModelType.Test_samsung, () => SetPhoneModel(PhoneScene.PhoneModelType.Test_samsung));
            Grid.SetColumn(btnModelSamsung, 4);
            modelGrid.Children.Add(btnModelSamsung);
            panel.Children.Add(modelGrid);

            panel.Children.Add(CreateHairlineDivider());

            // SECTION: BACKGROUND
            panel.Children.Add(MakeSectionLabel("BACKGROUND", 18));
            var bgGrid = new Grid { Margin = new Thickness(0, 12, 0, 24) };
            // Five swatch columns with 8 px gaps between them, so the swatches sit in columns 0,
            // 2, 4, 6 and 8.
            for (int i = 0; i < 5; i++) { bgGrid.ColumnDefinitions.Add(new ColumnDefinition()); if (i < 4) bgGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) }); }

            // Only the studio swatch is ungated and marked as default. The other four pass
            // isProGated and go through GuardedAction when clicked.
            swatchStudio = CreateColorSwatch("Studio", CanvasBone, PhoneScene.StudioBackground.StudioGrey, isDefault: true, isProGated: false);
            Grid.SetColumn(swatchStudio, 0); bgGrid.Children.Add(swatchStudio);
            swatchGreen = CreateColorSwatch("Green", Color.FromRgb(82, 149, 98), PhoneScene.StudioBackground.GreenScreen, isDefault: false, isProGated: true);
            Grid.SetColumn(swatchGreen, 2); bgGrid.Children.Add(swatchGreen);
            swatchBlue = CreateColorSwatch("Blue", Color.FromRgb(74, 96, 122), PhoneScene.StudioBackground.BlueScreen, isDefault: false, isProGated: true);
            Grid.SetColumn(swatchBlue, 4); bgGrid.Children.Add(swatchBlue);
            swatchDark = CreateColorSwatch("Dark", Color.FromRgb(33, 35, 30), PhoneScene.StudioBackground.DarkStudio, isDefault: false, isProGated: true);
            Grid.SetColumn(swatchDark, 6); bgGrid.Children.Add(swatchDark);
            swatchWhite = CreateColorSwatch("White", Color.FromRgb(255, 255, 255), PhoneScene.StudioBackground.CleanWhite, isDefault: false, isProGated: true);
            Grid.SetColumn(swatchWhite, 8); bgGrid.Children.Add(swatchWhite);
            panel.Children.Add(bgGrid);

            panel.Children.Add(CreateHairlineDivider());

            // SECTION: PHONE SCALE
            var scaleHeaderGrid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            scaleHeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            scaleHeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            scaleHeaderGrid.Children.Add(MakeSectionLabel("PHONE SCALE", 0));
            var scaleBox = new Border
            {
                Background = Brush(BgElevated), BorderBrush = Brush(BorderLow), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3), Padding = new Thickness(8, 2, 8, 2)
            };
            sizeLabel = new TextBlock { Text = "100%", FontSize = 11, FontWeight = FontWeights.Medium, Foreground = Brush(TextMain) };
            scaleBox.Child = sizeLabel;
            Grid.SetColumn(scaleBox, 1);
            scaleHeaderGrid.Children.Add(scaleBox);
            panel.Children.Add(scaleHeaderGrid);

            // Range 40–250 %, matching the clamp in SetPhoneScale.
            sizeSlider = new Slider
            { 
                Minimum = 40, Maximum = 250, Value = 100, SmallChange = 1, LargeChange = 10, 
                Margin = new Thickness(0, 4, 0, 4), Cursor = Cursors.Hand 
            };
            // Calls SetPhoneScale, which writes back to the sliders only when they differ by more
            // than half a percent, so the re-entry stops after one step.
            sizeSlider.ValueChanged += (_, _) => SetPhoneScale(sizeSlider.Value);
            panel.Children.Add(sizeSlider);

            var tickGrid = new Grid { Margin = new Thickness(2, 0, 2, 24) };
            tickGrid.ColumnDefinitions.Add(new ColumnDefinition());
            tickGrid.ColumnDefinitions.Add(new ColumnDefinition());
            tickGrid.ColumnDefinitions.Add(new ColumnDefinition());
            tickGrid.ColumnDefinitions.Add(new ColumnDefinition());
            // Each label jumps to a fixed percentage through SetPhoneScale, which moves both
            // sliders to match.
            tickGrid.Children.Add(MakeTickLabel("60%", 0, HorizontalAlignment.Left, () => SetPhoneScale(60)));
            tickGrid.Children.Add(MakeTickLabel("100%", 1, HorizontalAlignment.Center, () => SetPhoneScale(100)));
            tickGrid.Children.Add(MakeTickLabel("180%", 2, HorizontalAlignment.Center, () => SetPhoneScale(180)));
            tickGrid.Children.Add(MakeTickLabel("250%", 3, HorizontalAlignment.Right, () => SetPhoneScale(250)));
            panel.Children.Add(tickGrid);

            panel.Children.Add(CreateHairlineDivider());

            // SECTION: MOTION
            panel.Children.Add(MakeSectionLabel("MOTION", 18));
            string sideMoveLabel = EntitlementManager.CanUseFeature("SIDE_MOVEMENT") ? "SIDE MOVEMENT" : "SIDE MOVEMENT  🔒";
            // Toggles only when the feature is allowed. The new value goes to SetSideMovement,
            // which also updates the scene and the Stats-tab mode label.
            panel.Children.Add(CreateHardwareSwitchRow(sideMoveLabel, out toggleSideMovement, out toggleSideThumb, isSideMovementOn, () => 
            {
                GuardedAction("SIDE_MOVEMENT", "Side Movement (Drift)", () =>
                {
                    isSideMovementOn = !isSideMovementOn;
                    SetSideMovement(isSideMovementOn);
                    UpdateSwitchVisual(toggleSideMovement, toggleSideThumb, isSideMovementOn);
                });
            }));

            // Freeze is ungated; the switch, the F key and SetFreezePose all use the same state.
            panel.Children.Add(CreateHardwareSwitchRow("FREEZE POSE", out toggleFreezePose, out toggleFreezeThumb, isFreezePoseOn, () => 
            {
                SetFreezePose(!isFreezePoseOn);
            }));

            panel.Children.Add(new Border { Height = 20 });
            panel.Children.Add(CreateHairlineDivider());

            // SECTION: OUTPUT
            panel.Children.Add(MakeSectionLabel("OUTPUT", 18));
            var outputStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
            // A fixed indicator: always green with a fixed label, and nothing in this window
            // changes it.
            var readyLed = new Ellipse { Width = 6, Height = 6, Fill = Brush(GreenLed), Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            var readyText = new TextBlock { Text = "OBS VIRTUAL CAMERA READY", FontSize = 11, FontWeight = FontWeights.Medium, Foreground = Brush(TextMuted), VerticalAlignment = VerticalAlignment.Center };
            outputStack.Children.Add(readyLed); outputStack.Children.Add(readyText);
            panel.Children.Add(outputStack);

            panel.Children.Add(new Border { Height = 14 });
            panel.Children.Add(CreateHairlineDivider());

            // SECTION: BLENDER BUNDLE (single .blend with 3D model, motion, and screen video)
            panel.Children.Add(MakeSectionLabel("BLENDER BUNDLE & SCREEN", 18));
            var blenderBoxBorder = new Border
            {
                Background = Brush(BgSurfaceAlt), BorderBrush = Brush(BorderLow), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3), Padding = new Thickness(12, 10, 12, 10), Margin = new Thickness(0, 4, 0, 12)
            };
            var blenderVideoStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical };
            
            var videoRowGrid = new Grid();
            videoRowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            videoRowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The exporter outlives panel rebuilds, so a rebuilt panel reads its
            // ImportedScreenVideoPath to show the current file name and to decide whether the
            // clear button is visible.
            string initialVidStatus = !string.IsNullOrEmpty(blenderExporter.ImportedScreenVideoPath) ? "SCREEN: " + System.IO.Path.GetFileName(blenderExporter.ImportedScreenVideoPath) : "SCREEN: DEFAULT (TEST SCREEN VIDEO)";
            blenderVideoStatusText = new TextBlock
            {
                Text = initialVidStatus,
                FontSize = 11, FontWeight = FontWeights.Medium, Foreground = Brush(TextMain),
                TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center
            };
            videoRowGrid.Children.Add(blenderVideoStatusText);

            var clearVideoBtn = new Button
            {
                Content = "✕", ToolTip = "Reset to Default Test Screen Video",
                Background = System.Windows.Media.Brushes.Transparent, Foreground = Brush(TextMuted), BorderThickness = new Thickness(0),
                FontSize = 10, Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(4, 0, 4, 0),
                Visibility = !string.IsNullOrEmpty(blenderExporter.ImportedScreenVideoPath) ? Visibility.Visible : Visibility.Collapsed
            };
            Grid.SetColumn(clearVideoBtn, 1);
            videoRowGrid.Children.Add(clearVideoBtn);
            blenderVideoStack.Children.Add(videoRowGrid);

            blenderVideoStack.Children.Add(new TextBlock
            {
                Text = "Screen recording is packed directly into the single .blend bundle with 3D model and 6DOF motion.",
                FontSize = 10, Foreground = Brush(TextMuted), Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap
            });
            blenderBoxBorder.Child = blenderVideoStack;
            panel.Children.Add(blenderBoxBorder);

            // Action buttons
            var importRecBtn = ActionButton("📂  IMPORT SCREEN RECORDING...", false);
            importRecBtn.Height = 36; importRecBtn.Margin = new Thickness(0, 0, 0, 10);
            // Cancelling the dialog leaves the exporter's path unchanged. A chosen file sets the
            // path, shows its name and reveals the clear button.
            importRecBtn.Click += (_, _) =>
            {
                var ofd = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Select Screen Recording Video",
                    Filter = "Video Files (*.mp4;*.mov;*.mkv;*.webm;*.avi)|*.mp4;*.mov;*.mkv;*.webm;*.avi|All Files (*.*)|*.*"
                };
                if (ofd.ShowDialog() == true)
                {
                    blenderExporter.ImportedScreenVideoPath = ofd.FileName;
                    blenderVideoStatusText!.Text = "SCREEN: " + System.IO.Path.GetFileName(ofd.FileName);
                    clearVideoBtn.Visibility = Visibility.Visible;
                    scene.ShowSyncFeedback("📹 SCREEN RECORDING IMPORTED: " + System.IO.Path.GetFileName(ofd.FileName));
                }
            };
            panel.Children.Add(importRecBtn);

            // Setting the path to null makes the exporter fall back to the default test video, as
            // the status text says.
            clearVideoBtn.Click += (_, _) =>
            {
                blenderExporter.ImportedScreenVideoPath = null;
                blenderVideoStatusText!.Text = "SCREEN: DEFAULT (TEST SCREEN VIDEO)";
                clearVideoBtn.Visibility = Visibility.Collapsed;
                scene.ShowSyncFeedback("📹 RESET TO DEFAULT TEST SCREEN RECORDING");
            };

            // Always exports a test take immediately, whatever the connection or recording state.
            var exportBtn = ActionButton("⚡  EXPORT TEST MODE TAKE", false);
            exportBtn.Height = 36; exportBtn.Margin = new Thickness(0, 0, 0, 10);
            exportBtn.Click += (_, _) => ExportBlenderTake(true);
            panel.Children.Add(exportBtn);

            var openFolderBtn = ActionButton("📁  OPEN BLENDER EXPORTS FOLDER", false);
            openFolderBtn.Height = 36; openFolderBtn.Margin = new Thickness(0, 0, 0, 16);
            // Errors while locating or opening the exports folder are swallowed, so a failed click
            // does nothing visible.
            openFolderBtn.Click += (_, _) =>
            {
                try
                {
                    string folder = BlenderExporter.GetDefaultExportsDirectory();
                    Process.Start("explorer.exe", folder);
                }
                catch { }
            };
            panel.Children.Add(openFolderBtn);

            return panel;
        }

        private static TextBlock MakeSectionLabel(string title, double top = 18)
        {
            return new TextBlock { Text = title, FontSize = 11, FontWeight = FontWeights.Medium, Foreground = Brush(TextMuted), Margin = new Thickness(0, top, 0, 10) };
        }

        private static UIElement CreateHairlineDivider()
        {
            return new System.Windows.Shapes.Rectangle { Fill = Brush(BorderLow), Height = 1, Margin = new Thickness(0, 0, 0, 0), HorizontalAlignment = HorizontalAlignment.Stretch };
        }

        /// <summary>
        /// Active segments use a light background with dark text and border; inactive ones use the
        /// elevated dark surface. StyleSegment applies the same two looks later.
        /// </summary>
        private Button CreateSegmentButton(string label, bool isActive, Action onClick)
        {
            var btn = new Button
            {
                Content = label, Height = 36,
                Background = Brush(isActive ? CanvasBone : BgElevated), Foreground = Brush(isActive ? Config.Ink950 : TextMain),
                BorderBrush = Brush(isActive ? CanvasBone : BorderLow), BorderThickness = new Thickness(1),
                FontSize = 12, FontWeight = FontWeights.Medium, Cursor = Cursors.Hand
            };
            ApplyFlatButtonTemplate(btn, new CornerRadius(3)); // Segment boxes are strictly rectangular (3px mechanical corner)
            btn.Click += (_, _) => onClick();
            return btn;
        }

        /// <summary>
        /// Exactly one of the three aspect buttons is styled active, matching currentAspect.
        /// </summary>
        private void UpdateAspectButtons()
        {
            StyleSegment(btn9_16, currentAspect == AspectRatioMode.Ratio9_16);
            StyleSegment(btn16_9, currentAspect == AspectRatioMode.Ratio16_9);
            StyleSegment(btnFull, currentAspect == AspectRatioMode.Full);
        }

        /// <summary>
        /// Null-safe, because it can run before the segment buttons are built.
        /// </summary>
        private static void StyleSegment(Button btn, bool active)
        {
            if (btn == null) return;
            btn.Background = Brush(active ? CanvasBone : BgElevated);
            btn.Foreground = Brush(active ? Config.Ink950 : TextMain);
            btn.BorderBrush = Brush(active ? CanvasBone : BorderLow);
        }

        /// <summary>
        /// The lock overlay is decided when the swatch is built, and the click checks again through
        /// GuardedAction. StyleSwatch reads back the wrapper → StackPanel → children structure
        /// built here, so changing the structure needs a matching change there.
        /// </summary>
        private Border CreateColorSwatch(string name, Color color, PhoneScene.StudioBackground bg, bool isDefault, bool isProGated)
        {
            var innerStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical, Cursor = Cursors.Hand };
            var colorBox = new Border
            {
                Height = 44, Background = Brush(color), BorderBrush = Brush(isDefault ? CanvasBone : BorderLow), BorderThickness = new Thickness(isDefault ? 1.5 : 1), CornerRadius = new CornerRadius(3)
            };

            // The lock icon is drawn only for gated swatches while the STUDIO_BACKGROUNDS feature
            // is not available.
            if (isProGated && !EntitlementManager.CanUseFeature("STUDIO_BACKGROUNDS"))
            {
                var lockIcon = new Border
                {
                    HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 3, 3, 0), Background = Brush(Color.FromArgb(200, 21, 22, 19)), CornerRadius = new CornerRadius(2),
                    Padding = new Thickness(3, 1, 3, 1),
                    Child = new TextBlock { Text = "🔒", FontSize = 9, Foreground = Brush(Parchment100) }
                };
                var gridWrapper = new Grid();
                gridWrapper.Children.Add(colorBox);
                gridWrapper.Children.Add(lockIcon);
                innerStack.Children.Add(gridWrapper);
            }
            else
            {
                innerStack.Children.Add(colorBox);
            }

            var nameText = new TextBlock
            {
                Text = name, FontSize = 10, FontWeight = FontWeights.Normal, Foreground = Brush(TextMuted), TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 6, 0, 0)
            };
            innerStack.Children.Add(nameText);

            var wrapper = new Border
            {
                Child = innerStack, Background = System.Windows.Media.Brushes.Transparent
            };
            // The click is on the whole wrapper, so the colour box and the name both respond.
            wrapper.MouseLeftButtonDown += (_, _) => 
            {
                if (isProGated)
                {
                    GuardedAction("STUDIO_BACKGROUNDS", "Studio Backgrounds", () => SetStudioBackground(bg));
                }
                else
                {
                    SetStudioBackground(bg);
                }
            };
            return wrapper;
        }

        /// <summary>
        /// The popup is not updated here; OnRendering passes currentBg to popupWindow.Sync every
        /// frame.
        /// </summary>
        private void SetStudioBackground(PhoneScene.StudioBackground bg)
        {
            currentBg = bg;
            scene.SetBackground(bg);
            UpdateBackgroundSwatches();
        }

        /// <summary>
        /// Updates a loaded popup at once. currentPhoneModel is also sent to it on every frame
        /// through Sync.
        /// </summary>
        private void SetPhoneModel(PhoneScene.PhoneModelType modelType)
        {
            currentPhoneModel = modelType;
            scene.SetPhoneModel(modelType);
            UpdatePhoneModelButtons();
            if (popupWindow != null && popupWindow.IsLoaded)
            {
                popupWindow.Scene.SetPhoneModel(modelType);
            }
        }

        private void UpdatePhoneModelButtons()
        {
            StyleSegment(btnModelOriginal, currentPhoneModel == PhoneScene.PhoneModelType.Original);
            StyleSegment(btnModelIphone, currentPhoneModel == PhoneScene.PhoneModelType.Test_iphone);
            StyleSegment(btnModelSamsung, currentPhoneModel == PhoneScene.PhoneModelType.Test_samsung);
        }

        private void UpdateBackgroundSwatches()
        {
            StyleSwatch(swatchStudio, currentBg == PhoneScene.StudioBackground.StudioGrey);
            StyleSwatch(swatchGreen, currentBg == PhoneScene.StudioBackground.GreenScreen);
            StyleSwatch(swatchBlue, currentBg == PhoneScene.StudioBackground.BlueScreen);
            StyleSwatch(swatchDark, currentBg == PhoneScene.StudioBackground.DarkStudio);
            StyleSwatch(swatchWhite, currentBg == PhoneScene.StudioBackground.CleanWhite);
        }

        /// <summary>
        /// The active swatch gets a 2 px light border and a brighter, medium-weight name. The
        /// method returns without changes when the wrapper does not have the expected structure.
        /// </summary>
        private static void StyleSwatch(Border wrapper, bool active)
        {
            if (wrapper == null) return;
            // Expects a StackPanel with the colour part first and the name second; any other
            // structure is left as it is.
            if (!(wrapper.Child is StackPanel stack) || stack.Children.Count < 2) return;
            var colorBox = stack.Children[0] as Border;
            var nameText = stack.Children[1] as TextBlock;

            if (colorBox != null)
            {
                colorBox.BorderBrush = Brush(active ? CanvasBone : BorderLow);
                colorBox.BorderThickness = new Thickness(active ? 2 : 1);
            }
            if (nameText != null)
            {
                nameText.Foreground = Brush(active ? TextMain : TextMuted);
                nameText.FontWeight = active ? FontWeights.Medium : FontWeights.Normal;
            }
        }

        /// <summary>
        /// A clickable text label placed in the given column of the tick grid.
        /// </summary>
        private static UIElement MakeTickLabel(string text, int col, HorizontalAlignment align, Action onClick)
        {
            var tick = new TextBlock
            {
                Text = text, FontSize = 10, Foreground = Brush(TextMuted), HorizontalAlignment = align, Cursor = Cursors.Hand
            };
            tick.MouseLeftButtonDown += (_, _) => onClick();
            Grid.SetColumn(tick, col);
            return tick;
        }

        /// <summary>
        /// The track and thumb start in the isOn state. A click on the track only calls onToggle,
        /// which must change the state and then call UpdateSwitchVisual on the track and thumb
        /// returned here.
        /// </summary>
        private UIElement CreateHardwareSwitchRow(string label, out Border switchTrack, out Border switchThumb, bool isOn, Action onToggle)
        {
            var row = new Grid { Margin = new Thickness(0, 8, 0, 8) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var textLabel = new TextBlock { Text = label, FontSize = 12, FontWeight = FontWeights.Normal, Foreground = Brush(TextMain), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(textLabel, 0);
            row.Children.Add(textLabel);

            switchTrack = new Border
            {
                Width = 42, Height = 22, CornerRadius = new CornerRadius(11), Background = Brush(isOn ? CanvasBone : BgElevated),
                BorderBrush = Brush(BorderLow), BorderThickness = new Thickness(1), Cursor = Cursors.Hand
            };
            switchThumb = new Border
            {
                Width = 16, Height = 16, CornerRadius = new CornerRadius(8), Background = Brush(isOn ? Config.Ink950 : TextMuted),
                HorizontalAlignment = isOn ? HorizontalAlignment.Right : HorizontalAlignment.Left, Margin = new Thickness(2, 0, 2, 0)
            };
            switchTrack.Child = switchThumb;

            // No visual change happens here; the appearance changes only through onToggle.
            switchTrack.MouseLeftButtonDown += (_, _) => onToggle();
            Grid.SetColumn(switchTrack, 1);
            row.Children.Add(switchTrack);

            return row;
        }


        private static Border toggleFreezeMovementOrPose(Border track, Border thumb, bool isOn)
        {
            UpdateSwitchVisual(track, thumb, isOn);
            return track;
        }

        /// <summary>
        /// On: light track and dark thumb at the right. Off: elevated track and muted thumb at the
        /// left. The null check covers calls made before the switch exists.
        /// </summary>
        private static void UpdateSwitchVisual(Border track, Border thumb, bool isOn)
        {
            if (track == null || thumb == null) return;
            track.Background = Brush(isOn ? CanvasBone : BgElevated);
            thumb.Background = Brush(isOn ? Config.Ink950 : TextMuted);
            thumb.HorizontalAlignment = isOn ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        }

        /// <summary>
        /// A fixed 88 px strip with a motion meter on the left and actions on the right. Its height
        /// must match bottomRowDef, which SelectNavTab and focus mode change.
        /// </summary>
        private UIElement BuildBottomStrip()
        {
            var strip = new Border
            {
                Height = 88, Background = Brush(BgApp), BorderBrush = Brush(BorderLow), BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(28, 0, 28, 0)
            };

            var layout = new Grid();
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            strip.Child = layout;

            var statusStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            motionStrengthText = new TextBlock { Text = "MOTION / STRONG", FontSize = 12, FontWeight = FontWeights.Medium, Foreground = Brush(TextMuted), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 20, 0) };
            statusStack.Children.Add(motionStrengthText);

            motionMeterBars = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // 24 bars, the first 16 lit at start. UpdateInterface recolours all of them on each
            // tick.
            for (int i = 0; i < 24; i++)
            {
                var bar = new Border { Width = 3, Height = 16, Background = Brush(i < 16 ? CanvasBone : BgSurfaceAlt), Margin = new Thickness(0, 0, 2.5, 0), CornerRadius = new CornerRadius(1) };
                motionMeterBars.Children.Add(bar);
            }
            statusStack.Children.Add(motionMeterBars);
            
            Grid.SetColumn(statusStack, 0);
            layout.Children.Add(statusStack);

            var actionsStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            
            var recenterBtn = new Button 
            { 
                Content = "RECENTER", Width = 140, Height = 44, Background = Brush(BgApp), Foreground = Brush(TextMain), 
                BorderBrush = Brush(BorderLow), BorderThickness = new Thickness(1), FontSize = 11, FontWeight = FontWeights.Medium, Cursor = Cursors.Hand,
                Margin = new Thickness(0, 0, 14, 0)
            };
            ApplyFlatButtonTemplate(recenterBtn, new CornerRadius(3)); // Flat rectangular corner
            // Recenters both the main scene and a loaded popup, the same as the keyboard shortcut.
            recenterBtn.Click += (_, _) => { scene.Recenter(true); if (popupWindow != null && popupWindow.IsLoaded) { popupWindow.Scene.Recenter(true); } };
            actionsStack.Children.Add(recenterBtn);

            blenderExportBtn = new Button 
            { 
                Content = "EXPORT BLENDER (TEST MODE)", Height = 44, Padding = new Thickness(18, 0, 18, 0), Background = Brush(BgElevated), Foreground = Brush(TextMain), 
                BorderBrush = Brush(BorderLow), BorderThickness = new Thickness(1), FontSize = 11, FontWeight = FontWeights.SemiBold, Cursor = Cursors.Hand,
                Margin = new Thickness(0, 0, 14, 0)
            };
            ApplyFlatButtonTemplate(blenderExportBtn, new CornerRadius(3)); // Flat rectangular corner
            blenderExportBtn.Click += (_, _) => HandleBlenderButtonClick();
            actionsStack.Children.Add(blenderExportBtn);

            // The label is set at build time. OnEntitlementsChanged relabels this button in place
            // instead of rebuilding the strip.
            bool canUsePopup = EntitlementManager.CanUseFeature("OBS_POPUP");
            string capBtnText = canUsePopup ? "OPEN CAPTURE" : "OPEN CAPTURE  🔒";
            bottomOpenCaptureBtn = new Button 
            { 
                Content = capBtnText, Width = 170, Height = 44, Background = Brush(CanvasBone), Foreground = Brush(Config.Ink950), 
                BorderBrush = Brush(CanvasBone), BorderThickness = new Thickness(1), FontSize = 11, FontWeight = FontWeights.Bold, Cursor = Cursors.Hand 
            };
            ApplyFlatButtonTemplate(bottomOpenCaptureBtn, new CornerRadius(3)); // Flat rectangular corner
            bottomOpenCaptureBtn.Click += (_, _) => GuardedAction("OBS_POPUP", "OBS Popup Window", () => OpenPopupWindow());
            actionsStack.Children.Add(bottomOpenCaptureBtn);

            Grid.SetColumn(actionsStack, 2);
            layout.Children.Add(actionsStack);

            return strip;
        }

        private static UIElement SpacerAccount(double h)
        {
            return new Border { Height = h };
        }

        /// <summary>
        /// Connection summary for the Stats tab. Its text blocks (status, rate, phone, delay,
        /// drops) are stored in fields that UpdateInterface writes.
        /// </summary>
        private Border BuildConnectionCard()
        {
            var card = Card(0);
            var stack = Stack();
            
            var statusGrid = new Grid();
            statusGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            statusGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            statusText = Text("●  WAITING", 11, RedSignal, FontWeights.Bold);
            statusGrid.Children.Add(statusText);
            ppsText = Text("0 HZ", 11, TextMuted, FontWeights.SemiBold); Grid.SetColumn(ppsText, 1); statusGrid.Children.Add(ppsText);
            stack.Children.Add(statusGrid);

            phoneText = Text("Connect device via USB or Wi-Fi", 13, TextMain, FontWeights.SemiBold);
            phoneText.Margin = new Thickness(0, 10, 0, 0);
            stack.Children.Add(phoneText);

            var metrics = Horizontal();
            delayText = Text("— ms frame age", 11, TextMuted, FontWeights.Normal);
            metrics.Children.Add(delayText);
            packetText = Text("0 drops", 11, TextMuted, FontWeights.Normal);
            packetText.Margin = new Thickness(18, 0, 0, 0);
            metrics.Children.Add(packetText);
            metrics.Margin = new Thickness(0, 8, 0, 0);
            stack.Children.Add(metrics);

            card.Child = stack;
            return card;
        }

        /// <summary>
        /// Heading, magnetic accuracy pill, pitch and roll readouts. AxisMetric returns the value
        /// text blocks that are stored in pitchText and rollText.
        /// </summary>
        private Border BuildOrientationCard()
        {
            var card = Card(12);
            var stack = Stack();
            stack.Children.Add(SectionTitle("ORIENTATION"));
            var heading = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            heading.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); heading.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headingText = Text("—°", 28, TextMain, FontWeights.Bold); heading.Children.Add(headingText);
            qualityText = Pill("NO SIGNAL", RedSignal); qualityText.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(qualityText, 1);
            heading.Children.Add(qualityText);
            stack.Children.Add(heading);

            stack.Children.Add(Text("CALIBRATED HEADING", 9, TextMuted, FontWeights.SemiBold));
            var axes = new Grid { Margin = new Thickness(0, 12, 0, 0) };
            axes.ColumnDefinitions.Add(new ColumnDefinition()); axes.ColumnDefinitions.Add(new ColumnDefinition());
            pitchText = AxisMetric(axes, "PITCH", 0); rollText = AxisMetric(axes, "ROLL", 1);
            stack.Children.Add(axes);
            card.Child = stack;
            return card;
        }

        /// <summary>
        /// Mirroring status and frame count, plus buttons that restart mirroring over USB or switch
        /// it to Wi-Fi, and a shortcut to auto-setup.
        /// </summary>
        private Border BuildScreenCard()
        {
            var card = Card(12);
            var stack = Stack();
            stack.Children.Add(SectionTitle("ANDROID SCREEN / SCRCPY"));
            
            var statusGrid = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            statusGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            statusGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            scrcpyStatusText = Text("STARTING USB", 11, GreenLed, FontWeights.Bold);
            statusGrid.Children.Add(scrcpyStatusText);
            scrcpyFrameText = Text("0 FRAMES", 10, TextMuted, FontWeights.SemiBold);
            Grid.SetColumn(scrcpyFrameText, 1); statusGrid.Children.Add(scrcpyFrameText);
            stack.Children.Add(statusGrid);

            var buttons = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            buttons.ColumnDefinitions.Add(new ColumnDefinition());
            buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            buttons.ColumnDefinitions.Add(new ColumnDefinition());
            
            // Both buttons call the bridge directly, with no entitlement gate.
            var usbBtn = ActionButton("USB  •  DEFAULT", true);
            usbBtn.Height = 36; usbBtn.Click += (_, _) => scrcpy.StartUsb();
            buttons.Children.Add(usbBtn);
            var wifiBtn = ActionButton("SWITCH TO WI-FI", false);
            wifiBtn.Height = 36; wifiBtn.Click += (_, _) => scrcpy.StartWifi();
            Grid.SetColumn(wifiBtn, 2); buttons.Children.Add(wifiBtn);
            stack.Children.Add(buttons);

            // Auto Setup Button
            var autoSetupBtn = ActionButton("⚡  AUTO SETUP EVERYTHING", false);
            autoSetupBtn.Height = 36;
            autoSetupBtn.Margin = new Thickness(0, 8, 0, 0);
            autoSetupBtn.Foreground = Brush(RedSignal);
            // Same sequence as the settings dialog's auto-setup callback.
            autoSetupBtn.Click += (_, _) => AutoSetupEverything();
            stack.Children.Add(autoSetupBtn);
            
            card.Child = stack;
            return card;
        }

        /// <summary>
        /// Gyro and linear-acceleration magnitudes with sparklines, plus gravity and magnetic field
        /// readouts, all filled by UpdateInterface.
        /// </summary>
        private Border BuildMotionCard()
        {
            var card = Card(12);
            var stack = Stack();
            stack.Children.Add(SectionTitle("MOTION SIGNAL"));
            stack.Children.Add(SignalRow("GYROSCOPE", out gyroText, out gyroChart, CanvasBone, 4));
            stack.Children.Add(SignalRow("LINEAR ACCELERATION", out accelerationText, out accelerationChart, TextLight, 8));
            var sensors = new Grid { Margin = new Thickness(0, 12, 0, 0) };
            sensors.ColumnDefinitions.Add(new ColumnDefinition()); sensors.ColumnDefinitions.Add(new ColumnDefinition());
            gravityText = AxisMetric(sensors, "GRAVITY", 0); magnetText = AxisMetric(sensors, "MAGNETIC", 1);
            stack.Children.Add(sensors);
            card.Child = stack;
            return card;
        }

        /// <summary>
        /// The second scale slider and the side-movement mode label. SetSideMovement rewrites the
        /// label's text and colour.
        /// </summary>
        private Border BuildControlsCard()
        {
            var card = Card(12);
            var stack = Stack();
            stack.Children.Add(SectionTitle("ADVANCED DISPLAY & SCALE"));
            
            var scaleHeaderGrid = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            scaleHeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            scaleHeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            scaleHeaderGrid.Children.Add(Text("PHONE MODEL SCALE", 9, TextMuted, FontWeights.SemiBold));
            statsSizeLabel = Text("100%", 11, TextMain, FontWeights.Bold);
            Grid.SetColumn(statsSizeLabel, 1);
            scaleHeaderGrid.Children.Add(statsSizeLabel);
            stack.Children.Add(scaleHeaderGrid);

            statsSizeSlider = new Slider
            { 
                Minimum = 40, Maximum = 250, Value = 100, SmallChange = 1, LargeChange = 10, 
                Margin = new Thickness(0, 6, 0, 0), Cursor = Cursors.Hand 
            };
            // Feeds the same SetPhoneScale as the Studio slider, which keeps both sliders in step.
            statsSizeSlider.ValueChanged += (_, _) => SetPhoneScale(statsSizeSlider.Value);
            stack.Children.Add(statsSizeSlider);

            translationModeText = Text("OFF  •  ROTATION ONLY", 9, TextMuted, FontWeights.SemiBold);
            translationModeText.Margin = new Thickness(0, 8, 0, 0);
            stack.Children.Add(translationModeText);

            card.Child = stack;
            return card;
        }

        /// <summary>
        /// The row's top margin is the given offset plus 6. Returns the value text block and the
        /// sparkline through out parameters, so the caller can store them in fields.
        /// </summary>
        private UIElement SignalRow(string label, out TextBlock value, out Sparkline chart, Color color, double top)
        {
            var row = Stack();
            row.Margin = new Thickness(0, top + 6, 0, 0);
            
            var rowGrid = new Grid();
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            rowGrid.Children.Add(Text(label, 9, TextMuted, FontWeights.SemiBold));
            value = Text("—", 12, TextMain, FontWeights.SemiBold);
            Grid.SetColumn(value, 1);
            rowGrid.Children.Add(value);
            row.Children.Add(rowGrid);

            chart = new Sparkline { Height = 34, LineColor = color, Margin = new Thickness(0, 6, 0, 0) };
            row.Children.Add(chart);
            return row;
        }

        /// <summary>
        /// Adds a label and value stack to the parent grid itself and returns only the value text
        /// block. Columns after the first get an 18 px left margin.
        /// </summary>
        private TextBlock AxisMetric(Grid parent, string label, int column)
        {
            var stack = Stack(); if (column > 0) stack.Margin = new Thickness(18, 0, 0, 0);
            stack.Children.Add(Text(label, 9, TextMuted, FontWeights.SemiBold));
            var value = Text("—", 14, TextMain, FontWeights.SemiBold);
            value.Margin = new Thickness(0, 4, 0, 0);
            stack.Children.Add(value);
            Grid.SetColumn(stack, column);
            parent.Children.Add(stack);
            return value;
        }

        /// <summary>
        /// The card order here is the top-to-bottom order in the Stats tab.
        /// </summary>
        private UIElement BuildStatsTab()
        {
            var stack = Stack();
            stack.Children.Add(BuildConnectionCard());
            stack.Children.Add(BuildScreenCard());
            stack.Children.Add(BuildOrientationCard());
            stack.Children.Add(BuildMotionCard());
            stack.Children.Add(BuildControlsCard());
            return stack;
        }

        /// <summary>
        /// Clamps to 40–250 % and sets scene.ModelScale as a fraction; for example, 180 becomes
        /// 1.8. The label shows the rounded percentage, so 123.6 displays as "124%".
        /// </summary>
        private void SetPhoneScale(double percent)
        {
            percent = Math.Max(40, Math.Min(250, percent));
            scene.ModelScale = percent / 100.0;
            string text = (int)Math.Round(percent) + "%";
            if (sizeLabel != null) sizeLabel.Text = text;
            // The 0.5 threshold stops the ValueChanged → SetPhoneScale loop: the echoed value is
            // already equal, so nothing is written a second time.
            if (sizeSlider != null && Math.Abs(sizeSlider.Value - percent) > 0.5) sizeSlider.Value = percent;

            if (statsSizeLabel != null) statsSizeLabel.Text = text;
            if (statsSizeSlider != null && Math.Abs(statsSizeSlider.Value - percent) > 0.5) statsSizeSlider.Value = percent;
        }

        /// <summary>
        /// Sets the scene's translation flag, the state field, the switch and the Stats-tab label
        /// together. The popup receives TranslationEnabled on every frame through Sync.
        /// </summary>
        private void SetSideMovement(bool enabled)
        {
            scene.TranslationEnabled = enabled;
            isSideMovementOn = enabled;
            UpdateSwitchVisual(toggleSideMovement, toggleSideThumb, enabled);

            if (translationModeText != null)
            {
                translationModeText.Text = enabled ? "ON  •  DRIFT-CONTROLLED" : "OFF  •  ROTATION ONLY";
                translationModeText.Foreground = Brush(enabled ? CanvasBone : TextMuted);
            }
        }

        /// <summary>
        /// Creates a popup from the current background, model, scale, translation flag and aspect.
        /// If one is already loaded, it is brought forward instead: the aspect is sent again and
        /// the window is restored if minimised.
        /// </summary>
        private void OpenPopupWindow()
        {
            if (popupWindow == null || !popupWindow.IsLoaded)
            {
                popupWindow = new StudioPopupWindow(currentBg, currentPhoneModel, scene.ModelScale, scene.TranslationEnabled, currentAspect);
                // Clearing the field on close means the next call creates a new window rather than
                // reusing a closed one.
                popupWindow.Closed += (_, _) => popupWindow = null;
                popupWindow.Show();
            }
            else
            {
                popupWindow.SetAspectMode(currentAspect);
                popupWindow.Activate();
                if (popupWindow.WindowState == WindowState.Minimized) popupWindow.WindowState = WindowState.Normal;
            }
        }

        /// <summary>
        /// Starts the receiver, USB mirroring and both timers only once the window is loaded. The
        /// entitlement refresh runs on the thread pool, and its result arrives through
        /// EntitlementsChanged, which OnEntitlementsChanged marshals back to the UI thread.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            receiver.Start();
            scrcpy.StartUsb();
            uiTimer.Start();
            entitlementTimer.Start();
            // Resets the render delta base, so the first measured frame after load does not
            // include the time spent building the window.
            lastRenderTicks = renderClock.ElapsedTicks;
            UpdateStageAspect();

            // Background-sync fresh entitlements from server on startup
            _ = Task.Run(async () => await EntitlementManager.RefreshEntitlementsAsync());

            // The window handle exists only after the window is created, so the message hook is
            // added here rather than in the constructor.
            var windowHandle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            if (windowHandle != IntPtr.Zero)
            {
                var source = System.Windows.Interop.HwndSource.FromHwnd(windowHandle);
                source?.AddHook(WindowProc);
            }
        }

        /// <summary>
        /// Handles only WM_GETMINMAXINFO and marks it handled; every other message continues to
        /// normal processing.
        /// </summary>
        private IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_GETMINMAXINFO)
            {
                WmGetMinMaxInfo(hwnd, lParam);
                handled = true;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Copies the native MINMAXINFO, sets the maximised position and size to the monitor's work
        /// area relative to the monitor origin, and writes it back. For example, a 1920 × 1080
        /// monitor at (0, 0) with a 40 px taskbar at the bottom gives position (0, 0) and size 1920
        /// × 1040. Without monitor info, the structure is written back unchanged.
        /// </summary>
        private static void WmGetMinMaxInfo(IntPtr hwnd, IntPtr lParam)
        {
            MINMAXINFO mmi = (MINMAXINFO)Marshal.PtrToStructure(lParam, typeof(MINMAXINFO))!;
            IntPtr hMonitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
            
            if (hMonitor != IntPtr.Zero)
            {
                MONITORINFO monitorInfo = new MONITORINFO();
                monitorInfo.cbSize = Marshal.SizeOf(typeof(MONITORINFO));
                if (GetMonitorInfo(hMonitor, ref monitorInfo))
                {
                    RECT rcWorkArea = monitorInfo.rcWork;
                    RECT rcMonitorArea = monitorInfo.rcMonitor;
                    // The position is relative to the monitor's top-left corner, so a taskbar on
                    // the left or top shifts the origin by its width or height.
                    mmi.ptMaxPosition.x = rcWorkArea.Left - rcMonitorArea.Left;
                    mmi.ptMaxPosition.y = rcWorkArea.Top - rcMonitorArea.Top;
                    mmi.ptMaxSize.x = rcWorkArea.Right - rcWorkArea.Left;
                    mmi.ptMaxSize.y = rcWorkArea.Bottom - rcWorkArea.Top;
                }
            }
            Marshal.StructureToPtr(mmi, lParam, true);
        }

        /// <summary>
        /// The event can fire off the UI thread, as it may after the Task.Run refresh in OnLoaded,
        /// so the handler re-runs itself on the dispatcher. It rebuilds the Studio panel, brings its
        /// swatches and scale to the current background and scale, relabels the capture button and
        /// rebuilds the account page if it is showing. The analytics page and the Stats panel are
        /// left as they are.
        /// </summary>
        private void OnEntitlementsChanged(object? sender, EventArgs e)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => OnEntitlementsChanged(sender, e));
                return;
            }

            // A new panel replaces the old one. It is shown at once only when the Studio tab is
            // current; otherwise SwitchInspectorTab shows it later.
            studioPanel = BuildStudioInspectorSections();
            UpdateBackgroundSwatches();
            SetPhoneScale(scene.ModelScale * 100);
            if (currentTab == SidebarTab.Studio)
            {
                sidebarScroll!.Content = studioPanel;
            }

            if (bottomOpenCaptureBtn != null)
            {
                bool can = EntitlementManager.CanUseFeature("OBS_POPUP");
                bottomOpenCaptureBtn.Content = can ? "OPEN CAPTURE" : "OPEN CAPTURE  🔒";
            }

            if (currentNav == MainNavTab.Account)
            {
                accountView = BuildAccountView();
                if (mainBodyGrid != null)
                {
                    mainBodyGrid.Children.Clear();
                    mainBodyGrid.Children.Add(accountView);
                }
            }
        }

        /// <summary>
        /// Unhooks rendering and stops the timers and any live recording before disposing the
        /// receiver and the bridge, so no callback reads them after disposal. Errors while closing
        /// the popup are ignored.
        /// </summary>
        private void OnClosed(object? sender, EventArgs e)
        {
            CompositionTarget.Rendering -= OnRendering;
            uiTimer.Stop();
            entitlementTimer.Stop();
            recordTimer?.Stop();
            blenderExporter.StopRecording();
            EntitlementManager.EntitlementsChanged -= OnEntitlementsChanged;
            if (popupWindow != null)
            {
                try { popupWindow.Close(); } catch { }
                popupWindow = null;
            }
            receiver.Dispose();
            scrcpy.Dispose();
        }

        /// <summary>
        /// Runs once per composited frame on the UI thread and reads the latest motion frame and
        /// screen frame without waiting. A new screen image is uploaded only when the bridge's
        /// counter has changed. Recording and popup sync follow the scene update, so they see the
        /// pose just computed.
        /// </summary>
        private void OnRendering(object? sender, EventArgs e)
        {
            long now = renderClock.ElapsedTicks;
            // Elapsed ticks divided by Stopwatch.Frequency; for example, 166,667 ticks at a
            // frequency of 10,000,000 gives about 16.7 ms.
            double deltaSeconds = lastRenderTicks == 0 ? 1.0 / 60.0 : (double)(now - lastRenderTicks) / Stopwatch.Frequency;
            lastRenderTicks = now;

            var frame = receiver.Latest;
            long currentScreenFrame = scrcpy.FrameNumber;
            
            // Update screen texture if a new screen frame arrived
            if (currentScreenFrame != displayedScreenFrame && scrcpy.LatestFrame != null)
            {
                // Recorded before the texture is set, so the same counter value is never uploaded
                // twice.
                displayedScreenFrame = currentScreenFrame;
                scene.SetScreenFrame(scrcpy.LatestFrame);
            }
            
            // Frames older than 1000 ms are not applied, so the scene holds its last pose. Because
            // UpdateInterface reports disconnected beyond 800 ms, between 800 and 1000 ms the
            // scene still moves while the status shows disconnected.
            if (frame != null && PacketAgeMs(frame) <= 1000)
            {
                scene.Update(frame, deltaSeconds);
                renderedSequence = frame.Sequence;
            }

            // Record motion and screen frame timestamps directly from the smoothed render clock
            if (blenderExporter != null && blenderExporter.IsRecording)
            {
                // Samples the scene's resulting rotation and position once per render frame, so
                // the recording rate follows the display's frame rate.
                blenderExporter.RecordFrame(scene.CurrentRotation, scene.CurrentPosition);
            }

            // The popup receives the full state every frame instead of on each change. This is how
            // background, translation and freeze reach it without their own push calls.
            if (popupWindow != null && popupWindow.IsLoaded)
            {
                popupWindow.Sync(currentBg, currentPhoneModel, scene.ModelScale, scene.TranslationEnabled, scene.IsFrozen, scrcpy.LatestFrame, frame, deltaSeconds);
            }
        }

        /// <summary>
        /// Ignored while an export is running. While recording, a click stops and exports.
        /// Otherwise it starts a live recording when connected, or exports a test take at once when
        /// not.
        /// </summary>
        private void HandleBlenderButtonClick()
        {
            if (isExportingBlender) return;

            if (blenderExporter.IsRecording)
            {
                // Stop recording and export bundle
                StopRecordingAndExport(isTestMode: false);
            }
            else
            {
                // Reads the connection flag last set by UpdateInterface, which can lag the actual
                // state by up to one 100 ms tick.
                if (connected)
                {
                    // Start live recording
                    StartLiveRecording();
                }
                else
                {
                    // Test Mode immediate export
                    ExportBlenderTake(true);
                }
            }
        }

        /// <summary>
        /// Starts the exporter's recording and the 250 ms label timer, switches the button to its
        /// red stop style and shows a banner.
        /// </summary>
        private void StartLiveRecording()
        {
            blenderExporter.StartRecording();
            // The timer and its Tick handler are created only once; later recordings restart the
            // same timer, so the handler is never attached twice.
            if (recordTimer == null)
            {
                recordTimer = new DispatcherTimer();
                recordTimer.Interval = TimeSpan.FromMilliseconds(250);
                recordTimer.Tick += (s, e) =>
                {
                    if (blenderExporter.IsRecording)
                    {
                        var dur = blenderExporter.RecordingDuration;
                        // The cast applies before the division, so 125.7 s gives 125 / 60 = 2 and
                        // 125 % 60 = 5, shown as "02:05".
                        int mins = (int)dur.TotalSeconds / 60;
                        int secs = (int)dur.TotalSeconds % 60;
                        string durStr = $"{mins:D2}:{secs:D2}";
                        if (blenderExportBtn != null)
                        {
                            blenderExportBtn.Content = $"■ STOP & EXPORT ({durStr})";
                            blenderExportBtn.Foreground = Brush(RedSignal);
                        }
                    }
                };
            }
            recordTimer.Start();

            if (blenderExportBtn != null)
            {
                blenderExportBtn.Content = "■ STOP & EXPORT (00:00)";
                blenderExportBtn.Foreground = Brush(RedSignal);
            }
            scene.ShowSyncFeedback("● RECORDING MOTION & SCREEN TAKE...");
        }

        /// <summary>
        /// Stops the label timer and the recording, resets the button to its idle look, then
        /// exports with the given flag.
        /// </summary>
        private void StopRecordingAndExport(bool isTestMode)
        {
            if (recordTimer != null)
            {
                recordTimer.Stop();
            }
            blenderExporter.StopRecording();
            if (blenderExportBtn != null)
            {
                blenderExportBtn.Content = "EXPORT BLENDER (TEST MODE)";
                blenderExportBtn.Foreground = Brush(TextMain);
            }
            ExportBlenderTake(isTestMode);
        }

        /// <summary>
        /// isExportingBlender blocks a second export from either button and is cleared only in the
        /// continuation. The button is disabled for the duration of the export.
        /// </summary>
        private void ExportBlenderTake(bool isTestMode)
        {
            if (isExportingBlender) return;
            isExportingBlender = true;

            if (blenderExportBtn != null)
            {
                blenderExportBtn.Content = "EXPORTING BUNDLE...";
                blenderExportBtn.IsEnabled = false;
            }
            scene.ShowSyncFeedback("⌖ EXPORTING BLENDER BUNDLE (.blend)...");

            // The model is captured before the task starts, so changing the selection during the
            // export does not affect it.
            PhoneScene.PhoneModelType modelToExport = currentPhoneModel;

            // ExportBundle runs on a thread-pool thread, and its out error is returned alongside
            // the path. The continuation also runs off the UI thread and marshals back with
            // Dispatcher.Invoke.
            Task.Factory.StartNew(() =>
            {
                string path = blenderExporter.ExportBundle(modelToExport, isTestMode, out string? exportError);
                return new Tuple<string, string?>(path, exportError);
            }).ContinueWith(t =>
            {
                Dispatcher.Invoke(() =>
                {
                    isExportingBlender = false;
                    if (blenderExportBtn != null)
                    {
                        blenderExportBtn.Content = "EXPORT BLENDER (TEST MODE)";
                        blenderExportBtn.IsEnabled = true;
                    }

                    // A failure is either a faulted task or a null path. The message comes from
                    // the base exception, or from the exporter's error string when the task itself
                    // completed.
                    if (t.IsFaulted || t.Result == null || t.Result.Item1 == null)
                    {
                        string? errorMsg = t.IsFaulted ? t.Exception!.GetBaseException().Message : (t.Result != null ? t.Result.Item2 : "Unknown error");
                        scene.ShowSyncFeedback("✕ EXPORT FAILED: " + errorMsg);
                        MessageBox.Show("Blender export encountered an issue:\n\n" + errorMsg, "Blender Bundle Export", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    else
                    {
                        scene.ShowSyncFeedback("✓ BUNDLE EXPORTED: OPENED IN BLENDER");
                    }
                });
            });
        }

        /// <summary>
        /// Runs every 100 ms. Connected means a frame exists and is under 800 ms old, and the scene
        /// is told only when that state changes. When disconnected, the readouts are reset to
        /// placeholders and the method returns early; otherwise the Stats, analytics and raw cells
        /// are all filled from the same frame.
        /// </summary>
        private void UpdateInterface(object? sender, EventArgs e)
        {
            var frame = receiver.Latest;
            double age = frame == null ? double.PositiveInfinity : PacketAgeMs(frame);
            // A missing frame gets an infinite age, so the comparison alone yields disconnected.
            bool isConnected = frame != null && age < 800;
            if (isConnected != connected)
            {
                connected = isConnected;
                scene.SetConnected(connected);
            }

            if (frame != null && isConnected)
            {
                // The meter lights int(total × 4) bars, with a minimum of 2 and a maximum of 24.
                // For example, 0.3 + 0.2 = 0.5 lights 2 bars and reads STRONG (above 0.4); 3.0
                // lights 12 and reads ACTIVE (above 2.5); below 0.4 reads CALM; 6.0 or more lights
                // all 24.
                double totalMotion = frame.Gyro.Length + frame.LinearAcceleration.Length;
                int activeBars = Math.Min(24, Math.Max(2, (int)(totalMotion * 4.0)));
                if (motionMeterBars != null)
                {
                    for (int i = 0; i < motionMeterBars.Children.Count; i++)
                    {
                        if (motionMeterBars.Children[i] is Border b)
                            b.Background = Brush(i < activeBars ? CanvasBone : BgSurfaceAlt);
                    }
                }
                if (motionStrengthText != null)
                    motionStrengthText.Text = totalMotion > 2.5 ? "MOTION / ACTIVE" : totalMotion > 0.4 ? "MOTION / STRONG" : "MOTION / CALM";
            }
            else
            {
                if (motionMeterBars != null)
                {
                    for (int i = 0; i < motionMeterBars.Children.Count; i++)
                    {
                        if (motionMeterBars.Children[i] is Border b)
                            b.Background = Brush(BgSurfaceAlt);
                    }
                }
                if (motionStrengthText != null) motionStrengthText.Text = "MOTION / IDLE";
            }

            // The analytics loss, FPS and uptime KPIs and the raw cells are not reset here, so
            // they keep their last connected values.
            if (!isConnected)
            {
                if (topDeviceLed != null) topDeviceLed.Fill = Brush(RedSignal);
                if (topDeviceText != null)
                {
                    topDeviceText.Text = "WAITING / 0 DEVICES";
                    topDeviceText.Foreground = Brush(TextMuted);
                }

                if (inlineStatusLed != null) inlineStatusLed.Fill = Brush(RedSignal);
                if (inlineStatusText != null)
                {
                    inlineStatusText.Text = "MOTION LINK / DISCONNECTED";
                    inlineStatusText.Foreground = Brush(TextMuted);
                }

                if (statusText != null) { statusText.Text = "●  WAITING"; statusText.Foreground = Brush(RedSignal); }
                if (ppsText != null) ppsText.Text = "0 HZ";
                if (delayText != null) delayText.Text = "— ms frame age";
                if (qualityText != null) { qualityText.Text = "NO SIGNAL"; qualityText.Foreground = Brush(RedSignal); }
                if (headingText != null) headingText.Text = "—°";
                if (pitchText != null) pitchText.Text = "—°";
                if (rollText != null) rollText.Text = "—°";
                if (gyroText != null) gyroText.Text = "—";
                if (accelerationText != null) accelerationText.Text = "—";
                if (gravityText != null) gravityText.Text = "—";
                if (magnetText != null) magnetText.Text = "—";

                if (anRateKpi != null) anRateKpi.Text = "0.0 HZ";
                if (anLatencyKpi != null) anLatencyKpi.Text = "— MS";
                if (anMagKpi != null) anMagKpi.Text = "NO SIGNAL";
                peakGyro = 0;
                if (anPeakGyroKpi != null) anPeakGyroKpi.Text = "0.00 RAD/S";
                if (anAccelMagKpi != null) anAccelMagKpi.Text = "0.00 M/S²";

                // The mirroring status is refreshed even while disconnected, because the bridge
                // runs independently of the motion link.
                if (scrcpyStatusText != null) { scrcpyStatusText.Text = scrcpy.Status; scrcpyStatusText.Foreground = Brush(scrcpy.IsRunning ? GreenLed : RedSignal); }
                if (scrcpyFrameText != null) scrcpyFrameText.Text = scrcpy.FrameNumber.ToString(CultureInfo.InvariantCulture) + " FRAMES";
                return;
            }

            if (topDeviceLed != null) topDeviceLed.Fill = Brush(GreenLed);
            if (topDeviceText != null)
            {
                topDeviceText.Text = "LIVE / 1 DEVICE";
                topDeviceText.Foreground = Brush(TextLight);
            }

            if (inlineStatusLed != null) inlineStatusLed.Fill = Brush(GreenLed);
            if (inlineStatusText != null)
            {
                inlineStatusText.Text = "MOTION LINK / CONNECTED";
                inlineStatusText.Foreground = Brush(StatusLed);
            }

            if (statusText != null) { statusText.Text = "●  LIVE"; statusText.Foreground = Brush(GreenLed); }
            // The phone address and transport come from the receiver, not from the frame.
            if (phoneText != null) phoneText.Text = receiver.PhoneAddress + "  •  " + receiver.Transport;
            if (ppsText != null) ppsText.Text = receiver.PacketsPerSecond + " HZ";
            if (delayText != null) delayText.Text = Math.Round(age).ToString(CultureInfo.InvariantCulture) + " ms frame age";
            if (packetText != null) packetText.Text = receiver.DroppedPackets.ToString(CultureInfo.InvariantCulture) + " drops";

            // Heading minus the calibration yaw, wrapped into [0, 360). For example, 10 − 350 =
            // −340 becomes 20, which the "000" format shows as "020°".
            double calibratedHeading = Normalize(frame.Heading - frame.CalibrationYaw);
            if (headingText != null) headingText.Text = calibratedHeading.ToString("000", CultureInfo.InvariantCulture) + "°";
            if (pitchText != null) pitchText.Text = Signed(frame.Pitch) + "°";
            if (rollText != null) rollText.Text = Signed(frame.Roll) + "°";
            if (qualityText != null)
            {
                qualityText.Text = Accuracy(frame.MagneticAccuracy);
                // Accuracy 2 or 3 shows green; 1, 0 or any other value shows red.
                qualityText.Foreground = Brush(frame.MagneticAccuracy >= 2 ? GreenLed : RedSignal);
            }

            if (gyroText != null) gyroText.Text = frame.Gyro.Length.ToString("0.00", CultureInfo.InvariantCulture) + " rad/s";
            if (accelerationText != null) accelerationText.Text = frame.LinearAcceleration.Length.ToString("0.00", CultureInfo.InvariantCulture) + " m/s²";
            if (gravityText != null) gravityText.Text = frame.Gravity.Length.ToString("0.00", CultureInfo.InvariantCulture) + " m/s²";
            if (magnetText != null) magnetText.Text = frame.Magnetic.Length.ToString("0.0", CultureInfo.InvariantCulture) + " µT";
            if (gyroChart != null) gyroChart.Add(frame.Gyro.Length);
            if (accelerationChart != null) accelerationChart.Add(frame.LinearAcceleration.Length);

            // Update Analytics KPIs
            if (anRateKpi != null) anRateKpi.Text = receiver.PacketsPerSecond.ToString("0.0", CultureInfo.InvariantCulture) + " HZ";
            // The latency KPI is the same frame age as the Stats delay text, shown with one
            // decimal place.
            if (anLatencyKpi != null) anLatencyKpi.Text = Math.Round(age, 1).ToString("0.0", CultureInfo.InvariantCulture) + " MS";
            if (anLossKpi != null) anLossKpi.Text = receiver.DroppedPackets.ToString(CultureInfo.InvariantCulture) + " DROPS";
            if (anMagKpi != null) anMagKpi.Text = Accuracy(frame.MagneticAccuracy) + " (" + frame.MagneticAccuracy + ")";
            // Based only on scrcpy.IsRunning: 60 FPS while running, 0 otherwise.
            if (anFpsKpi != null) anFpsKpi.Text = scrcpy.IsRunning ? "60 FPS" : "0 FPS";
            peakGyro = Math.Max(peakGyro, frame.Gyro.Length);
            if (anPeakGyroKpi != null) anPeakGyroKpi.Text = peakGyro.ToString("0.00", CultureInfo.InvariantCulture) + " RAD/S";
            if (anAccelMagKpi != null) anAccelMagKpi.Text = frame.LinearAcceleration.Length.ToString("0.00", CultureInfo.InvariantCulture) + " M/S²";
            
            if (anUptimeKpi != null)
            {
                var elapsed = sessionClock.Elapsed;
                // TotalMinutes keeps counting past 59, so 75 min 4 s shows "75:04"; the seconds
                // come from the Seconds component.
                anUptimeKpi.Text = string.Format(CultureInfo.InvariantCulture, "{0:D2}:{1:D2}", (int)elapsed.TotalMinutes, elapsed.Seconds);
            }

            // Add data points to Analytics sparklines
            if (anGyroSparkline != null) anGyroSparkline.Add(frame.Gyro.Length);
            if (anAccelSparkline != null) anAccelSparkline.Add(frame.LinearAcceleration.Length);
            if (anQuatSparkline != null)
            {
                // Sum of the absolute X, Y and Z parts of the orientation quaternion; W is left
                // out. The identity orientation gives 0.
                double quatMag = Math.Abs(frame.AbsoluteOrientation.X) + Math.Abs(frame.AbsoluteOrientation.Y) + Math.Abs(frame.AbsoluteOrientation.Z);
                anQuatSparkline.Add(quatMag);
            }

            // Update Raw Telemetry Data
            if (rawYawVal != null) rawYawVal.Text = calibratedHeading.ToString("000.0", CultureInfo.InvariantCulture) + "°";
            if (rawPitchVal != null) rawPitchVal.Text = Signed(frame.Pitch) + "°";
            if (rawRollVal != null) rawRollVal.Text = Signed(frame.Roll) + "°";
            if (rawQwVal != null) rawQwVal.Text = frame.AbsoluteOrientation.W.ToString("0.000", CultureInfo.InvariantCulture);
            if (rawQxVal != null) rawQxVal.Text = frame.AbsoluteOrientation.X.ToString("0.000", CultureInfo.InvariantCulture);
            if (rawQyVal != null) rawQyVal.Text = frame.AbsoluteOrientation.Y.ToString("0.000", CultureInfo.InvariantCulture);
            if (rawGyroMagVal != null) rawGyroMagVal.Text = frame.Gyro.Length.ToString("0.00", CultureInfo.InvariantCulture) + " rad/s";
            if (rawAccelMagVal != null) rawAccelMagVal.Text = frame.LinearAcceleration.Length.ToString("0.00", CultureInfo.InvariantCulture) + " m/s²";
            if (rawMagVal != null) rawMagVal.Text = frame.Magnetic.Length.ToString("0.0", CultureInfo.InvariantCulture) + " µT";
            if (rawGravVal != null) rawGravVal.Text = frame.Gravity.Length.ToString("0.00", CultureInfo.InvariantCulture) + " m/s²";
            // Zero-padded to six digits; for example, 42 shows as "#000042". Larger numbers simply
            // grow wider.
            if (rawSeqVal != null) rawSeqVal.Text = "#" + frame.Sequence.ToString("D6", CultureInfo.InvariantCulture);
            if (rawTransportVal != null) rawTransportVal.Text = receiver.Transport.ToUpperInvariant();

            if (scrcpyStatusText != null)
            {
                scrcpyStatusText.Text = scrcpy.Status;
                scrcpyStatusText.Foreground = Brush(scrcpy.IsRunning ? GreenLed : RedSignal);
            }
            if (scrcpyFrameText != null) scrcpyFrameText.Text = scrcpy.FrameNumber.ToString(CultureInfo.InvariantCulture) + " FRAMES";
        }

        /// <summary>
        /// Age in milliseconds from the frame's receive timestamp, which must come from the same
        /// Stopwatch.GetTimestamp clock. For example, 3,000,000 ticks at a frequency of 10,000,000
        /// gives 300 ms.
        /// </summary>
        private static double PacketAgeMs(TelemetryFrame frame)
        {
            return (Stopwatch.GetTimestamp() - frame.ReceivedStopwatchTicks) * 1000.0 / Stopwatch.Frequency;
        }

        /// <summary>
        /// Maps the magnetic accuracy levels 3, 2 and 1 to labels; any other value, including 0 and
        /// negatives, reads UNRELIABLE.
        /// </summary>
        private static string Accuracy(int value)
        {
            switch (value) { case 3: return "HIGH ACCURACY"; case 2: return "MEDIUM"; case 1: return "LOW — CALIBRATE"; default: return "UNRELIABLE"; }
        }

        /// <summary>
        /// C#'s % keeps the sign of the dividend, so negative results need 360 added: −30 becomes
        /// 330, 725 becomes 5 and 360 becomes 0.
        /// </summary>
        private static double Normalize(double value)
        {
            value %= 360.0;
            if (value < 0) value += 360.0;
            return value;
        }

        /// <summary>
        /// Three format sections: positive numbers get a plus sign, negative ones a minus, and zero
        /// neither. For example, 3.14 gives "+3.1", −12.34 gives "-12.3" and 0 gives "0.0".
        /// </summary>
        private static string Signed(double value)
        {
            return value.ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Standard dark card with 14 px padding; the top argument becomes the card's top margin.
        /// </summary>
        private static Border Card(double top)
        {
            return new Border { Background = Brush(BgElevated), BorderBrush = Brush(BorderLow), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3), Padding = new Thickness(14), Margin = new Thickness(0, top, 0, 0) };
        }

        private static StackPanel Stack()
        {
            return new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical };
        }

        private static StackPanel Horizontal()
        {
            return new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        }

        private static TextBlock SectionTitle(string value)
        {
            return Text(value, 10, TextMuted, FontWeights.Bold);
        }

        /// <summary>
        /// Shared text factory. The colour becomes a new frozen brush for each block.
        /// </summary>
        internal static TextBlock Text(string value, double size, Color color, FontWeight weight, TextAlignment alignment = TextAlignment.Left, VerticalAlignment vertical = VerticalAlignment.Stretch)
        {
            return new TextBlock { Text = value, FontSize = size, Foreground = Brush(color), FontWeight = weight, TextAlignment = alignment, VerticalAlignment = vertical };
        }

        /// <summary>
        /// Small bold label with horizontal padding, used for the quality indicator.
        /// </summary>
        private static TextBlock Pill(string value, Color color)
        {
            var text = Text(value, 9, color, FontWeights.Bold);
            text.Padding = new Thickness(8, 4, 8, 4);
            return text;
        }

        /// <summary>
        /// Replaces the Button template with a Border whose background, border brush and border
        /// thickness are bound to the button's own properties, so later restyling shows at once.
        /// Only the corner radius is fixed here. The template defines no triggers, so buttons have
        /// no built-in hover or pressed look.
        /// </summary>
        internal static void ApplyFlatButtonTemplate(Button btn, CornerRadius cornerRadius)
        {
            if (btn == null) return;
            var template = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(Border));
            // TemplatedParent bindings read the Button's properties, so setting btn.Background in
            // StyleSegment or the tab visuals changes the drawn border.
            border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            border.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            border.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            border.SetValue(Border.CornerRadiusProperty, cornerRadius);

            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            content.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);

            border.AppendChild(content);
            template.VisualTree = border;
            btn.Template = template;
        }

        /// <summary>
        /// Primary buttons use a light background with dark text; secondary buttons use the
        /// elevated dark surface. Both get the flat template with 3 px corners.
        /// </summary>
        internal static Button ActionButton(string text, bool primary)
        {
            var button = new Button 
            { 
                Content = text, Height = 38, Background = Brush(primary ? CanvasBone : BgElevated), Foreground = Brush(primary ? Config.Ink950 : TextMain), 
                BorderBrush = Brush(primary ? CanvasBone : BorderLow), BorderThickness = new Thickness(1), FontSize = 11, FontWeight = FontWeights.Medium, Cursor = Cursors.Hand 
            };
            ApplyFlatButtonTemplate(button, new CornerRadius(3));
            return button;
        }

        /// <summary>
        /// Creates a new brush on every call and freezes it, so it is read-only and can be shared
        /// between elements.
        /// </summary>
        internal static System.Windows.Media.SolidColorBrush Brush(Color color)
        {
            var brush = new System.Windows.Media.SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Returns the argument when it is a SolidColorBrush; any other kind of brush is replaced
        /// by a solid Ink950 brush.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush Brush(System.Windows.Media.Brush brush)
        {
            return brush as System.Windows.Media.SolidColorBrush ?? new System.Windows.Media.SolidColorBrush(Config.Ink950);
        }
    }
}
