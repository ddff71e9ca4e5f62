/*
 * Builds a borderless upgrade window for a locked feature and runs two paths that each end by
 * refreshing entitlements. The constructor styles the window and calls Build, which lays out the
 * UI and wires the two buttons to StartCheckout and StartInstantTestUpgrade, passing each the same
 * error label. Both paths begin from a stored session token and share the _isLoading flag and the
 * disabled state of _upgradeBtn, so only one run is active at a time. StartCheckout opens a
 * checkout page in the browser and then hands off to WaitForPaymentConfirmation, which polls the
 * order until it is paid, failed or cancelled, or until it runs out of attempts. The static
 * helpers build text, spacers, flat buttons, frozen brushes and the header logo.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Shell;

namespace ZenraTix.Desktop
{
    /// <summary>
    /// Upgrade prompt shown for a locked Pro feature - handles browser checkout and payment confirmation.
    /// </summary>
    internal sealed class UpgradeDialog : Window
    {
        private readonly string _featureName;
        private TextBlock _statusLabel;
        private Button _upgradeBtn;
        /// <summary>
        /// Set while a checkout or test run is in progress. Both handlers check it first, so a
        /// second click returns at once. Every failure path and the timeout clear it, but success
        /// does not, because the window closes then.
        /// </summary>
        private bool _isLoading;

        public UpgradeDialog(string featureName)
        {
            _featureName = featureName;
            Title = "WELREREN / MOTION — Upgrade to Pro";
            Icon = MainWindow.CreateAppIconSource();
            Width = 460;
            Height = 520;
            MinWidth = 420;
            MinHeight = 460;
            Background = Brush(BgApp);
            Foreground = Brush(TextMain);
            FontFamily = new FontFamily("Segoe UI, Inter, Arial");
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // The window has no style, and its WindowChrome has a zero caption height and a zero
            // resize border. It therefore has no title bar to drag and no edges to resize from, so
            // the header grid calls DragMove and Build adds its own close button.
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowChrome.SetWindowChrome(this, new WindowChrome
            {
                CaptionHeight = 0,
                ResizeBorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(0),
                GlassFrameThickness = new Thickness(0),
                UseAeroCaptionButtons = false
            });

            Content = Build();
        }

        private UIElement Build()
        {
            var root = new Border
            {
                Background = Brush(BgApp),
                BorderBrush = Brush(BorderLow),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(0)
            };

            // The header and its divider share row 0. The centered form fills the remaining height
            // in row 1, and the status line sits in row 2.
            var layout = new Grid();
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Header
            layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // Form
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // Status
            root.Child = layout;

            var grid = new Grid { Margin = new Thickness(18, 14, 14, 14) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // DragMove runs only on a single press, and this event fires while the left button is
            // down, which DragMove requires.
            grid.MouseLeftButtonDown += (s, e) => { if (e.ClickCount == 1) DragMove(); };

            var brand = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            brand.Children.Add(CreateGeometricCubeLogo());
            var title = MakeText("WELREREN / MOTION PRO", 12, TextMain, FontWeights.Bold);
            title.Margin = new Thickness(8, 0, 0, 0);
            brand.Children.Add(title);
            grid.Children.Add(brand);

            var close = new Button
            {
                Content = "×",
                Width = 30,
                Height = 30,
                Background = Brushes.Transparent,
                Foreground = Brush(TextMuted),
                BorderThickness = new Thickness(0),
                FontSize = 16,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            ApplyFlatButtonTemplate(close, new CornerRadius(0));
            close.Click += (s, e) => Close();
            Grid.SetColumn(close, 1);
            grid.Children.Add(close);
            Grid.SetRow(grid, 0);
            layout.Children.Add(grid);

            var divider = new Border { Height = 1, Background = Brush(BorderLow) };
            // The divider is also placed in row 0 and aligned to the bottom, so it draws over the
            // header's lower edge instead of taking a row of its own.
            Grid.SetRow(divider, 0);
            divider.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
            layout.Children.Add(divider);

            var container = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Margin = new Thickness(32, 8, 32, 24),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            Grid.SetRow(container, 1);
            layout.Children.Add(container);

            var lockBadge = new Border
            {
                Width = 52,
                Height = 52,
                CornerRadius = new CornerRadius(3),
                Background = Brush(BgElevated),
                BorderBrush = Brush(BorderLow),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 0, 16),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Child = MakeText("🔒", 22, TextMain, FontWeights.Normal, TextAlignment.Center, System.Windows.VerticalAlignment.Center)
            };
            container.Children.Add(lockBadge);

            container.Children.Add(MakeText("PRO FEATURE LOCKED", 10, RedSignal, FontWeights.Bold, TextAlignment.Center));
            container.Children.Add(SpacerV(4));
            // The feature name passed to the constructor is the only text in the form that changes
            // from one dialog to the next.
            container.Children.Add(MakeText(_featureName, 18, TextMain, FontWeights.Bold, TextAlignment.Center));
            container.Children.Add(SpacerV(10));

            var description = MakeText("This capability is part of the ZenraTix Pro suite.\nUnlock once for full lifetime studio and broadcast access.", 12, TextMuted, FontWeights.Normal, TextAlignment.Center);
            description.TextWrapping = TextWrapping.Wrap;
            description.LineHeight = 18;
            container.Children.Add(description);
            container.Children.Add(SpacerV(20));

            var featureBorder = new Border
            {
                Background = Brush(BgElevated),
                BorderBrush = Brush(BorderLow),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(16, 12, 16, 12)
            };
            var featureList = new StackPanel { Orientation = Orientation.Vertical };
            string[] features =
            {
                "✓  All studio backgrounds (green, blue, dark, white)",
                "✓  9:16 and 16:9 aspect ratios",
                "✓  OBS popup window for streaming",
                "✓  Side movement drift effect",
                "✓  Phone scale control",
                "✓  Wi-Fi streaming mode"
            };
            foreach (string feature in features)
            {
                var line = MakeText(feature, 11, Muted, FontWeights.Normal);
                line.Margin = new Thickness(0, 2, 0, 2);
                featureList.Children.Add(line);
            }
            featureBorder.Child = featureList;
            container.Children.Add(featureBorder);
            container.Children.Add(SpacerV(20));

            container.Children.Add(MakeText("₾10  —  Lifetime License", 16, TextMain, FontWeights.Bold, TextAlignment.Center));
            container.Children.Add(SpacerV(4));
            container.Children.Add(MakeText("One-time payment. No subscriptions.", 11, TextMuted, FontWeights.Normal, TextAlignment.Center));
            container.Children.Add(SpacerV(18));

            // errorLabel is local to Build and reaches the handlers only as an argument. It holds
            // errors from both payment paths, while _statusLabel shows progress.
            var errorLabel = MakeText("", 11, RedSignal, FontWeights.SemiBold, TextAlignment.Center);
            errorLabel.TextWrapping = TextWrapping.Wrap;
            container.Children.Add(errorLabel);
            container.Children.Add(SpacerV(4));

            _upgradeBtn = new Button
            {
                Content = "💳  Get Pro Access — ₾10 (Web Checkout)",
                Height = 44,
                Background = Brush(CanvasBone),
                Foreground = Brush(BgApp),
                BorderBrush = Brush(CanvasBone),
                BorderThickness = new Thickness(1),
                FontSize = 12,
                FontWeight = FontWeights.Medium,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            ApplyFlatButtonTemplate(_upgradeBtn, new CornerRadius(3));
            // StartCheckout catches the exceptions from the calls it awaits, so this async handler
            // normally finishes without throwing.
            _upgradeBtn.Click += async (s, e) => await StartCheckout(errorLabel);
            container.Children.Add(_upgradeBtn);
            container.Children.Add(SpacerV(8));

            var testBtn = new Button
            {
                Content = "🧪  Instant Test Upgrade (Simulate Payment)",
                Height = 36,
                Background = Brush(BgElevated),
                Foreground = Brush(TextMain),
                BorderBrush = Brush(BorderLow),
                BorderThickness = new Thickness(1),
                FontSize = 11,
                FontWeight = FontWeights.Normal,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            ApplyFlatButtonTemplate(testBtn, new CornerRadius(3));
            // The test button is never disabled. Only the _isLoading check inside
            // StartInstantTestUpgrade stops a second run while one is in progress.
            testBtn.Click += async (s, e) => await StartInstantTestUpgrade(errorLabel);
            container.Children.Add(testBtn);

            // The status line sits alone in row 2, below the scrolling-free form, and both payment
            // paths write their progress text to it.
            _statusLabel = MakeText("", 10, TextMuted, FontWeights.Normal, TextAlignment.Center, System.Windows.VerticalAlignment.Stretch);
            _statusLabel.Margin = new Thickness(24, 0, 24, 14);
            Grid.SetRow(_statusLabel, 2);
            layout.Children.Add(_statusLabel);

            return root;
        }

        private async Task StartInstantTestUpgrade(TextBlock errorLabel)
        {
            if (_isLoading) return;

            SessionData session;
            // The session is loaded again from SessionStore on every click. A missing session or
            // an empty token fails here before any state changes, so _isLoading stays false.
            if (!SessionStore.TryLoad(out session) || session == null || string.IsNullOrEmpty(session.SessionToken))
            {
                errorLabel.Text = "Not authenticated. Please restart and sign in.";
                return;
            }

            _isLoading = true;
            _upgradeBtn.IsEnabled = false;
            _statusLabel.Text = "Creating test payment order…";
            errorLabel.Text = "";

            try
            {
                // This creates a checkout order and then asks the server to mark that order paid,
                // passing only its OrderId.
                var checkout = await AuthClient.CreateCheckoutAsync(session.SessionToken);
                _statusLabel.Text = "Simulating instant payment confirmation…";

                bool approved = await AuthClient.SimulatePaymentAsync(checkout.OrderId);
                if (approved)
                {
                    // Entitlements are refreshed before the success text appears, and the window
                    // closes 1.5 s later. _isLoading stays set and the upgrade button stays
                    // disabled until then.
                    await EntitlementManager.RefreshEntitlementsAsync();
                    _statusLabel.Text = "✓ Test payment approved! Pro unlocked.";
                    _statusLabel.Foreground = Brush(Accent);
                    await Task.Delay(1500);
                    Close();
                }
                else
                {
                    errorLabel.Text = "Simulation failed. Please try again.";
                    _isLoading = false;
                    _upgradeBtn.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                // An exception from any step lands here, including the checkout, the simulation or
                // the refresh. The button is re-enabled so the user can try again.
                errorLabel.Text = "Test upgrade error: " + ex.Message;
                _isLoading = false;
                _upgradeBtn.IsEnabled = true;
            }
        }

        private async Task StartCheckout(TextBlock errorLabel)
        {
            if (_isLoading) return;

            SessionData session;
            if (!SessionStore.TryLoad(out session) || session == null || string.IsNullOrEmpty(session.SessionToken))
            {
                errorLabel.Text = "Not authenticated. Please restart and sign in.";
                return;
            }

            // The token from this one load is passed to the checkout call and to every status poll
            // below.
            string sessionToken = session.SessionToken;
            _isLoading = true;
            _upgradeBtn.IsEnabled = false;
            _statusLabel.Text = "Creating payment session…";
            errorLabel.Text = "";

            try
            {
                var checkout = await AuthClient.CreateCheckoutAsync(sessionToken);
                string checkoutUrl = checkout.CheckoutUrl;
                // When the server returns no checkout URL, one is built from Config.WebBaseUrl.
                // Trimming the trailing slash makes the path join with exactly one slash, and the
                // order id and name are escaped as query values. For example, order id A1 and
                // display name "Jo Doe" give /checkout?orderId=A1&user=Jo%20Doe after the base.
                if (string.IsNullOrEmpty(checkoutUrl))
                {
                    // Without a server order id, a local one is made from the current UTC tick
                    // count. This value is used only in the URL, and the polling below still
                    // receives checkout.OrderId.
                    string orderId = string.IsNullOrEmpty(checkout.OrderId)
                        ? "WELREREN-" + DateTime.UtcNow.Ticks
                        : checkout.OrderId;
                    string userName = !string.IsNullOrEmpty(session.DisplayName) ? session.DisplayName : "User";
                    checkoutUrl = Config.WebBaseUrl.TrimEnd('/')
                        + "/checkout?orderId=" + Uri.EscapeDataString(orderId)
                        + "&user=" + Uri.EscapeDataString(userName);
                }

                _statusLabel.Text = "Opening browser for secure checkout…";
                try
                {
                    // UseShellExecute makes the shell open the URL in the default browser. A
                    // launch failure only shows an error and does not stop the flow, so polling
                    // still starts.
                    Process.Start(new ProcessStartInfo { FileName = checkoutUrl, UseShellExecute = true });
                }
                catch (Exception launchError)
                {
                    errorLabel.Text = "Could not launch browser: " + launchError.Message;
                }

                _statusLabel.Text = "Waiting for payment confirmation…";
                // WaitForPaymentConfirmation catches its own errors. The catch blocks below
                // therefore handle the checkout request and the steps before polling.
                await WaitForPaymentConfirmation(sessionToken, checkout.OrderId, errorLabel);
            }
            catch (AuthException authError)
            {
                // An offline error gets a network hint, and any other AuthException shows its
                // message. Both catch blocks restore the button and clear _isLoading so the user
                // can retry.
                errorLabel.Text = authError.Kind == AuthErrorKind.Offline
                    ? "No internet connection. Check your network and try again."
                    : "Server error: " + authError.Message;
                _statusLabel.Text = "";
                _upgradeBtn.IsEnabled = true;
                _isLoading = false;
            }
            catch (Exception ex)
            {
                errorLabel.Text = "Unexpected error: " + ex.Message;
                _statusLabel.Text = "";
                _upgradeBtn.IsEnabled = true;
                _isLoading = false;
            }
        }

        private async Task WaitForPaymentConfirmation(string sessionToken, string orderId, TextBlock errorLabel)
        {
            // Polls up to 24 times and waits Config.PaymentPollSeconds before each poll, including
            // the first. For example, with a 5-second setting the loop waits about 120 s, plus
            // request time, before it times out. Status strings must match exactly, so any other
            // value, such as a pending state, just leads to the next poll.
            int maxAttempts = 24;
            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                await Task.Delay(TimeSpan.FromSeconds(Config.PaymentPollSeconds));

                try
                {
                    var result = await AuthClient.GetPaymentStatusAsync(sessionToken, orderId);
                    if (result.Status == "paid")
                    {
                        // If this refresh throws, the catch below swallows the exception and the
                        // loop polls again, so a paid order can be seen more than once.
                        await EntitlementManager.RefreshEntitlementsAsync();
                        _statusLabel.Text = "✓ Payment confirmed! Pro features are now active.";
                        // The paid message uses a fixed RGB color, while the test path uses
                        // Accent.
                        _statusLabel.Foreground = new SolidColorBrush(Color.FromRgb(139, 255, 206));
                        await Task.Delay(2000);
                        Close();
                        return;
                    }

                    if (result.Status == "failed" || result.Status == "cancelled")
                    {
                        errorLabel.Text = result.Status == "cancelled"
                            ? "Payment was cancelled. No charges made."
                            : "Payment failed. Please try again.";
                        _statusLabel.Text = "";
                        _upgradeBtn.IsEnabled = true;
                        _isLoading = false;
                        return;
                    }

                    // Attempt 5 is the sixth poll and attempt 12 is the thirteenth. Each message
                    // stays until later text replaces it.
                    if (attempt == 5)
                    {
                        _statusLabel.Text = "Still waiting… browser checkout may still be open.";
                    }
                    if (attempt == 12)
                    {
                        _statusLabel.Text = "Webhook confirmation taking longer than expected.";
                    }
                }
                catch (AuthException authError)
                {
                    // An offline error only changes the status text. Other AuthException kinds and
                    // all other exceptions are ignored, and each one still uses up an attempt.
                    if (authError.Kind == AuthErrorKind.Offline)
                    {
                        _statusLabel.Text = "Offline — will retry when connection restores…";
                    }
                }
                catch (Exception)
                {
                }
            }

            // This runs only after every attempt passes without a final status. The error label
            // keeps whatever it last showed.
            _statusLabel.Text = "Verification timed out. If you paid, your Pro status will activate shortly.";
            _upgradeBtn.IsEnabled = true;
            _isLoading = false;
        }

        private static UIElement SpacerV(double h)
        {
            return new Border { Height = h };
        }

        private static TextBlock MakeText(string value, double size, Color color, FontWeight weight, TextAlignment align = TextAlignment.Left, System.Windows.VerticalAlignment vAlign = System.Windows.VerticalAlignment.Stretch)
        {
            return new TextBlock
            {
                Text = value,
                FontSize = size,
                Foreground = Brush(color),
                FontWeight = weight,
                TextAlignment = align,
                VerticalAlignment = vAlign
            };
        }

        private static void ApplyFlatButtonTemplate(Button btn, CornerRadius cornerRadius)
        {
            // Replacing the template removes the default hover and press visuals. Background,
            // BorderBrush and BorderThickness are bound to the button itself, so later changes to
            // them still show. The corner radius is fixed at the value passed in.
            if (btn == null) return;
            var template = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            border.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            border.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            border.SetValue(Border.CornerRadiusProperty, cornerRadius);

            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            content.SetValue(VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            // This keeps access-key underscores in button content working, as the stock button
            // template does.
            content.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);

            border.AppendChild(content);
            template.VisualTree = border;
            btn.Template = template;
        }

        private static FrameworkElement CreateGeometricCubeLogo()
        {
            // Draws a hexagon outline with three spokes from its center to the top, lower-right
            // and lower-left corners. The points lie in a box of about 22 units, which the Image
            // scales down to 18 by 18.
            var top = new Point(11, 2);
            var upperRight = new Point(20, 7);
            var lowerRight = new Point(20, 15);
            var bottom = new Point(11, 20);
            var lowerLeft = new Point(2, 15);
            var upperLeft = new Point(2, 7);
            var center = new Point(11, 11);

            var pen = new Pen(Brush(TextMain), 1.2);
            pen.Freeze();

            var drawing = new DrawingGroup();
            using (DrawingContext dc = drawing.Open())
            {
                var outline = new StreamGeometry();
                using (StreamGeometryContext ctx = outline.Open())
                {
                    // The figure is closed, so the side from upperLeft back to top is drawn
                    // without a LineTo. It is marked as filled, but DrawGeometry gets a null
                    // brush, so only the pen stroke shows.
                    ctx.BeginFigure(top, true, true);
                    ctx.LineTo(upperRight, true, false);
                    ctx.LineTo(lowerRight, true, false);
                    ctx.LineTo(bottom, true, false);
                    ctx.LineTo(lowerLeft, true, false);
                    ctx.LineTo(upperLeft, true, false);
                }
                outline.Freeze();

                dc.DrawGeometry(null, pen, outline);
                dc.DrawLine(pen, center, top);
                dc.DrawLine(pen, center, lowerRight);
                dc.DrawLine(pen, center, lowerLeft);
            }
            // Freezing the pen, the geometry and the drawing makes them read-only, so WPF does not
            // track changes to them.
            drawing.Freeze();

            return new Image
            {
                Source = new DrawingImage(drawing),
                Width = 18,
                Height = 18,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
        }

        private static SolidColorBrush Brush(Color c)
        {
            // A new frozen brush is made on each call and nothing is cached.
            var brush = new SolidColorBrush(c);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// The palette is read from Config once, before the class is first used. TextMuted and
        /// Muted hold the same color, and so do CanvasBone and Accent.
        /// </summary>
        private static readonly Color BgApp = Config.Ink950;
        private static readonly Color BgElevated = Config.Ink900;
        private static readonly Color BorderLow = Config.Mineral700;
        private static readonly Color TextMain = Config.Parchment100;
        private static readonly Color TextMuted = Config.Aluminum400;
        private static readonly Color CanvasBone = Config.Bone50;
        private static readonly Color RedSignal = Config.SignalRed;
        private static readonly Color Muted = Config.Aluminum400;
        private static readonly Color Accent = Config.Bone50;
    }
}
