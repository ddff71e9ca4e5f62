/*
 * Builds a borderless settings window entirely in code and hands its three phone-related commands
 * back to the caller through Action delegates given to the constructor. The layout is a three-row
 * grid: a draggable title bar, a scrolling stack of cards, and a footer. The master setup and
 * phone helper buttons close the dialog before invoking their delegate, while the mirroring
 * restart leaves it open. The folder buttons act locally: they create the exports or logs
 * directory when it is absent and open Explorer on it, or search a fixed list of APK paths. Shared
 * static helpers build the cards, labels, buttons and brushes from the Config palette.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ZenraTix.Desktop
{
    /// <summary>
    /// All content and event handlers are wired once in the constructor, and nothing is rebuilt
    /// afterward, so each instance is used for a single showing.
    /// </summary>
    internal sealed class SettingsDialog : Window
    {
        /// <summary>
        /// Palette aliases are resolved from Config once, when the type initializes. Every brush in
        /// the dialog comes from these fields, so recoloring means changing them or the Config
        /// values.
        /// </summary>
        private static readonly Color BgApp = Config.Ink950;
        private static readonly Color BgElevated = Config.Ink900;
        private static readonly Color BgSurfaceAlt = Config.Ink850;

        private static readonly Color BorderLow = Config.Mineral700;
        private static readonly Color BorderMid = Config.Mineral600;

        private static readonly Color TextMain = Config.Parchment100;
        private static readonly Color TextMuted = Config.Aluminum400;

        private static readonly Color RedSignal = Config.SignalRed;
        private static readonly Color GreenLed = Config.StatusLed;

        /// <summary>
        /// Callbacks supplied by the owner. Any of them may be null, and every handler checks for
        /// null before invoking, so a missing action makes its button only close the dialog or do
        /// nothing rather than throw.
        /// </summary>
        private readonly Action autoSetupAction;
        private readonly Action restartScrcpyAction;
        private readonly Action launchPhoneSetupAction;

        /// <summary>
        /// The caller only needs to construct and show the window. CenterOwner positions it
        /// relative to whatever Owner the caller assigns before showing.
        /// </summary>
        public SettingsDialog(
            Action onAutoSetup,
            Action onRestartScrcpy,
            Action onLaunchPhoneSetup)
        {
            autoSetupAction = onAutoSetup;
            restartScrcpyAction = onRestartScrcpy;
            launchPhoneSetupAction = onLaunchPhoneSetup;

            Title = "ZenraTix Settings";
            Icon = MainWindow.CreateAppIconSource();
            Width = 620;
            Height = 520;
            MinWidth = 580;
            MinHeight = 480;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // With no system chrome there is no native title bar, so moving and closing rely on
            // the custom title bar and buttons built below. NoResize stops the user from resizing,
            // so MinWidth and MinHeight never come into play unless code changes the size.
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            Background = Brush(BgApp);
            Foreground = Brush(TextMain);
            FontFamily = new FontFamily("Segoe UI, Inter, Arial");

            // The outer Border draws the one-pixel frame that the chromeless window would
            // otherwise lack.
            var root = new Border
            {
                Background = Brush(BgApp),
                BorderBrush = Brush(BorderLow),
                BorderThickness = new Thickness(1)
            };
            Content = root;

            // The title row is fixed at 42 pixels and the footer is Auto, about 59 pixels: the
            // 34-pixel DONE button, 24 pixels of padding and the 1-pixel top border. The star row
            // gets the rest, e.g. 520 - 2 (outer border) - 42 - 59 = 417 pixels for the scrolling
            // cards.
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(42) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.Child = grid;

            // Title bar with close button
            var titleBar = new Border
            {
                Background = Brush(BgElevated),
                BorderBrush = Brush(BorderLow),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(18, 0, 12, 0)
            };
            // DragMove throws unless the left button is actually down, so the state is checked
            // first. Button handles its own MouseLeftButtonDown, so pressing the close button does
            // not start a drag.
            titleBar.MouseLeftButtonDown += delegate (object s, MouseButtonEventArgs e)
            {
                if (e.ButtonState == MouseButtonState.Pressed)
                {
                    DragMove();
                }
            };

            var titleGrid = new Grid();
            // The star column holds the title text, and the Auto column pins the close button to
            // the right edge.
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var titlePanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            titlePanel.Children.Add(new TextBlock
            {
                Text = "⚙",
                FontSize = 13,
                Foreground = Brush(RedSignal),
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            titlePanel.Children.Add(new TextBlock
            {
                Text = "HARDWARE & SYSTEM CONFIGURATION",
                FontSize = 11.5,
                FontWeight = FontWeights.Bold,
                Foreground = Brush(TextMain),
                VerticalAlignment = VerticalAlignment.Center
            });
            Grid.SetColumn(titlePanel, 0);
            titleGrid.Children.Add(titlePanel);

            var closeBtn = new Button
            {
                Content = "✕",
                Width = 36,
                Height = 32,
                Background = Brushes.Transparent,
                Foreground = Brush(TextMuted),
                BorderThickness = new Thickness(0),
                FontSize = 12,
                Cursor = Cursors.Hand
            };
            // This is one of two ways to close the dialog. The DONE button in the footer does the
            // same, and neither sets a DialogResult.
            closeBtn.Click += delegate (object s, RoutedEventArgs e) { Close(); };
            Grid.SetColumn(closeBtn, 1);
            titleGrid.Children.Add(closeBtn);

            titleBar.Child = titleGrid;
            Grid.SetRow(titleBar, 0);
            grid.Children.Add(titleBar);

            // Scrollable content area
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(22, 16, 22, 16)
            };

            var stack = new StackPanel();

            // 1. Master Setup Card (highlighted card)
            var setupCard = Card();
            // The shared Card styling is overridden with the alternate surface and a red border,
            // which sets this card apart from the two below it.
            setupCard.Background = Brush(BgSurfaceAlt);
            setupCard.BorderBrush = Brush(RedSignal);

            var setupPanel = new StackPanel();
            setupPanel.Children.Add(SectionLabel("⚡ ONE-CLICK MASTER SETUP"));
            setupPanel.Children.Add(new TextBlock
            {
                Text = "Automatically connects to your USB Android phone, installs/updates the companion app, maps the high-speed motion reverse tunnels, starts the app, and launches screen mirroring.",
                FontSize = 11,
                Foreground = Brush(TextMuted),
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 15,
                Margin = new Thickness(0, 6, 0, 12)
            });

            var setupBtn = new Button
            {
                Content = "⚡  AUTO SETUP EVERYTHING",
                Height = 42,
                Background = Brush(RedSignal),
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
                FontSize = 12,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand
            };
            // The dialog is closed first and the callback runs afterward in the same click.
            // Whatever autoSetupAction does therefore starts after this window has begun closing.
            // A null action leaves only the close.
            setupBtn.Click += delegate (object s, RoutedEventArgs e)
            {
                Close();
                if (autoSetupAction != null)
                {
                    autoSetupAction();
                }
            };
            setupPanel.Children.Add(setupBtn);
            setupCard.Child = setupPanel;
            stack.Children.Add(setupCard);

            // 2. Phone & Screen Card
            var phoneCard = Card();
            var phonePanel = new StackPanel();
            phonePanel.Children.Add(SectionLabel("PHONE & SCREEN MIRRORING"));

            var phoneGrid = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            phoneGrid.ColumnDefinitions.Add(new ColumnDefinition());
            // The 10-pixel middle column is a gutter. The two equal star columns split the
            // remaining width, so each button is half the card's inner width minus 5 pixels.
            phoneGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            phoneGrid.ColumnDefinitions.Add(new ColumnDefinition());

            // This uses the same close-then-invoke order as the master setup button.
            var phoneSetupBtn = ActionBtn("📱  Phone Setup Helper", delegate
            {
                Close();
                if (launchPhoneSetupAction != null)
                {
                    launchPhoneSetupAction();
                }
            });
            Grid.SetColumn(phoneSetupBtn, 0);
            phoneGrid.Children.Add(phoneSetupBtn);

            // Unlike the other two phone actions, this one keeps the dialog open, so
            // restartScrcpyAction can be triggered repeatedly without reopening settings.
            var scrcpyRestartBtn = ActionBtn("🎥  Restart Scrcpy Stream", delegate
            {
                if (restartScrcpyAction != null)
                {
                    restartScrcpyAction();
                }
            });
            Grid.SetColumn(scrcpyRestartBtn, 2);
            phoneGrid.Children.Add(scrcpyRestartBtn);

            phonePanel.Children.Add(phoneGrid);
            phoneCard.Child = phonePanel;
            stack.Children.Add(phoneCard);

            // 3. Folders & Logs Card
            var utilCard = Card();
            var utilPanel = new StackPanel();
            utilPanel.Children.Add(SectionLabel("FOLDERS & EXPORTS"));

            var utilGrid = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            utilGrid.ColumnDefinitions.Add(new ColumnDefinition());
            utilGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            utilGrid.ColumnDefinitions.Add(new ColumnDefinition());

            var openExportsBtn = ActionBtn("📁  Open Exports Folder", delegate
            {
                try
                {
                    // The directory is created when missing, so Explorer always has a real folder
                    // to open. The path is wrapped in quotes so that spaces in it stay a single
                    // argument.
                    string exportsDir = BlenderExporter.GetDefaultExportsDirectory();
                    if (!Directory.Exists(exportsDir))
                    {
                        Directory.CreateDirectory(exportsDir);
                    }
                    Process.Start(new ProcessStartInfo("explorer.exe", '"' + exportsDir + '"') { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    // Failures from the path lookup, the directory creation or the process start
                    // all land here and are shown as a warning.
                    MessageBox.Show("Could not open exports folder:\n\n" + ex.Message, "ZenraTix", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            });
            Grid.SetColumn(openExportsBtn, 0);
            utilGrid.Children.Add(openExportsBtn);

            var openApkBtn = ActionBtn("📱  Open APK Location", delegate
            {
                try
                {
                    string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                    // The candidates are checked strictly in order, and the first entry that
                    // exists as either a file or a directory wins. For example, if the base
                    // directory has an android folder but no APK inside it, the second entry
                    // matches and that folder opens, even if a later debug APK exists.
                    string[] candidates = new string[]
                    {
                        Path.Combine(baseDir, "android", "ZenraTix-Android.apk"),
                        Path.Combine(baseDir, "android"),
                        Path.Combine(baseDir, "..", "..", "desktop", "bin", "android", "ZenraTix-Android.apk"),
                        Path.Combine(baseDir, "..", "..", "android", "app", "build", "outputs", "apk", "debug", "app-debug.apk"),
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ZenraTix", "android", "ZenraTix-Android.apk")
                    };

                    // FirstOrDefault returns null only when no candidate exists. That null is what
                    // selects the not-found message below.
                    string apkPath = candidates.FirstOrDefault(c => File.Exists(c) || Directory.Exists(c));
                    if (apkPath != null)
                    {
                        // A file is shown selected in its parent folder through Explorer's /select
                        // switch. A directory is opened directly.
                        if (File.Exists(apkPath))
                        {
                            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + apkPath + "\"") { UseShellExecute = true });
                        }
                        else
                        {
                            Process.Start(new ProcessStartInfo("explorer.exe", '"' + apkPath + '"') { UseShellExecute = true });
                        }
                    }
                    else
                    {
                        MessageBox.Show("Android APK was not found.", "ZenraTix", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
                catch (Exception ex)
                {
                    // Unexpected exceptions get an error icon, while a plain not-found result
                    // above gets only a warning.
                    MessageBox.Show("Could not open APK location:\n\n" + ex.Message, "ZenraTix", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            });
            Grid.SetColumn(openApkBtn, 2);
            utilGrid.Children.Add(openApkBtn);

            utilPanel.Children.Add(utilGrid);

            var openLogsBtn = ActionBtn("📄  Open App Logs", delegate
            {
                try
                {
                    // The logs folder sits under the per-user LocalApplicationData path and is
                    // created when absent, mirroring the exports button.
                    string logsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenraTix", "Logs");
                    if (!Directory.Exists(logsFolder))
                    {
                        Directory.CreateDirectory(logsFolder);
                    }
                    Process.Start(new ProcessStartInfo("explorer.exe", '"' + logsFolder + '"') { UseShellExecute = true });
                }
                catch { }
            });
            // This button is added straight to the panel rather than to the two-column grid, so it
            // spans the full card width. The top margin separates it from the grid row above.
            openLogsBtn.Margin = new Thickness(0, 8, 0, 0);
            utilPanel.Children.Add(openLogsBtn);

            utilCard.Child = utilPanel;
            stack.Children.Add(utilCard);

            scroll.Content = stack;
            Grid.SetRow(scroll, 1);
            grid.Children.Add(scroll);

            // Footer
            var footer = new Border
            {
                Background = Brush(BgElevated),
                BorderBrush = Brush(BorderLow),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(18, 12, 18, 12)
            };

            var footerGrid = new Grid();
            footerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            footerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var footerText = new TextBlock
            {
                Text = "ZENRATIX v1.0.1  ·  PORT: UDP 48111",
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brush(TextMuted),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(footerText, 0);
            footerGrid.Children.Add(footerText);

            var closeFooterBtn = new Button
            {
                Content = "DONE",
                Width = 90,
                Height = 34,
                Background = Brush(BgSurfaceAlt),
                Foreground = Brush(TextMain),
                BorderBrush = Brush(BorderLow),
                BorderThickness = new Thickness(1),
                FontWeight = FontWeights.SemiBold,
                FontSize = 11,
                Cursor = Cursors.Hand
            };
            closeFooterBtn.Click += delegate (object s, RoutedEventArgs e) { Close(); };
            Grid.SetColumn(closeFooterBtn, 1);
            footerGrid.Children.Add(closeFooterBtn);

            footer.Child = footerGrid;
            Grid.SetRow(footer, 2);
            grid.Children.Add(footer);
        }

        /// <summary>
        /// A new Border is returned on every call because a WPF element can have only one parent.
        /// The 12-pixel bottom margin spaces the cards stacked in the scroll area.
        /// </summary>
        private static Border Card()
        {
            return new Border
            {
                Background = Brush(BgElevated),
                BorderBrush = Brush(BorderLow),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(0, 0, 0, 12)
            };
        }

        private static TextBlock SectionLabel(string title)
        {
            return new TextBlock
            {
                Text = title,
                FontSize = 9.5,
                FontWeight = FontWeights.Bold,
                Foreground = Brush(TextMuted)
            };
        }

        /// <summary>
        /// The action is wrapped in a Click handler with a null check, so a null action yields a
        /// button that does nothing. All secondary buttons share this 36-pixel height and surface
        /// styling.
        /// </summary>
        private static Button ActionBtn(string label, Action action)
        {
            var b = new Button
            {
                Content = label,
                Height = 36,
                Background = Brush(BgSurfaceAlt),
                Foreground = Brush(TextMain),
                BorderBrush = Brush(BorderLow),
                BorderThickness = new Thickness(1),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Cursor = Cursors.Hand
            };
            b.Click += delegate (object s, RoutedEventArgs e)
            {
                if (action != null)
                {
                    action();
                }
            };
            return b;
        }

        /// <summary>
        /// A new, unfrozen brush is created on every call, so no brush instance is shared between
        /// elements.
        /// </summary>
        private static SolidColorBrush Brush(Color c)
        {
            return new SolidColorBrush(c);
        }
    }
}
