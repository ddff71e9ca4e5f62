/*
 * Builds and drives a WPF 3D scene of a phone model that follows telemetry from a handset. Update
 * turns each TelemetryFrame's orientation into a pose relative to a stored reference, eases the
 * shown pose toward it through phoneRotation, and can integrate linear acceleration into a bounded
 * offset in phoneTranslation. SetScreenFrame puts the handset's screen image into one shared
 * ImageBrush, which the model's emissive screen material draws. Recenter, a click on empty
 * background or a double click on the body makes the latest aligned pose the new reference, and
 * clicks on side buttons play a short press animation. SetPhoneModel rebuilds the whole mesh group
 * and points the button fields and the screen material at the new parts, so hit tests and frame
 * updates always act on the most recently built model.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace ZenraTix.Desktop
{
    /// <summary>
    /// A Grid that holds the 3D viewport under overlay text blocks and a corner badge; in a Grid,
    /// children added later draw on top, so every overlay sits above the viewport.
    /// </summary>
    internal sealed class PhoneScene : Grid
    {
        /// <summary>
        /// Rotation slot inside the phone's transform group; Update and Recenter write the shown
        /// pose here.
        /// </summary>
        private readonly QuaternionRotation3D phoneRotation;
        /// <summary>
        /// Holds the simulated sideways and depth offset; Update writes it only while
        /// TranslationEnabled is true and zeroes it otherwise.
        /// </summary>
        private readonly TranslateTransform3D phoneTranslation;
        /// <summary>
        /// Uniform scale that comes first in the transform group, so the model is scaled about its
        /// own origin before it is rotated and moved.
        /// </summary>
        private readonly ScaleTransform3D phoneScale;
        /// <summary>
        /// Status text that is added to the grid collapsed; SetConnected changes only its text and
        /// colour.
        /// </summary>
        private readonly TextBlock sceneStatus;
        /// <summary>
        /// One brush shared by every live screen material that gets built, so switching models
        /// keeps the current frame and its rotation.
        /// </summary>
        private readonly ImageBrush liveScreenBrush;

        /// <summary>
        /// Pose actually shown; each Update moves it part of the way toward the relative target,
        /// and Recenter snaps it back to identity.
        /// </summary>
        private Quaternion current = new Quaternion(0, 0, 0, 1);
        /// <summary>
        /// Pose treated as straight ahead; the shown rotation is the inverse of this times the
        /// incoming pose.
        /// </summary>
        private Quaternion reference = new Quaternion(0, 0, 0, 1);
        /// <summary>
        /// Latest aligned orientation, stored even while frozen, so Recenter captures where the
        /// handset points right now.
        /// </summary>
        private Quaternion lastCorrected = new Quaternion(0, 0, 0, 1);
        /// <summary>
        /// False until a valid pose has been taken as reference; while false, the next valid Update
        /// adopts its pose as the reference.
        /// </summary>
        private bool hasReference;
        /// <summary>
        /// Motion state of the translation simulation; Update always forces the Y parts of velocity
        /// and position to zero.
        /// </summary>
        private Vector3D velocity;
        private Vector3D position;
        /// <summary>
        /// When false, Update keeps the model at the origin and clears the motion state on every
        /// frame.
        /// </summary>
        public bool TranslationEnabled { get; set; }
        /// <summary>
        /// When true, Update still records lastCorrected and may set the first reference, but it
        /// leaves the shown pose and the offset as they are.
        /// </summary>
        public bool IsFrozen { get; set; }
        /// <summary>
        /// Easing rate per second for rotation; the constructor sets 48, and larger values make the
        /// model catch up faster.
        /// </summary>
        public double Response { get; set; }
        
        /// <summary>
        /// The getter reads only ScaleX, which is enough because the setter always writes the same
        /// value to all three axes.
        /// </summary>
        public double ModelScale
        {
            get { return phoneScale.ScaleX; }
            set 
            {
                // Clamps to the range 0.2 to 3.0: for example, 5 becomes 3.0 and 0.1 becomes 0.2.
                double s = Math.Max(0.2, Math.Min(3.0, value));
                phoneScale.ScaleX = s;
                phoneScale.ScaleY = s;
                phoneScale.ScaleZ = s;
            }
        }

        /// <summary>
        /// Report the pose and offset as the scene shows them, after easing and simulation, not the
        /// raw telemetry.
        /// </summary>
        public Quaternion CurrentRotation { get { return current; } }
        public Vector3D CurrentPosition { get { return position; } }

        /// <summary>
        /// Hit targets for OnViewportClick, compared by reference; each model builder reassigns
        /// them to its own parts.
        /// </summary>
        private GeometryModel3D volumeUpButton;
        private GeometryModel3D volumeDownButton;
        private GeometryModel3D powerButton;
        /// <summary>
        /// Press transforms that sit after each button's rest translation, so AnimateButtonPress
        /// moves a button only relative to its rest spot.
        /// </summary>
        private TranslateTransform3D volumeUpPress;
        private TranslateTransform3D volumeDownPress;
        private TranslateTransform3D powerPress;
        private readonly TextBlock buttonLabel;
        private readonly TextBlock syncNotice;
        /// <summary>
        /// Only the newest timer is kept; ShowSyncFeedback stops the old one before starting
        /// another.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer syncNoticeTimer;

        /// <summary>
        /// Roll from the latest telemetry; SetScreenFrame reads it to choose 90 or 270 degrees for
        /// landscape frames.
        /// </summary>
        private double lastRoll;
        /// <summary>
        /// Portrait or landscape state of the last frame that changed the texture rotation; a
        /// change in this state triggers a recenter without the notice.
        /// </summary>
        private bool wasLandscape;
        /// <summary>
        /// Current brush rotation in degrees: always 0, 90 or 270.
        /// </summary>
        private int currentTextureRotation;

        /// <summary>
        /// Backdrop choices for SetBackground; StudioGrey has no case of its own and uses the
        /// default gradient branch.
        /// </summary>
        public enum StudioBackground
        {
            StudioGrey,
            GreenScreen,
            BlueScreen,
            DarkStudio,
            CleanWhite
        }

        /// <summary>
        /// Visual whose Content SetPhoneModel swaps while its transform group stays the same, so
        /// scale, pose and offset survive a change of model.
        /// </summary>
        private readonly ModelVisual3D phone;
        /// <summary>
        /// Screen material of the most recently built model; SetScreenFrame reassigns its brush
        /// after each frame.
        /// </summary>
        private EmissiveMaterial liveScreenMaterial;

        /// <summary>
        /// Model choices for SetPhoneModel; any value other than the two test values uses the
        /// default builder.
        /// </summary>
        public enum PhoneModelType
        {
            Original,
            Test_iphone,
            Test_samsung
        }

        public PhoneModelType CurrentModelType { get; private set; }

        /// <summary>
        /// Builds the viewport, lights and overlays first, then the phone's transform chain.
        /// SetPhoneModel must run after phone, liveScreenBrush and syncNotice exist, because it
        /// checks phone for null, builds the screen material from the brush and shows the model
        /// notice.
        /// </summary>
        public PhoneScene()
        {
            ClipToBounds = true;
            
            // The first backdrop is a vertical grey gradient, which is a different brush from the
            // one SetBackground gives for StudioGrey.
            Background = new LinearGradientBrush(
                Color.FromRgb(242, 244, 247), 
                Color.FromRgb(212, 216, 222), 
                new System.Windows.Point(0.5, 0), 
                new System.Windows.Point(0.5, 1));

            TranslationEnabled = false;
            Response = 48.0;
            
            // Starts on a generated standby image so the screen shows something before the first
            // frame; Fill stretches every frame across the screen mesh's texture coordinates,
            // whatever the frame's aspect ratio.
            liveScreenBrush = new ImageBrush 
            { 
                ImageSource = CreateDefaultStandbyWallpaper(),
                Stretch = Stretch.Fill,
                AlignmentX = AlignmentX.Center,
                AlignmentY = AlignmentY.Center
            };

            Viewport3D viewport = new Viewport3D();
            // Asks for high-quality bitmap scaling on content drawn in the viewport, including the
            // live screen image.
            RenderOptions.SetBitmapScalingMode(viewport, BitmapScalingMode.HighQuality);
            
            // The camera sits 19.5 units out on +Z and looks at the origin with a 26 degree field
            // of view, so at the identity pose the phone's +Z front faces the viewer.
            viewport.Camera = new PerspectiveCamera 
            {
                Position = new Point3D(0, 0, 19.5),
                LookDirection = new Vector3D(0, 0, -19.5),
                UpDirection = new Vector3D(0, 1, 0),
                FieldOfView = 26.0 
            };
            Children.Add(viewport);
            
            // Studio lighting setup
            Model3DGroup lights = new Model3DGroup();
            // Ambient fill plus four directional lights from different directions, so faces turned
            // away from one light still get light from another.
            lights.Children.Add(new AmbientLight(Color.FromRgb(55, 60, 70)));
            lights.Children.Add(new DirectionalLight(Color.FromRgb(125, 130, 140), new Vector3D(-0.7, -1, -1.8)));
            lights.Children.Add(new DirectionalLight(Color.FromRgb(85, 95, 110), new Vector3D(1.2, -0.4, -1.2)));
            lights.Children.Add(new DirectionalLight(Color.FromRgb(35, 38, 44), new Vector3D(0, 0, -1)));
            lights.Children.Add(new DirectionalLight(Color.FromRgb(75, 85, 100), new Vector3D(0.3, 1.2, 1.8)));
            viewport.Children.Add(new ModelVisual3D { Content = lights });

            sceneStatus = new TextBlock 
            { 
                Text = "",
                Visibility = Visibility.Collapsed,
            };
            Children.Add(sceneStatus);

            // Notice at the top of the scene, hidden by opacity rather than visibility; it ignores
            // hit testing so clicks pass through to the viewport.
            syncNotice = new TextBlock
            {
                Text = "⌖  POSE SYNCED TO CENTER",
                Foreground = new SolidColorBrush(Color.FromRgb(247, 244, 234)),
                Background = new SolidColorBrush(Color.FromArgb(220, 25, 26, 23)),
                Padding = new Thickness(14, 7, 14, 7),
                FontFamily = new FontFamily("Segoe UI Semibold"),
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 18, 0, 0),
                Opacity = 0,
                IsHitTestVisible = false
            };
            Children.Add(syncNotice);

            // Bottom label that AnimateButtonPress shows and later hides by setting its opacity.
            buttonLabel = new TextBlock
            {
                Text = "",
                Foreground = new SolidColorBrush(Color.FromRgb(60, 70, 85)),
                FontFamily = new FontFamily("Segoe UI Semibold"),
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 22),
                Opacity = 0
            };
            Children.Add(buttonLabel);

            // Watermark brand label
            Border brandWatermark = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 16, 14),
                Padding = new Thickness(7, 4, 8, 4),
                Background = new SolidColorBrush(Color.FromArgb(100, 21, 22, 19)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(45, 236, 233, 223)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Opacity = 0.5,
                IsHitTestVisible = false
            };

            StackPanel brandPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };

            // Cube icon drawn from vector geometry at 13 by 13, so it scales without a bitmap.
            System.Windows.Controls.Image cubeImage = new System.Windows.Controls.Image
            {
                Source = new DrawingImage(CreateWatermarkCubeDrawingGroup()),
                Width = 13,
                Height = 13,
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            brandPanel.Children.Add(cubeImage);

            TextBlock brandText = new TextBlock
            {
                Text = "WELREREN / MOTION",
                FontSize = 9.5,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(236, 233, 223)),
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = new FontFamily("Segoe UI, Inter, Arial")
            };
            brandPanel.Children.Add(brandText);

            brandWatermark.Child = brandPanel;
            // The badge is added after the viewport, so it draws on top of the scene and, with hit
            // testing off, never takes clicks.
            Children.Add(brandWatermark);

            phone = new ModelVisual3D();
            phoneRotation = new QuaternionRotation3D(current);
            phoneTranslation = new TranslateTransform3D();
            phoneScale = new ScaleTransform3D(1.0, 1.0, 1.0);
            
            // Order matters: scale, then rotate, then translate. The model is scaled and turned
            // about its own origin, and the offset moves it afterward without being rotated
            // itself.
            Transform3DGroup group = new Transform3DGroup();
            group.Children.Add(phoneScale);
            group.Children.Add(new RotateTransform3D(phoneRotation));
            group.Children.Add(phoneTranslation);
            phone.Transform = group;

            // Builds the default model; this also shows the model notice once at startup.
            SetPhoneModel(PhoneModelType.Original);
            
            viewport.Children.Add(phone);
            
            // Every left click on the viewport goes through OnViewportClick, including clicks on
            // empty background.
            viewport.MouseLeftButtonDown += OnViewportClick;
            viewport.Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Replaces the grid's background brush; the default branch covers StudioGrey and any value
        /// outside the enum.
        /// </summary>
        public void SetBackground(StudioBackground bg)
        {
            switch (bg)
            {
                case StudioBackground.GreenScreen:
                    Background = new SolidColorBrush(Color.FromRgb(82, 149, 98)); // Green
                    break;
                case StudioBackground.BlueScreen:
                    Background = new SolidColorBrush(Color.FromRgb(74, 96, 122)); // Slate Blue
                    break;
                case StudioBackground.DarkStudio:
                    Background = new SolidColorBrush(Color.FromRgb(33, 35, 30)); // Dark
                    break;
                case StudioBackground.CleanWhite:
                    Background = new SolidColorBrush(Color.FromRgb(255, 255, 255)); // White
                    break;
                default:
                    Background = new LinearGradientBrush(
                        Color.FromRgb(247, 244, 234), 
                        Color.FromRgb(236, 233, 223), 
                        new System.Windows.Point(0.4, 0.2), 
                        new System.Windows.Point(0.6, 0.9));
                    break;
            }
        }

        public void SetConnected(bool connected)
        {
            // Switches the text and colour between the live and waiting states.
            sceneStatus.Text = connected ? "MOTION LINK  •  LIVE" : "MOTION LINK  •  WAITING";
            sceneStatus.Foreground = new SolidColorBrush(connected ? 
                Color.FromRgb(16, 160, 100) : 
                Color.FromRgb(140, 150, 165));
        }

        /// <summary>
        /// Sets a new screen image and, for bitmaps, rotates the texture so landscape frames fit
        /// the portrait screen. A frame that is not a bitmap is shown as given and keeps the
        /// previous rotation.
        /// </summary>
        public void SetScreenFrame(ImageSource frame)
        {
            if (frame is BitmapSource bitmap)
            {
                // Landscape means wider than tall, so a square frame counts as portrait.
                bool isLandscape = bitmap.PixelWidth > bitmap.PixelHeight;
                int targetRotation = 0;
                if (isLandscape)
                {
                    // Roll above 20 picks 270 degrees, otherwise 90: for example, roll 35 gives
                    // 270, while roll 0 or -40 gives 90.
                    targetRotation = lastRoll > 20 ? 270 : 90;
                }

                // The brush transform and the recenter change only when the needed rotation
                // differs from the current one, so a run of same-shaped frames does no extra work.
                if (targetRotation != currentTextureRotation)
                {
                    currentTextureRotation = targetRotation;
                    if (targetRotation == 0)
                    {
                        liveScreenBrush.RelativeTransform = null;
                    }
                    else
                    {
                        // Turns the image about the brush centre (0.5, 0.5 in relative units), so
                        // the rotated image stays over the screen area.
                        liveScreenBrush.RelativeTransform = new RotateTransform(targetRotation, 0.5, 0.5);
                    }

                    // A switch between portrait and landscape resets the pose without the notice;
                    // a switch between 90 and 270 alone does not reset it.
                    if (isLandscape != wasLandscape)
                    {
                        wasLandscape = isLandscape;
                        Recenter(false);
                    }
                }
            }
            
            // The frame is set on the shared brush after any rotation change, so the new transform
            // already applies to this frame.
            liveScreenBrush.ImageSource = frame;
            if (liveScreenMaterial != null)
            {
                // Setting Brush to null and back gives the material a changed value even though
                // the same brush instance is reused; only the latest screen material is updated
                // this way.
                liveScreenMaterial.Brush = null;
                liveScreenMaterial.Brush = liveScreenBrush;
            }
        }

        /// <summary>
        /// Per-frame step: picks a valid orientation, applies the yaw calibration, derives the pose
        /// relative to the reference and eases the shown pose toward it, then runs the optional
        /// motion simulation. dt is taken as seconds since the previous call.
        /// </summary>
        public void Update(TelemetryFrame frame, double dt)
        {
            // Roll is stored before any validity check, so SetScreenFrame sees it even when this
            // frame's orientation is rejected.
            lastRoll = frame.Roll;
            Quaternion target = frame.AbsoluteOrientation;
            // AbsoluteOrientation is preferred and GameOrientation is the fallback; if both fail
            // IsValid, the frame changes nothing except lastRoll.
            if (!IsValid(target))
            {
                target = frame.GameOrientation;
            }
            if (!IsValid(target))
            {
                return;
            }

            // Apply user Z-axis (yaw) alignment rotation
            Quaternion alignment = new Quaternion(new Vector3D(0, 0, 1), -frame.CalibrationYaw);
            target = alignment * target;
            // Normalizing keeps rounding drift from the product out of the later inverse and Slerp
            // steps.
            target.Normalize();

            // Recorded before the frozen check, so a Recenter during a freeze captures the live
            // pose.
            lastCorrected = target;
            
            // The first valid pose, or one that arrives after the reference was lost, becomes the
            // reference, so the first shown pose is identity.
            if (!hasReference || !IsValid(reference))
            {
                reference = target;
                hasReference = true;
            }

            if (IsFrozen)
            {
                return;
            }

            // Rotation from the reference to the handset's current pose; when the target equals
            // the reference this is identity and the model faces the camera.
            Quaternion relative = Inverse(reference) * target;
            relative.Normalize();
            
            if (!IsValid(relative))
            {
                return;
            }

            // Easing that does not depend on frame rate: amount = 1 - exp(-Response * dt), with dt
            // clamped to 0.001 to 0.05 s. With Response 48 and dt 0.016, 48 × 0.016 = 0.768 and
            // amount is about 0.54. A 0.2 s gap is treated as 0.05, which gives about 0.91, so
            // even a stall never snaps the pose all the way.
            double amount = 1.0 - Math.Exp(-Response * Math.Max(0.001, Math.Min(dt, 0.05)));
            current = Quaternion.Slerp(current, relative, amount);
            
            // Only a valid result is pushed to the visual; current keeps the Slerp result either
            // way.
            if (IsValid(current))
            {
                phoneRotation.Quaternion = current;
            }

            // The simulation runs only when it is enabled and the acceleration has no NaN or
            // infinite part.
            if (TranslationEnabled && IsFinite(frame.LinearAcceleration))
            {
                // The acceleration is turned by the relative pose, then X and Z are negated and Y
                // is dropped, so only sideways and depth motion remain.
                Vector3D accel = Rotate(relative, frame.LinearAcceleration);
                // Flip X and Z
                accel = new Vector3D(-accel.X, 0, -accel.Z);
                // Parts smaller than 0.08 are zeroed so sensor noise at rest does not build up
                // into drift: for example, 0.05 becomes 0, while 0.12 stays.
                double deadZone = 0.08;
                
                if (Math.Abs(accel.X) < deadZone) accel.X = 0;
                if (Math.Abs(accel.Z) < deadZone) accel.Z = 0;
                
                // Integrates acceleration into velocity with the raw dt; this step is not clamped
                // the way the rotation easing is.
                velocity.X += accel.X * dt;
                velocity.Z += accel.Z * dt;
                velocity.Y = 0;
                
                // Damping, then a spring: velocity decays by exp(-4.5 dt) and is pulled back by 3
                // dt times the position, so the model drifts back to centre once the acceleration
                // stops.
                velocity *= Math.Exp(-4.5 * dt);
                velocity -= position * (3.0 * dt);
                
                // Position integrates from the velocity after damping and spring, so both take
                // effect in the same frame.
                position.X += velocity.X * dt;
                position.Z += velocity.Z * dt;
                position.Y = 0;
                
                // Caps the offset's length at 5 and keeps its direction: for example, (6, 0, 8),
                // of length 10, becomes (3, 0, 4).
                if (position.Length > 5.0)
                {
                    position *= 5.0 / position.Length;
                }
                
                // X is scaled by 6 and Z by 4 into scene units, so the cap allows up to 30 units
                // sideways and 20 in depth.
                phoneTranslation.OffsetX = position.X * 6.0;
                phoneTranslation.OffsetY = 0;
                phoneTranslation.OffsetZ = position.Z * 4.0;
            }
            else
            {
                // If motion is disabled or the acceleration is not finite, this clears the motion
                // state and puts the model back at the origin on this frame.
                position = new Vector3D(0, 0, 0);
                velocity = new Vector3D(0, 0, 0);
                phoneTranslation.OffsetX = 0;
                phoneTranslation.OffsetY = 0;
                phoneTranslation.OffsetZ = 0;
            }
        }

        /// <summary>
        /// Makes the latest aligned pose the new reference, snaps the shown pose to identity at
        /// once without easing, and clears the motion state. phoneTranslation keeps its offsets
        /// until the next Update writes them.
        /// </summary>
        public void Recenter(bool showFeedback = true)
        {
            if (IsValid(lastCorrected))
            {
                reference = lastCorrected;
                hasReference = true;
            }
            else
            {
                // With no valid pose yet, the reference falls back to identity and hasReference is
                // cleared, so the next valid Update adopts its own pose.
                reference = new Quaternion(0, 0, 0, 1);
                hasReference = false;
            }

            current = new Quaternion(0, 0, 0, 1);
            phoneRotation.Quaternion = current;
            velocity = new Vector3D(0, 0, 0);
            position = new Vector3D(0, 0, 0);
            
            if (showFeedback)
            {
                ShowSyncFeedback("⌖  POSE SYNCED TO CENTER");
            }
        }

        /// <summary>
        /// Shows text in the top notice for 1.3 s; a new call before it hides replaces the text and
        /// restarts the full 1.3 s.
        /// </summary>
        public void ShowSyncFeedback(string text = "⌖  POSE SYNCED TO CENTER")
        {
            // Guards calls made before the notice exists; the constructor creates it before the
            // first SetPhoneModel.
            if (syncNotice == null)
            {
                return;
            }
            syncNotice.Text = text;
            syncNotice.Opacity = 1.0;
            if (syncNoticeTimer != null)
            {
                syncNoticeTimer.Stop();
            }
            // Only the newest timer can fire, because the previous one was stopped above.
            syncNoticeTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1300) };
            syncNoticeTimer.Tick += (s, e) =>
            {
                syncNoticeTimer.Stop();
                syncNotice.Opacity = 0.0;
            };
            syncNoticeTimer.Start();
        }

        /// <summary>
        /// Handles a left click according to what the ray hits. A miss or a hit that is not a mesh
        /// recenters with feedback, a side button plays its press, and the phone body recenters
        /// only on a double click.
        /// </summary>
        private void OnViewportClick(object sender, MouseButtonEventArgs e)
        {
            Viewport3D viewport = (Viewport3D)sender;
            System.Windows.Point hitPoint = e.GetPosition(viewport);
            // The cast gives null for hit results that are not mesh hits, and the next check
            // treats that as a miss.
            RayMeshGeometry3DHitTestResult meshHit = VisualTreeHelper.HitTest(viewport, hitPoint) as RayMeshGeometry3DHitTestResult;
            
            if (meshHit == null || meshHit.ModelHit == null)
            {
                Recenter(true);
                return;
            }

            GeometryModel3D geoModel = meshHit.ModelHit as GeometryModel3D;
            if (geoModel == null)
            {
                Recenter(true);
                return;
            }

            // Reference comparisons against the fields set by the latest build; parts of earlier
            // models are no longer in the scene.
            if (geoModel == volumeUpButton)
            {
                AnimateButtonPress(volumeUpPress, 0.04, "VOLUME UP");
            }
            else if (geoModel == volumeDownButton)
            {
                AnimateButtonPress(volumeDownPress, 0.04, "VOLUME DOWN");
            }
            else if (geoModel == powerButton)
            {
                // The power press uses the opposite sign from the volume presses.
                AnimateButtonPress(powerPress, -0.04, "POWER");
            }
            else
            {
                // A single click on the body does nothing; a ClickCount of 2 or more recenters.
                if (e.ClickCount >= 2)
                {
                    Recenter(true);
                }
            }
        }

        /// <summary>
        /// Moves the button by depth on X for 150 ms and shows its label, then resets the button
        /// and waits another 600 ms before hiding the label, so the label shows for about 750 ms.
        /// </summary>
        private void AnimateButtonPress(TranslateTransform3D press, double depth, string label)
        {
            press.OffsetX = depth;
            buttonLabel.Text = "▶  " + label;
            buttonLabel.Opacity = 1.0;

            // Each press creates its own timers, so a fade scheduled by an earlier press still
            // hides the label at its own time, even if a newer press has just shown it.
            System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(150);
            timer.Tick += (s, args) =>
            {
                timer.Stop();
                press.OffsetX = 0;
                
                System.Windows.Threading.DispatcherTimer fadeTimer = new System.Windows.Threading.DispatcherTimer();
                fadeTimer.Interval = TimeSpan.FromMilliseconds(600);
                fadeTimer.Tick += (s2, args2) =>
                {
                    fadeTimer.Stop();
                    buttonLabel.Opacity = 0.0;
                };
                fadeTimer.Start();
            };
            timer.Start();
        }

        /// <summary>
        /// Records the type, builds a fresh Model3DGroup and swaps it into the phone visual. As a
        /// side effect, the builder reassigns the button fields and liveScreenMaterial, and the
        /// screen keeps showing the shared brush.
        /// </summary>
        public void SetPhoneModel(PhoneModelType type)
        {
            CurrentModelType = type;
            // The type is stored before the null check, so CurrentModelType reflects the request
            // even when phone is not ready.
            if (phone == null) return;

            Model3DGroup modelGroup;
            switch (type)
            {
                case PhoneModelType.Test_iphone:
                    modelGroup = CreateIPhone16Pro();
                    break;
                case PhoneModelType.Test_samsung:
                    modelGroup = CreateSamsungS24Ultra();
                    break;
                default:
                    modelGroup = CreateOriginalPhone();
                    break;
            }
            phone.Content = modelGroup;

            // The notice text is chosen from the same type as the switch above, with the default
            // label for every other value.
            string typeLabel = "ORIGINAL PHONE";
            if (type == PhoneModelType.Test_iphone) typeLabel = "APPLE iPHONE 16 PRO";
            else if (type == PhoneModelType.Test_samsung) typeLabel = "SAMSUNG GALAXY S24 ULTRA";

            ShowSyncFeedback("📱 MODEL: " + typeLabel);
        }

        /// <summary>
        /// Looks for fileName in a "3d Phones" folder at a fixed list of places relative to the
        /// app's base directory and the current directory, trying them in order. The first file
        /// that exists is loaded by GlbLoader with a new live screen material; if none exists, the
        /// built-in default model is returned.
        /// </summary>
        private Model3DGroup LoadGlbModel(string fileName)
        {
            string[] candidates = new string[]
            {
                System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "3d Phones", fileName),
                System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "3d Phones", fileName),
                System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "3d Phones", fileName),
                System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "desktop", "3d Phones", fileName),
                System.IO.Path.Combine(Environment.CurrentDirectory, "desktop", "3d Phones", fileName),
                System.IO.Path.Combine(Environment.CurrentDirectory, "3d Phones", fileName),
                System.IO.Path.Combine(@"c:\Users\devuser\Documents\ChatGPT\WELREREN\desktop\3d Phones", fileName)
            };

            foreach (string path in candidates)
            {
                if (System.IO.File.Exists(path))
                {
                    return GlbLoader.Load(path, LiveScreenMaterial());
                }
            }
            return CreateOriginalPhone();
        }

        /// <summary>
        /// Assembles the default model from centred prisms and cylinders, each placed by its own
        /// offset. The parts stack along Z: the body is centred on 0 with depth 0.26 (±0.13), the
        /// back glass sits just behind at -0.142, the front glass at 0.145 and the live screen
        /// further out at 0.162, so the screen stays in front of the glass. Camera parts sit on the
        /// back, at negative Z.
        /// </summary>
        private Model3DGroup CreateOriginalPhone()
        {
            Model3DGroup group = new Model3DGroup();

            // Each build makes new material instances; the metal and glass materials mix a diffuse
            // colour with a specular highlight of the given power.
            Material titanium = MetalMaterial(Color.FromRgb(26, 35, 48), Color.FromRgb(110, 135, 175), 85);
            Material titaniumLight = MetalMaterial(Color.FromRgb(36, 48, 65), Color.FromRgb(145, 175, 215), 105);
            Material glass = GlassMaterial(Color.FromRgb(16, 22, 32), Color.FromRgb(75, 95, 130));
            Material cameraPlate = MetalMaterial(Color.FromRgb(22, 30, 42), Color.FromRgb(95, 120, 155), 95);
            Material lensMetal = MetalMaterial(Color.FromRgb(55, 70, 92), Color.FromRgb(175, 205, 240), 130);
            Material lensGlass = GlassMaterial(Color.FromRgb(4, 8, 16), Color.FromRgb(100, 160, 230));

            // 1. Thin rugged titanium body
            group.Children.Add(CreateRoundedPrism(2.30, 5.12, 0.26, 0.26, 9, titanium, new Vector3D(0, 0, 0)));

            // 2. Back glass
            group.Children.Add(CreateRoundedPrism(2.22, 5.04, 0.03, 0.23, 9, glass, new Vector3D(0, 0, -0.142)));

            // 3. Front glass display
            group.Children.Add(CreateRoundedPrism(2.22, 5.04, 0.026, 0.24, 10, ScreenMaterial(), new Vector3D(0, 0, 0.145)));

            // 4. Live screen plane
            group.Children.Add(CreateRoundedPrism(2.10, 4.90, 0.010, 0.18, 10, LiveScreenMaterial(), new Vector3D(0, -0.005, 0.162)));

            // 5. Front camera and earpiece
            group.Children.Add(CreateCylinder(0.058, 0.012, 28, lensGlass, new Vector3D(0, 2.30, 0.178)));
            group.Children.Add(CreateRoundedPrism(0.40, 0.018, 0.012, 0.008, 3, Material(Color.FromRgb(8, 11, 15)), new Vector3D(0, 2.44, 0.175)));

            // 6. Side buttons
            volumeUpPress = new TranslateTransform3D();
            // Buttons are built at the origin and placed by a translate in their own group, with
            // the press transform after it, so a press offset adds to the rest position instead of
            // replacing it.
            volumeUpButton = CreateRoundedPrism(0.042, 0.42, 0.10, 0.018, 3, titaniumLight, new Vector3D(0, 0, 0));
            Transform3DGroup upGroup = new Transform3DGroup();
            upGroup.Children.Add(new TranslateTransform3D(-1.175, 0.92, 0.008));
            upGroup.Children.Add(volumeUpPress);
            volumeUpButton.Transform = upGroup;
            group.Children.Add(volumeUpButton);

            volumeDownPress = new TranslateTransform3D();
            volumeDownButton = CreateRoundedPrism(0.042, 0.32, 0.10, 0.018, 3, titaniumLight, new Vector3D(0, 0, 0));
            Transform3DGroup downGroup = new Transform3DGroup();
            downGroup.Children.Add(new TranslateTransform3D(-1.175, 0.38, 0.008));
            downGroup.Children.Add(volumeDownPress);
            volumeDownButton.Transform = downGroup;
            group.Children.Add(volumeDownButton);

            powerPress = new TranslateTransform3D();
            powerButton = CreateRoundedPrism(0.042, 0.58, 0.11, 0.018, 3, titaniumLight, new Vector3D(0, 0, 0));
            Transform3DGroup powerGroup = new Transform3DGroup();
            powerGroup.Children.Add(new TranslateTransform3D(1.175, 0.66, 0.008));
            powerGroup.Children.Add(powerPress);
            powerButton.Transform = powerGroup;
            group.Children.Add(powerButton);

            // 7. Bottom modular end
            group.Children.Add(CreateRoundedPrism(0.38, 0.03, 0.08, 0.014, 3, Material(Color.FromRgb(4, 7, 11)), new Vector3D(0, -2.57, 0.008)));
            // Five slots 0.10 apart on X, at 0.48, 0.58, 0.68, 0.78 and 0.88, plus one more slot
            // at -0.56.
            for (int i = 0; i < 5; i++)
                group.Children.Add(CreateRoundedPrism(0.042, 0.026, 0.07, 0.008, 2, Material(Color.FromRgb(5, 8, 12)), new Vector3D(0.48 + i * 0.10, -2.57, 0.008)));
            group.Children.Add(CreateRoundedPrism(0.042, 0.026, 0.07, 0.008, 2, Material(Color.FromRgb(5, 8, 12)), new Vector3D(-0.56, -2.57, 0.008)));

            // 8. Premium Camera housing
            group.Children.Add(CreateRoundedPrism(1.02, 1.28, 0.05, 0.18, 9, cameraPlate, new Vector3D(-0.58, 1.70, -0.172)));
            // Three lens rings in an L shape: two at y 1.95 (x -0.78 and -0.38) and one below at y
            // 1.50.
            AddLens(group, -0.78, 1.95, lensMetal, lensGlass);
            AddLens(group, -0.38, 1.95, lensMetal, lensGlass);
            AddLens(group, -0.78, 1.50, lensMetal, lensGlass);
            group.Children.Add(CreateCylinder(0.085, 0.030, 28, Material(Color.FromRgb(237, 231, 194)), new Vector3D(-0.38, 1.54, -0.202)));
            group.Children.Add(CreateCylinder(0.050, 0.030, 24, lensGlass, new Vector3D(-0.38, 1.35, -0.202)));

            return group;
        }

        /// <summary>
        /// Stacks four cylinders at one (x, y): an outer ring, a dark recess, the glass and a small
        /// off-centre glint. Each part is centred further toward -Z, so from the back the glass
        /// covers the recess and the glint sits outermost.
        /// </summary>
        private static void AddLens(Model3DGroup group, double x, double y, Material ring, Material glass)
        {
            group.Children.Add(CreateCylinder(0.205, 0.045, 36, ring, new Vector3D(x, y, -0.198)));
            group.Children.Add(CreateCylinder(0.170, 0.016, 32, Material(Color.FromRgb(10, 12, 16)), new Vector3D(x, y, -0.222)));
            group.Children.Add(CreateCylinder(0.148, 0.024, 36, glass, new Vector3D(x, y, -0.225)));
            // Lens glint
            group.Children.Add(CreateCylinder(0.038, 0.006, 20, Material(Color.FromArgb(80, 140, 195, 240)), new Vector3D(x - 0.038, y + 0.038, -0.240)));
        }

        /// <summary>
        /// Uses the same layering as the default model with a wider body (2.38 by 5.16 by 0.24,
        /// spanning ±0.12 in Z) and a larger corner radius. It adds an extra part on the left side
        /// that is not a hit target, and it points the volume and power fields at its own buttons.
        /// </summary>
        private Model3DGroup CreateIPhone16Pro()
        {
            Model3DGroup group = new Model3DGroup();

            // Titanium materials
            Material titanium = MetalMaterial(Color.FromRgb(26, 35, 48), Color.FromRgb(110, 135, 175), 85);
            Material titaniumLight = MetalMaterial(Color.FromRgb(36, 48, 65), Color.FromRgb(145, 175, 215), 105);
            Material glass = GlassMaterial(Color.FromRgb(16, 22, 32), Color.FromRgb(75, 95, 130));
            Material cameraPlate = MetalMaterial(Color.FromRgb(22, 30, 42), Color.FromRgb(95, 120, 155), 95);
            Material lensMetal = MetalMaterial(Color.FromRgb(55, 70, 92), Color.FromRgb(175, 205, 240), 130);
            Material lensGlass = GlassMaterial(Color.FromRgb(4, 8, 16), Color.FromRgb(100, 160, 230));

            // 1. Rugged titanium body frame - 2.38 wide, 5.16 tall, 0.24 thick
            group.Children.Add(CreateRoundedPrism(2.38, 5.16, 0.24, 0.30, 10, titanium, new Vector3D(0, 0, 0)));

            // 2. Back glass plate
            group.Children.Add(CreateRoundedPrism(2.30, 5.08, 0.028, 0.27, 10, glass, new Vector3D(0, 0, -0.132)));

            // 3. Front glass display plate
            group.Children.Add(CreateRoundedPrism(2.30, 5.08, 0.024, 0.27, 10, ScreenMaterial(), new Vector3D(0, 0, 0.132)));

            // 4. Edge-to-edge OLED screen plane
            group.Children.Add(CreateRoundedPrism(2.18, 4.96, 0.010, 0.21, 10, LiveScreenMaterial(), new Vector3D(0, -0.002, 0.148)));

            // 5. Dynamic Island (front display)
            group.Children.Add(CreateRoundedPrism(0.34, 0.068, 0.010, 0.034, 6, Material(Color.FromRgb(2, 2, 3)), new Vector3D(0, 2.34, 0.152)));
            group.Children.Add(CreateCylinder(0.022, 0.008, 20, Material(Color.FromArgb(120, 12, 18, 30)), new Vector3D(-0.08, 2.34, 0.156)));

            // 6. Front Speaker Grille
            group.Children.Add(CreateRoundedPrism(0.32, 0.010, 0.008, 0.004, 2, Material(Color.FromRgb(10, 12, 16)), new Vector3D(0, 2.49, 0.145)));

            // 7. Side buttons
            Material buttonMetal = titaniumLight;
            
            // Action button
            group.Children.Add(CreateRoundedPrism(0.042, 0.24, 0.080, 0.018, 3, buttonMetal, new Vector3D(-1.215, 1.46, 0.008)));
            
            // Same pattern as the default model: the rest translate comes first and the press
            // transform after it.
            volumeUpPress = new TranslateTransform3D();
            volumeUpButton = CreateRoundedPrism(0.042, 0.40, 0.090, 0.018, 3, buttonMetal, new Vector3D(0, 0, 0));
            Transform3DGroup upGroup = new Transform3DGroup();
            upGroup.Children.Add(new TranslateTransform3D(-1.215, 0.95, 0.008));
            upGroup.Children.Add(volumeUpPress);
            volumeUpButton.Transform = upGroup;
            group.Children.Add(volumeUpButton);

            volumeDownPress = new TranslateTransform3D();
            volumeDownButton = CreateRoundedPrism(0.042, 0.40, 0.090, 0.018, 3, buttonMetal, new Vector3D(0, 0, 0));
            Transform3DGroup downGroup = new Transform3DGroup();
            downGroup.Children.Add(new TranslateTransform3D(-1.215, 0.45, 0.008));
            downGroup.Children.Add(volumeDownPress);
            volumeDownButton.Transform = downGroup;
            group.Children.Add(volumeDownButton);

            powerPress = new TranslateTransform3D();
            powerButton = CreateRoundedPrism(0.042, 0.62, 0.100, 0.018, 3, buttonMetal, new Vector3D(0, 0, 0));
            Transform3DGroup powerGroup = new Transform3DGroup();
            powerGroup.Children.Add(new TranslateTransform3D(1.215, 0.72, 0.008));
            powerGroup.Children.Add(powerPress);
            powerButton.Transform = powerGroup;
            group.Children.Add(powerButton);

            // 8. Bottom port end (USB-C)
            group.Children.Add(CreateRoundedPrism(0.36, 0.028, 0.080, 0.014, 3, Material(Color.FromRgb(4, 6, 8)), new Vector3D(0, -2.59, 0.008)));
            // Two rows of holes on either side of the port: three stepping left from x -0.52 by
            // 0.09, and five stepping right from x 0.42.
            for (int i = 0; i < 3; i++)
                group.Children.Add(CreateCylinder(0.024, 0.060, 16, Material(Color.FromRgb(6, 8, 10)), new Vector3D(-0.52 - i * 0.09, -2.59, 0.008)));
            for (int i = 0; i < 5; i++)
                group.Children.Add(CreateCylinder(0.024, 0.060, 16, Material(Color.FromRgb(6, 8, 10)), new Vector3D(0.42 + i * 0.09, -2.59, 0.008)));

            // 9. Camera island (3 lenses)
            group.Children.Add(CreateRoundedPrism(1.26, 1.26, 0.042, 0.24, 9, cameraPlate, new Vector3D(-0.52, 1.82, -0.162)));
            // Three lenses in a triangle: two stacked at x -0.74, and one at x -0.28, level with
            // the island's centre at y 1.82.
            AddAppleLens(group, -0.74, 2.12, lensMetal, lensGlass);
            AddAppleLens(group, -0.74, 1.52, lensMetal, lensGlass);
            AddAppleLens(group, -0.28, 1.82, lensMetal, lensGlass);
            group.Children.Add(CreateCylinder(0.082, 0.026, 28, Material(Color.FromRgb(248, 242, 222)), new Vector3D(-0.28, 2.22, -0.186)));
            group.Children.Add(CreateCylinder(0.068, 0.020, 24, Material(Color.FromRgb(16, 18, 22)), new Vector3D(-0.28, 1.42, -0.186)));
            group.Children.Add(CreateCylinder(0.020, 0.016, 16, Material(Color.FromRgb(8, 10, 12)), new Vector3D(-0.46, 1.82, -0.186)));

            return group;
        }

        /// <summary>
        /// Same four-layer lens as AddLens with slightly larger radii and Z positions matched to
        /// this model's thinner back.
        /// </summary>
        private static void AddAppleLens(Model3DGroup group, double x, double y, Material ring, Material glass)
        {
            group.Children.Add(CreateCylinder(0.225, 0.048, 36, ring, new Vector3D(x, y, -0.186)));
            group.Children.Add(CreateCylinder(0.185, 0.018, 32, Material(Color.FromRgb(10, 11, 14)), new Vector3D(x, y, -0.212)));
            group.Children.Add(CreateCylinder(0.160, 0.026, 36, glass, new Vector3D(x, y, -0.216)));
            group.Children.Add(CreateCylinder(0.040, 0.006, 20, Material(Color.FromArgb(90, 130, 200, 250)), new Vector3D(x - 0.042, y + 0.042, -0.232)));
        }

        /// <summary>
        /// A squarer body with corner radius 0.08, and the hit-target volume and power buttons both
        /// on the right side at x 1.245.
        /// </summary>
        private Model3DGroup CreateSamsungS24Ultra()
        {
            Model3DGroup group = new Model3DGroup();

            Material titanium = MetalMaterial(Color.FromRgb(26, 35, 48), Color.FromRgb(110, 135, 175), 85);
            Material titaniumLight = MetalMaterial(Color.FromRgb(36, 48, 65), Color.FromRgb(145, 175, 215), 105);
            Material glass = GlassMaterial(Color.FromRgb(16, 22, 32), Color.FromRgb(75, 95, 130));
            Material lensMetal = MetalMaterial(Color.FromRgb(55, 70, 92), Color.FromRgb(175, 205, 240), 130);
            Material lensGlass = GlassMaterial(Color.FromRgb(4, 8, 16), Color.FromRgb(100, 160, 230));

            // 1. Metal body frame - 2.44 wide, 5.22 tall, 0.24 thick
            group.Children.Add(CreateRoundedPrism(2.44, 5.22, 0.24, 0.08, 6, titanium, new Vector3D(0, 0, 0)));

            // 2. Back plate
            group.Children.Add(CreateRoundedPrism(2.38, 5.16, 0.028, 0.07, 6, glass, new Vector3D(0, 0, -0.132)));

            // 3. Front glass
            group.Children.Add(CreateRoundedPrism(2.38, 5.16, 0.024, 0.07, 6, ScreenMaterial(), new Vector3D(0, 0, 0.132)));

            // 4. Live screen
            group.Children.Add(CreateRoundedPrism(2.30, 5.08, 0.010, 0.05, 6, LiveScreenMaterial(), new Vector3D(0, 0, 0.148)));

            // 5. Hole-punch camera on front
            group.Children.Add(CreateCylinder(0.048, 0.014, 28, lensGlass, new Vector3D(0, 2.38, 0.156)));
            group.Children.Add(CreateCylinder(0.018, 0.006, 20, Material(Color.FromArgb(90, 110, 170, 230)), new Vector3D(-0.012, 2.392, 0.164)));
            
            // 6. Speaker Grille
            group.Children.Add(CreateRoundedPrism(0.40, 0.012, 0.010, 0.005, 2, Material(Color.FromRgb(10, 12, 15)), new Vector3D(0, 2.54, 0.145)));

            // 7. Side buttons (Volume and Power on the right)
            Material buttonMetal = titaniumLight;
            
            // Same rest-plus-press transform pattern as the other builders, here on the right
            // side.
            volumeUpPress = new TranslateTransform3D();
            volumeUpButton = CreateRoundedPrism(0.042, 0.68, 0.090, 0.018, 3, buttonMetal, new Vector3D(0, 0, 0));
            Transform3DGroup upGroup = new Transform3DGroup();
            upGroup.Children.Add(new TranslateTransform3D(1.245, 1.02, 0.008));
            upGroup.Children.Add(volumeUpPress);
            volumeUpButton.Transform = upGroup;
            group.Children.Add(volumeUpButton);

            powerPress = new TranslateTransform3D();
            powerButton = CreateRoundedPrism(0.042, 0.46, 0.090, 0.018, 3, buttonMetal, new Vector3D(0, 0, 0));
            Transform3DGroup powerGroup = new Transform3DGroup();
            powerGroup.Children.Add(new TranslateTransform3D(1.245, 0.42, 0.008));
            powerGroup.Children.Add(powerPress);
            powerButton.Transform = powerGroup;
            group.Children.Add(powerButton);
            
            // 8. S Pen insert on bottom
            group.Children.Add(CreateRoundedPrism(0.18, 0.026, 0.100, 0.010, 3, MetalMaterial(Color.FromRgb(85, 88, 96), Color.FromRgb(220, 225, 235), 110), new Vector3D(-0.84, -2.62, 0.008)));

            // 9. Bottom port (USB-C) and Speaker grilles
            group.Children.Add(CreateRoundedPrism(0.36, 0.028, 0.080, 0.014, 3, Material(Color.FromRgb(4, 6, 8)), new Vector3D(0, -2.62, 0.008)));
            group.Children.Add(CreateRoundedPrism(0.48, 0.018, 0.060, 0.008, 2, Material(Color.FromRgb(6, 8, 10)), new Vector3D(0.52, -2.62, 0.008)));

            // 10. Rear camera lenses
            AddSamsungLens(group, -0.72, 2.14, 0.215, lensMetal, lensGlass);
            AddSamsungLens(group, -0.72, 1.58, 0.215, lensMetal, lensGlass);
            AddSamsungLens(group, -0.72, 1.02, 0.215, lensMetal, lensGlass);
            AddSamsungLens(group, -0.28, 2.14, 0.145, lensMetal, lensGlass);

            // 11. Flash
            group.Children.Add(CreateCylinder(0.145, 0.036, 32, lensMetal, new Vector3D(-0.28, 1.58, -0.150)));
            group.Children.Add(CreateCylinder(0.115, 0.014, 28, Material(Color.FromRgb(12, 14, 18)), new Vector3D(-0.28, 1.58, -0.170)));
            group.Children.Add(CreateCylinder(0.045, 0.018, 24, Material(Color.FromRgb(246, 240, 220)), new Vector3D(-0.28, 1.58, -0.178)));

            return group;
        }

        /// <summary>
        /// A lens sized by radius: the recess is 0.82 of it, the glass 0.70 and the glint 0.20,
        /// with the glint shifted up and left by 0.18 radius. For example, radius 0.215 gives a
        /// glass radius of about 0.15.
        /// </summary>
        private static void AddSamsungLens(Model3DGroup group, double x, double y, double radius, Material ring, Material glass)
        {
            group.Children.Add(CreateCylinder(radius, 0.042, 36, ring, new Vector3D(x, y, -0.152)));
            group.Children.Add(CreateCylinder(radius * 0.82, 0.018, 32, Material(Color.FromRgb(8, 10, 14)), new Vector3D(x, y, -0.174)));
            group.Children.Add(CreateCylinder(radius * 0.70, 0.024, 36, glass, new Vector3D(x, y, -0.178)));
            // Lens glint reflection
            group.Children.Add(CreateCylinder(radius * 0.20, 0.006, 20, Material(Color.FromArgb(90, 110, 180, 240)), new Vector3D(x - radius * 0.18, y + radius * 0.18, -0.192)));
        }

        /// <summary>
        /// Overload that leaves the box centred at the origin.
        /// </summary>
        private static GeometryModel3D CreateBox(double sx, double sy, double sz, Material material)
        {
            return CreateBox(sx, sy, sz, material, new Vector3D(0, 0, 0));
        }

        /// <summary>
        /// An axis-aligned box centred at the origin and then moved by offset; each face gets its
        /// own four vertices, so normals stay flat per face instead of being shared at the corners.
        /// </summary>
        private static GeometryModel3D CreateBox(double sx, double sy, double sz, Material material, Vector3D offset)
        {
            double hx = sx / 2, hy = sy / 2, hz = sz / 2;
            MeshGeometry3D mesh = new MeshGeometry3D();
            
            // Front
            AddFace(mesh, new Point3D(-hx, -hy, hz), new Point3D(hx, -hy, hz), new Point3D(hx, hy, hz), new Point3D(-hx, hy, hz), new Vector3D(0, 0, 1));
            // Back
            AddFace(mesh, new Point3D(hx, -hy, -hz), new Point3D(-hx, -hy, -hz), new Point3D(-hx, hy, -hz), new Point3D(hx, hy, -hz), new Vector3D(0, 0, -1));
            // Left
            AddFace(mesh, new Point3D(-hx, -hy, -hz), new Point3D(-hx, -hy, hz), new Point3D(-hx, hy, hz), new Point3D(-hx, hy, -hz), new Vector3D(-1, 0, 0));
            // Right
            AddFace(mesh, new Point3D(hx, -hy, hz), new Point3D(hx, -hy, -hz), new Point3D(hx, hy, -hz), new Point3D(hx, hy, hz), new Vector3D(1, 0, 0));
            // Top
            AddFace(mesh, new Point3D(-hx, hy, hz), new Point3D(hx, hy, hz), new Point3D(hx, hy, -hz), new Point3D(-hx, hy, -hz), new Vector3D(0, 1, 0));
            // Bottom
            AddFace(mesh, new Point3D(-hx, -hy, -hz), new Point3D(hx, -hy, -hz), new Point3D(hx, -hy, hz), new Point3D(-hx, -hy, hz), new Vector3D(0, -1, 0));

            // The same material on both sides, so triangles seen from behind still render.
            GeometryModel3D model = new GeometryModel3D(mesh, material) { BackMaterial = material };
            model.Transform = new TranslateTransform3D(offset);
            return model;
        }

        /// <summary>
        /// Extrudes a rounded rectangle along Z between ±depth/2, with a triangle fan on each cap
        /// and one quad per outline edge for the walls, then moves it by offset. The outline has 4
        /// × (segments + 1) points: for example, 9 segments give 40 points, so each cap has 41
        /// vertices and 40 triangles, and there are 40 wall quads.
        /// </summary>
        private static GeometryModel3D CreateRoundedPrism(double width, double height, double depth, double radius, int cornerSegments, Material material, Vector3D offset)
        {
            // Limits the radius to between 0 and 49% of the shorter side, so opposite corners
            // never overlap: for example, a 0.34 by 0.068 part with radius 0.034 is cut to 0.068 ×
            // 0.49 = 0.03332.
            radius = Math.Max(0, Math.Min(radius, Math.Min(width, height) * 0.49));
            // Each corner arc has at least 2 segments.
            cornerSegments = Math.Max(2, cornerSegments);
            List<System.Windows.Point> outline = RoundedOutline(width, height, radius, cornerSegments);
            MeshGeometry3D mesh = new MeshGeometry3D();

            double front = depth / 2;
            double back = -depth / 2;

            // Front cap: a centre vertex, then the outline, all with +Z normals. UVs map x from 0
            // to 1 left to right and y from 0 to 1 top to bottom, so the image is upright when
            // seen from the front.
            int frontCenter = mesh.Positions.Count;
            mesh.Positions.Add(new Point3D(0, 0, front));
            mesh.Normals.Add(new Vector3D(0, 0, 1));
            mesh.TextureCoordinates.Add(new System.Windows.Point(0.5, 0.5));
            int frontOuter = mesh.Positions.Count;
            foreach (System.Windows.Point p in outline)
            {
                mesh.Positions.Add(new Point3D(p.X, p.Y, front));
                mesh.Normals.Add(new Vector3D(0, 0, 1));
                mesh.TextureCoordinates.Add(new System.Windows.Point(p.X / width + 0.5, 0.5 - p.Y / height));
            }
            for (int i = 0; i < outline.Count; i++)
            {
                int next = (i + 1) % outline.Count;
                // The fan order centre, i, next follows the counterclockwise outline, which makes
                // these triangles face +Z.
                mesh.TriangleIndices.Add(frontCenter);
                mesh.TriangleIndices.Add(frontOuter + i);
                mesh.TriangleIndices.Add(frontOuter + next);
            }

            // The back cap repeats the outline at -depth/2 with U mirrored, so an image reads the
            // right way round from behind.
            int backCenter = mesh.Positions.Count;
            mesh.Positions.Add(new Point3D(0, 0, back));
            mesh.Normals.Add(new Vector3D(0, 0, -1));
            mesh.TextureCoordinates.Add(new System.Windows.Point(0.5, 0.5));
            int backOuter = mesh.Positions.Count;
            foreach (System.Windows.Point p in outline)
            {
                mesh.Positions.Add(new Point3D(p.X, p.Y, back));
                mesh.Normals.Add(new Vector3D(0, 0, -1));
                mesh.TextureCoordinates.Add(new System.Windows.Point(0.5 - p.X / width, 0.5 - p.Y / height));
            }
            for (int i = 0; i < outline.Count; i++)
            {
                int next = (i + 1) % outline.Count;
                // Winding is reversed (centre, next, i), so the back triangles face -Z.
                mesh.TriangleIndices.Add(backCenter);
                mesh.TriangleIndices.Add(backOuter + next);
                mesh.TriangleIndices.Add(backOuter + i);
            }

            // Each wall quad gets its own four vertices, so the walls do not share normals with
            // the caps.
            for (int i = 0; i < outline.Count; i++)
            {
                System.Windows.Point p1 = outline[i];
                System.Windows.Point p2 = outline[(i + 1) % outline.Count];
                // The normal points from the origin through the edge's midpoint, which is outward
                // for this centred outline; the length check avoids normalizing a near-zero
                // vector.
                Vector3D normal = new Vector3D(p1.X + p2.X, p1.Y + p2.Y, 0);
                if (normal.LengthSquared > 0.0001) normal.Normalize();
                
                int start = mesh.Positions.Count;
                mesh.Positions.Add(new Point3D(p1.X, p1.Y, back));
                mesh.Positions.Add(new Point3D(p2.X, p2.Y, back));
                mesh.Positions.Add(new Point3D(p2.X, p2.Y, front));
                mesh.Positions.Add(new Point3D(p1.X, p1.Y, front));
                for (int n = 0; n < 4; n++)
                {
                    mesh.Normals.Add(normal);
                }
                mesh.TextureCoordinates.Add(new System.Windows.Point(0, 1));
                mesh.TextureCoordinates.Add(new System.Windows.Point(1, 1));
                mesh.TextureCoordinates.Add(new System.Windows.Point(1, 0));
                mesh.TextureCoordinates.Add(new System.Windows.Point(0, 0));
                mesh.TriangleIndices.Add(start);
                mesh.TriangleIndices.Add(start + 1);
                mesh.TriangleIndices.Add(start + 2);
                mesh.TriangleIndices.Add(start);
                mesh.TriangleIndices.Add(start + 2);
                mesh.TriangleIndices.Add(start + 3);
            }

            GeometryModel3D model = new GeometryModel3D(mesh, material) { BackMaterial = material };
            model.Transform = new TranslateTransform3D(offset);
            return model;
        }

        /// <summary>
        /// Walks four quarter arcs counterclockwise, starting at the top-right corner. Corner
        /// centres are inset by radius, and each arc runs from its start angle to start + 90
        /// degrees in segments + 1 points, so consecutive arcs join through the straight sides. For
        /// example, width 2, height 4 and radius 0.5 give a first point of (1, 1.5), and the
        /// top-right arc ends at (0.5, 2).
        /// </summary>
        private static List<System.Windows.Point> RoundedOutline(double width, double height, double radius, int segments)
        {
            List<System.Windows.Point> points = new List<System.Windows.Point>();
            double halfW = width / 2;
            double halfH = height / 2;

            double[] cx = { halfW - radius, -halfW + radius, -halfW + radius, halfW - radius };
            double[] cy = { halfH - radius, halfH - radius, -halfH + radius, -halfH + radius };
            double[] start = { 0, 90, 180, 270 };

            for (int corner = 0; corner < 4; corner++)
            {
                for (int i = 0; i <= segments; i++)
                {
                    double angle = (start[corner] + 90.0 * i / segments) * Math.PI / 180;
                    points.Add(new System.Windows.Point(cx[corner] + Math.Cos(angle) * radius, cy[corner] + Math.Sin(angle) * radius));
                }
            }

            return points;
        }

        /// <summary>
        /// A cylinder along Z between ±depth/2, with one side quad per segment and a cap at
        /// +depth/2, then moved by offset. Side normals use each segment's middle angle, giving
        /// flat facets: for example, 36 segments are 10 degrees apart.
        /// </summary>
        private static GeometryModel3D CreateCylinder(double radius, double depth, int segments, Material material, Vector3D offset)
        {
            MeshGeometry3D mesh = new MeshGeometry3D();
            
            for (int i = 0; i < segments; i++)
            {
                double a0 = 2 * Math.PI * i / segments;
                double a1 = 2 * Math.PI * (i + 1) / segments;
                
                Point3D p0 = new Point3D(Math.Cos(a0) * radius, Math.Sin(a0) * radius, -depth / 2);
                Point3D p1 = new Point3D(Math.Cos(a1) * radius, Math.Sin(a1) * radius, -depth / 2);
                Point3D p2 = new Point3D(Math.Cos(a1) * radius, Math.Sin(a1) * radius, depth / 2);
                Point3D p3 = new Point3D(Math.Cos(a0) * radius, Math.Sin(a0) * radius, depth / 2);

                AddFace(mesh, p0, p1, p2, p3, new Vector3D(Math.Cos((a0 + a1) / 2), Math.Sin((a0 + a1) / 2), 0));
                // The cap triangle is passed as a quad whose fourth corner repeats the centre, so
                // AddFace's second triangle has zero area.
                AddFace(mesh, new Point3D(0, 0, depth / 2), p3, p2, new Point3D(0, 0, depth / 2), new Vector3D(0, 0, 1));
            }

            GeometryModel3D model = new GeometryModel3D(mesh, material) { BackMaterial = material };
            model.Transform = new TranslateTransform3D(offset);
            return model;
        }

        /// <summary>
        /// Appends a quad as four new vertices with one shared normal and full 0 to 1 UVs, split
        /// into triangles (a, b, c) and (a, c, d). The corners must be given counterclockwise as
        /// seen from the side the quad should face.
        /// </summary>
        private static void AddFace(MeshGeometry3D mesh, Point3D a, Point3D b, Point3D c, Point3D d, Vector3D normal)
        {
            int start = mesh.Positions.Count;
            mesh.Positions.Add(a);
            mesh.Positions.Add(b);
            mesh.Positions.Add(c);
            mesh.Positions.Add(d);
            
            mesh.Normals.Add(normal);
            mesh.Normals.Add(normal);
            mesh.Normals.Add(normal);
            mesh.Normals.Add(normal);
            
            mesh.TextureCoordinates.Add(new System.Windows.Point(0, 1));
            mesh.TextureCoordinates.Add(new System.Windows.Point(1, 1));
            mesh.TextureCoordinates.Add(new System.Windows.Point(1, 0));
            mesh.TextureCoordinates.Add(new System.Windows.Point(0, 0));
            
            mesh.TriangleIndices.Add(start);
            mesh.TriangleIndices.Add(start + 1);
            mesh.TriangleIndices.Add(start + 2);
            mesh.TriangleIndices.Add(start);
            mesh.TriangleIndices.Add(start + 2);
            mesh.TriangleIndices.Add(start + 3);
        }

        /// <summary>
        /// A plain diffuse colour; alpha in the colour makes the part partly see-through.
        /// </summary>
        private static Material Material(Color color)
        {
            return new DiffuseMaterial(new SolidColorBrush(color));
        }

        /// <summary>
        /// A diffuse base plus a specular highlight; a higher power gives a smaller, sharper
        /// highlight.
        /// </summary>
        private static Material MetalMaterial(Color baseColor, Color highlight, double power)
        {
            return new MaterialGroup
            {
                Children =
                {
                    new DiffuseMaterial(new SolidColorBrush(baseColor)),
                    new SpecularMaterial(new SolidColorBrush(highlight), power)
                }
            };
        }

        /// <summary>
        /// Like MetalMaterial, but with a fixed specular power of 118.
        /// </summary>
        private static Material GlassMaterial(Color tint, Color highlight)
        {
            return new MaterialGroup
            {
                Children =
                {
                    new DiffuseMaterial(new SolidColorBrush(tint)),
                    new SpecularMaterial(new SolidColorBrush(highlight), 118)
                }
            };
        }

        /// <summary>
        /// Dark cover glass under the live screen, with a semi-transparent specular layer.
        /// </summary>
        private static Material ScreenMaterial()
        {
            return new MaterialGroup
            {
                Children =
                {
                    new DiffuseMaterial(new SolidColorBrush(Color.FromRgb(14, 16, 20))),
                    new SpecularMaterial(new SolidColorBrush(Color.FromArgb(80, 160, 200, 235)), 65)
                }
            };
        }

        /// <summary>
        /// Renders a 480 by 1040 standby image once: a gradient, a soft glow, clock text and a
        /// label centred horizontally, and a small bar near the bottom. The clock shows the time at
        /// creation and is never updated.
        /// </summary>
        private static ImageSource CreateDefaultStandbyWallpaper()
        {
            System.Windows.Media.DrawingVisual visual = new System.Windows.Media.DrawingVisual();
            using (DrawingContext ctx = visual.RenderOpen())
            {
                // 1. Background Gradient (Midnight Blue / Space)
                LinearGradientBrush bg = new LinearGradientBrush(
                    Color.FromRgb(30, 42, 64),
                    Color.FromRgb(14, 16, 24),
                    new System.Windows.Point(0.1, 0),
                    new System.Windows.Point(0.9, 1));
                ctx.DrawRectangle(bg, null, new System.Windows.Rect(0, 0, 480, 1040));

                // 2. Embellish with subtle light orbs
                RadialGradientBrush orb1 = new RadialGradientBrush(
                    Color.FromArgb(100, 65, 125, 220), 
                    Color.FromArgb(0, 14, 16, 24));
                ctx.DrawEllipse(orb1, null, new System.Windows.Point(240, 520), 220, 320);

                // 3. Draw Clock Time text
                Typeface timeTypeface = new Typeface(new FontFamily("Segoe UI Light"), FontStyles.Normal, FontWeights.Light, FontStretches.Normal);
                FormattedText timeText = new FormattedText(
                    DateTime.Now.ToString("HH:mm"), 
                    System.Globalization.CultureInfo.InvariantCulture, 
                    FlowDirection.LeftToRight, 
                    timeTypeface, 68, 
                    new SolidColorBrush(Color.FromArgb(230, 240, 248, 255)));
                // Centres the text: x = (480 - text width) / 2.
                ctx.DrawText(timeText, new System.Windows.Point((480 - timeText.Width) / 2, 220));

                // 4. Draw Branding label
                FormattedText brandText = new FormattedText(
                    "ZENRATIX STUDIO", 
                    System.Globalization.CultureInfo.InvariantCulture, 
                    FlowDirection.LeftToRight, 
                    new Typeface(new FontFamily("Segoe UI Semibold"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal), 14, 
                    new SolidColorBrush(Color.FromArgb(150, 180, 210, 240)));
                ctx.DrawText(brandText, new System.Windows.Point((480 - brandText.Width) / 2, 310));

                // 5. Bottom indicator pill
                SolidColorBrush pillBrush = new SolidColorBrush(Color.FromArgb(120, 240, 245, 255));
                // The bar starts at x 165 and is 150 wide, so it ends at 315 and its centre is at
                // 240, the image's midline.
                ctx.DrawRoundedRectangle(pillBrush, null, new System.Windows.Rect(165, 1000, 150, 5), 2.5, 2.5);
            }

            // At 96 DPI one drawing unit is one pixel; Freeze makes the bitmap read-only so it can
            // be shared.
            RenderTargetBitmap rtb = new RenderTargetBitmap(480, 1040, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(visual);
            rtb.Freeze();
            return rtb;
        }

        /// <summary>
        /// Creates a new emissive material on the shared brush and remembers it as the one
        /// SetScreenFrame updates; each call replaces the remembered material. Emissive colour is
        /// added whatever the lighting, so the screen image stays bright however the model is
        /// turned.
        /// </summary>
        private Material LiveScreenMaterial()
        {
            liveScreenMaterial = new EmissiveMaterial(liveScreenBrush);
            return liveScreenMaterial;
        }

        /// <summary>
        /// Accepts a quaternion whose squared length is not NaN and exceeds 0.25 (a length above
        /// 0.5): identity gives 1 and passes, and an all-zero value gives 0 and fails.
        /// </summary>
        private static bool IsValid(Quaternion value)
        {
            double l = value.X * value.X + value.Y * value.Y + value.Z * value.Z + value.W * value.W;
            return !double.IsNaN(l) && l > 0.25;
        }

        /// <summary>
        /// True only when no component is NaN or infinite.
        /// </summary>
        private static bool IsFinite(Vector3D value)
        {
            return !double.IsNaN(value.X) && !double.IsNaN(value.Y) && !double.IsNaN(value.Z) &&
                   !double.IsInfinity(value.X) && !double.IsInfinity(value.Y) && !double.IsInfinity(value.Z);
        }

        /// <summary>
        /// The conjugate divided by the squared length; for a unit quaternion this is just the
        /// conjugate. A squared length under 0.0001, or NaN, returns identity instead of dividing.
        /// </summary>
        private static Quaternion Inverse(Quaternion value)
        {
            double l = value.X * value.X + value.Y * value.Y + value.Z * value.Z + value.W * value.W;
            if (l < 0.0001 || double.IsNaN(l))
            {
                return new Quaternion(0, 0, 0, 1);
            }
            return new Quaternion(-value.X / l, -value.Y / l, -value.Z / l, value.W / l);
        }

        /// <summary>
        /// Rotates v by q as q · (v, 0) · q⁻¹ and keeps the vector part: for example, a 90 degree
        /// turn about Z maps (1, 0, 0) to (0, 1, 0).
        /// </summary>
        private static Vector3D Rotate(Quaternion q, Vector3D v)
        {
            Quaternion p = new Quaternion(v.X, v.Y, v.Z, 0);
            Quaternion r = q * p * Inverse(q);
            return new Vector3D(r.X, r.Y, r.Z);
        }

        /// <summary>
        /// Draws an outlined hexagon on a 22 by 22 grid, with lines from its centre (11, 11) to
        /// every other corner (p0, p2 and p4) that make it read as a cube seen corner-on. The pen,
        /// geometry and group are frozen, so the drawing is read-only.
        /// </summary>
        private static DrawingGroup CreateWatermarkCubeDrawingGroup()
        {
            System.Windows.Point p0 = new System.Windows.Point(11.0, 2.0);
            System.Windows.Point p1 = new System.Windows.Point(20.0, 7.0);
            System.Windows.Point p2 = new System.Windows.Point(20.0, 15.0);
            System.Windows.Point p3 = new System.Windows.Point(11.0, 20.0);
            System.Windows.Point p4 = new System.Windows.Point(2.0, 15.0);
            System.Windows.Point p5 = new System.Windows.Point(2.0, 7.0);
            System.Windows.Point center = new System.Windows.Point(11.0, 11.0);

            Pen pen = new Pen(new SolidColorBrush(Color.FromRgb(236, 233, 223)), 1.3);
            pen.Freeze();

            DrawingGroup drawingGroup = new DrawingGroup();
            using (DrawingContext ctx = drawingGroup.Open())
            {
                // Hexagon
                StreamGeometry geom = new StreamGeometry();
                using (StreamGeometryContext sgc = geom.Open())
                {
                    // The figure is marked filled and closed, but only the outline shows because
                    // the fill brush passed below is null.
                    sgc.BeginFigure(p0, isFilled: true, isClosed: true);
                    sgc.LineTo(p1, true, false);
                    sgc.LineTo(p2, true, false);
                    sgc.LineTo(p3, true, false);
                    sgc.LineTo(p4, true, false);
                    sgc.LineTo(p5, true, false);
                }
                geom.Freeze();
                ctx.DrawGeometry(null, pen, geom);

                // Inner Y lines
                ctx.DrawLine(pen, center, p0);
                ctx.DrawLine(pen, center, p2);
                ctx.DrawLine(pen, center, p4);
            }
            drawingGroup.Freeze();
            return drawingGroup;
        }
    }
}
