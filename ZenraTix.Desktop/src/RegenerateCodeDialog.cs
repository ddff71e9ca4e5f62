/*
 * Shows a newly issued access code in a borderless dialog and writes the new session token into
 * the stored session as soon as the dialog is constructed. The constructor keeps the code and
 * token, updates the session, then builds the whole visual tree in code through Build. Build
 * relies on MakeText, Brush, ApplyFlatButtonTemplate and CreateGeometricCubeLogo as helpers. The
 * Close button starts disabled and is enabled only while the acknowledgement checkbox is checked,
 * so the dialog's own button can close it only after the user confirms recording the code.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WpfCursors = System.Windows.Input.Cursors;
using System.Windows.Shell;

namespace ZenraTix.Desktop;

internal sealed class RegenerateCodeDialog : Window
{
    // Theme colors
    private static readonly Color BgApp = Config.Ink950;
    /// <summary>
    /// Palette values are read once from Config, and Brush turns them into new brushes at each use.
    /// </summary>
    private static readonly Color BgElevated = Config.Ink900;
    private static readonly Color BgSurfaceAlt = Config.Ink850;
    private static readonly Color BorderLow = Config.Mineral700;
    private static readonly Color TextMain = Config.Parchment100;
    private static readonly Color TextMuted = Config.Aluminum400;
    private static readonly Color CanvasBone = Config.Bone50;
    private static readonly Color RedSignal = Config.SignalRed;
    private static readonly Color StatusLed = Config.StatusLed;
    private static readonly Color Warning = Config.WarningColor;
    
    private static readonly Color Bg = Config.Ink950;
    private static readonly Color Surface = Config.Ink900;
    private static readonly Color SurfAlt = Config.Ink850;
    private static readonly Color Border = Config.Mineral700;
    private static readonly Color Text = Config.Parchment100;
    private static readonly Color Muted = Config.Aluminum400;
    private static readonly Color Accent = Config.Bone50;

    /// <summary>
    /// May be null: Build then shows a placeholder pattern, and the copy button puts an empty
    /// string on the clipboard.
    /// </summary>
    private readonly string _newCode;
    /// <summary>
    /// Read only by UpdateStoredSession, which writes it into the saved session; it is never
    /// displayed.
    /// </summary>
    private readonly string _newSessionToken;

    public RegenerateCodeDialog(string newCode, string newSessionToken)
    {
        _newCode = newCode;
        _newSessionToken = newSessionToken;

        Title = "WELREREN / MOTION — Access Code Regenerated";
        Icon = MainWindow.CreateAppIconSource();
        Width = 500;
        Height = 480;
        MinWidth = 440;
        MinHeight = 420;
        Background = Brush(BgApp);
        Foreground = Brush(TextMain);
        FontFamily = new FontFamily("Segoe UI, Inter, Arial");
        // Centering uses the Owner window, which the caller has to set before showing the dialog.
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // With no system style and a WindowChrome whose caption and resize border are zero, the
        // window has no title bar or frame, which is why the header handles dragging itself.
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

        // Update stored session with new token
        UpdateStoredSession();

        // The session update has already run at this point, so the new token is stored even if the
        // dialog is never shown or the user never ticks the checkbox.
        Content = Build();
    }

    /// <summary>
    /// Loads the saved session, replaces its token, stamps CachedAt, saves it, and passes the same
    /// object to EntitlementManager. If nothing loads, or the loaded value is null, neither the
    /// store nor the manager changes.
    /// </summary>
    private void UpdateStoredSession()
    {
        if (SessionStore.TryLoad(out var session) && session is not null)
        {
            session.SessionToken = _newSessionToken;
            // UtcNow keeps the cache timestamp independent of the machine's time zone.
            session.CachedAt = DateTime.UtcNow;
            SessionStore.TrySave(session);
            
            // Update the singleton's session
            EntitlementManager.SetSession(session);
        }
    }

    private UIElement Build()
    {
        var root = new System.Windows.Controls.Border
        {
            Background = Brush(BgApp),
            BorderBrush = Brush(BorderLow),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(0)
        };

        // Row 0 sizes to the header, and row 1 takes all remaining height for the content.
        var shell = new Grid();
        shell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        shell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.Child = shell;

        var header = new Grid { Margin = new Thickness(18, 14, 14, 14) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // DragMove runs only on a single click, so a double-click on the header does nothing. With
        // no system caption, this header is the only place the window can be dragged from.
        header.MouseLeftButtonDown += (_, e) => { if (e.ClickCount == 1) DragMove(); };

        var titleLeft = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var titleIcon = CreateGeometricCubeLogo();
        titleLeft.Children.Add(titleIcon);
        var titleText = MakeText("ACCESS CODE REGENERATED", 12, TextMain, FontWeights.Bold);
        titleText.Margin = new Thickness(8, 0, 0, 0);
        titleLeft.Children.Add(titleText);
        header.Children.Add(titleLeft);

        Grid.SetRow(header, 0);
        shell.Children.Add(header);

        // Divider
        var divider = new System.Windows.Controls.Border { Height = 1, Background = Brush(BorderLow) };
        // The divider shares row 0 with the header and sits at its bottom edge, so it draws as a
        // rule under the header without needing a row of its own.
        Grid.SetRow(divider, 0);
        divider.VerticalAlignment = VerticalAlignment.Bottom;
        shell.Children.Add(divider);

        // Content
        var content = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Margin = new Thickness(36, 24, 36, 24),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetRow(content, 1);
        shell.Children.Add(content);

        // Warning banner
        var warningBox = new System.Windows.Controls.Border
        {
            Background = Brush(BgElevated),
            BorderBrush = Brush(BorderLow),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 0, 0, 20)
        };
        var warningText = MakeText(
            "⚠  Your old code is now invalid. All previous sessions\nhave been revoked. Save your new code immediately.",
            11,
            Warning,
            FontWeights.Normal);
        warningText.TextWrapping = TextWrapping.Wrap;
        warningText.LineHeight = 17;
        warningBox.Child = warningText;
        content.Children.Add(warningBox);

        // New code label
        content.Children.Add(MakeText("YOUR NEW ACCESS CODE", 9, TextMuted, FontWeights.Bold));
        // Empty fixed-height Borders like this one act as vertical spacers between stacked items.
        content.Children.Add(new System.Windows.Controls.Border { Height = 6 });

        // Code display
        var codeBox = new System.Windows.Controls.Border
        {
            Background = Brush(BgElevated),
            BorderBrush = Brush(BorderLow),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(20, 14, 20, 14),
            Margin = new Thickness(0, 0, 0, 10)
        };
        // The null fallback keeps the code box from rendering empty.
        var codeText = MakeText(_newCode ?? "???-????-????", 24, TextMain, FontWeights.Bold);
        // A monospaced face keeps the code's characters evenly spaced, which makes it easier to
        // copy down by hand.
        codeText.FontFamily = new FontFamily("Consolas, Courier New");
        codeText.TextAlignment = TextAlignment.Center;
        codeBox.Child = codeText;
        content.Children.Add(codeBox);

        // Copy button
        var copyBtn = new Button
        {
            Content = "📋  Copy to Clipboard",
            Height = 38,
            Background = Brush(BgElevated),
            Foreground = Brush(TextMain),
            BorderBrush = Brush(BorderLow),
            BorderThickness = new Thickness(1),
            FontSize = 11,
            FontWeight = FontWeights.Normal,
            Cursor = WpfCursors.Hand,
            Margin = new Thickness(0, 0, 0, 20)
        };
        ApplyFlatButtonTemplate(copyBtn, new CornerRadius(3));
        copyBtn.Click += (_, _) =>
        {
            try
            {
                // If the clipboard call throws, for example because another process has the
                // clipboard open, the error is swallowed and the label stays unchanged. Once the
                // call succeeds, the label reads Copied for the rest of the dialog's life.
                System.Windows.Clipboard.SetText(_newCode ?? "");
                copyBtn.Content = "✓ Copied to Clipboard";
            }
            catch { }
        };
        content.Children.Add(copyBtn);

        // Acknowledgement checkbox
        var saveCheckbox = new CheckBox
        {
            Content = "I have recorded my new access code",
            Foreground = Brush(TextMain),
            FontSize = 12,
            Cursor = WpfCursors.Hand
        };
        content.Children.Add(saveCheckbox);
        content.Children.Add(new System.Windows.Controls.Border { Height = 14 });

        // Close button
        var closeBtn = new Button
        {
            Content = "Close",
            Height = 42,
            Background = Brush(CanvasBone),
            Foreground = Brush(BgApp),
            BorderBrush = Brush(CanvasBone),
            BorderThickness = new Thickness(1),
            FontSize = 12,
            FontWeight = FontWeights.Medium,
            Cursor = WpfCursors.Hand,
            IsEnabled = false
        };
        ApplyFlatButtonTemplate(closeBtn, new CornerRadius(3));
        // Close starts disabled, so these two handlers are the only way it gets enabled.
        // Unchecking the box disables it again.
        saveCheckbox.Checked += (_, _) => closeBtn.IsEnabled = true;
        saveCheckbox.Unchecked += (_, _) => closeBtn.IsEnabled = false;
        // With no title-bar buttons, this is the dialog's visible way to close.
        closeBtn.Click += (_, _) => Close();
        content.Children.Add(closeBtn);

        return root;
    }

    /// <summary>
    /// Replaces the button's default look with a single Border. Its background, border brush and
    /// thickness are bound to the button's own properties through TemplatedParent, so the values
    /// set in Build show through. The corner radius is fixed per call. The template has no
    /// triggers, so the default hover and pressed visuals no longer appear.
    /// </summary>
    private static void ApplyFlatButtonTemplate(Button btn, CornerRadius cornerRadius)
    {
        // A null button is ignored rather than throwing.
        if (btn is null) return;
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
        border.SetBinding(System.Windows.Controls.Border.BackgroundProperty, new System.Windows.Data.Binding("Background")
        {
            RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent
        });
        border.SetBinding(System.Windows.Controls.Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush")
        {
            RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent
        });
        border.SetBinding(System.Windows.Controls.Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness")
        {
            RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent
        });
        border.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, cornerRadius);
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        // Keeps underscore access keys working when a button's content is a plain string.
        content.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);
        border.AppendChild(content);
        template.VisualTree = border;
        btn.Template = template;
    }

    /// <summary>
    /// Draws a hexagon outline with three spokes from the centre (11,11) to alternate vertices:
    /// top, lower right and lower left. The figure spans about 2 to 20 units plus stroke, and the
    /// Image scales it to 18 by 18.
    /// </summary>
    private static FrameworkElement CreateGeometricCubeLogo()
    {
        var brush = Brush(TextMain);
        var pen = new System.Windows.Media.Pen(brush, 1.2);
        // Freezing the pen, geometry and group makes them read-only, so WPF can share them without
        // tracking changes.
        pen.Freeze();
        var group = new DrawingGroup();
        using (var ctx = group.Open())
        {
            var top = new System.Windows.Point(11, 2);
            var right = new System.Windows.Point(20, 7);
            var bottomRight = new System.Windows.Point(20, 15);
            var bottom = new System.Windows.Point(11, 20);
            var bottomLeft = new System.Windows.Point(2, 15);
            var left = new System.Windows.Point(2, 7);
            var center = new System.Windows.Point(11, 11);

            var geometry = new StreamGeometry();
            using (var sgc = geometry.Open())
            {
                // isClosed adds the last edge from left back to top. isFilled has no visible
                // effect, because DrawGeometry receives a null brush.
                sgc.BeginFigure(top, isFilled: true, isClosed: true);
                // Each segment is stroked, and isSmoothJoin is false, so the hexagon's corners
                // stay sharp.
                sgc.LineTo(right, true, false);
                sgc.LineTo(bottomRight, true, false);
                sgc.LineTo(bottom, true, false);
                sgc.LineTo(bottomLeft, true, false);
                sgc.LineTo(left, true, false);
            }
            geometry.Freeze();
            ctx.DrawGeometry(null, pen, geometry);
            ctx.DrawLine(pen, center, top);
            ctx.DrawLine(pen, center, bottomRight);
            ctx.DrawLine(pen, center, bottomLeft);
        }
        group.Freeze();

        return new System.Windows.Controls.Image
        {
            Source = new DrawingImage(group),
            Width = 18,
            Height = 18,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    /// <summary>
    /// By default the text is left-aligned and vertically stretched. Callers adjust Margin,
    /// wrapping, font or alignment on the returned block afterwards.
    /// </summary>
    private static TextBlock MakeText(
        string value,
        double size,
        Color color,
        FontWeight weight,
        TextAlignment align = TextAlignment.Left,
        VerticalAlignment vAlign = VerticalAlignment.Stretch) => new()
    {
        Text = value,
        FontSize = size,
        Foreground = Brush(color),
        FontWeight = weight,
        TextAlignment = align,
        VerticalAlignment = vAlign
    };

    /// <summary>
    /// Each call creates a new brush and freezes it, making it immutable and usable from any
    /// thread.
    /// </summary>
    private static SolidColorBrush Brush(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }
}
