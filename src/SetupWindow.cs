/*
 * Builds and drives a borderless WPF setup window that gets an installer, runs it silently and
 * then offers to open the installed app. Begin picks the source in order: a scripted demo, a setup
 * exe in the launcher's own folder whose file version is at least the launcher's, a setup exe
 * embedded as a manifest resource, or a download to the temp folder on a background thread. The
 * download thread publishes byte counts through Interlocked fields that DownloadTick reads on the
 * UI thread. StartInstall's thread waits on the installer and posts InstallDone back through the
 * Dispatcher. The phase field decides what the pill button and a close request do, while OnFrame
 * eases the ring from shown toward target on every rendered frame.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Interop;
using System.Windows.Shell;
using System.Net;
using System.Diagnostics;
using System.Threading;
using System.ComponentModel;
using System.Security.Principal;
using Path = System.IO.Path;

namespace AlmeRo
{
    internal class SetupWindow : Window
    {
        const string Url = "https://mellefen.example/dl/Mellefen-Setup.exe";
        /// <summary>
        /// Key name under the Uninstall registry keys that MellefenExe reads to find the install
        /// folder when the per-user path is absent.
        /// </summary>
        const string AppGuid = "8083546c-34f6-543f-a050-0ff0e6be2a69";
        /// <summary>
        /// Download and Install mark work in progress, and closing during Install is deferred. The
        /// two failure phases make the pill retry. Ready makes the pill open the app and close the
        /// window.
        /// </summary>
        enum Phase { Download, DownloadFailed, Install, InstallFailed, Ready }

        /// <summary>
        /// Each font falls back to plain Segoe UI when the Variable family is not installed; see
        /// PickFont.
        /// </summary>
        static readonly FontFamily UiFont = PickFont("Segoe UI Variable Text", "Segoe UI");
        static readonly FontFamily TitleFont = PickFont("Segoe UI Variable Display", "Segoe UI");

        readonly bool demo;
        readonly bool downloadOnly;
        /// <summary>
        /// The text after --demo-hold=, or null. When it is set, Demo freezes on one screen and
        /// OnFrame adds no install filler.
        /// </summary>
        readonly string demoHold;
        Phase phase;
        Ring ring;
        Image orb;
        ScaleTransform orbScale;
        TextBlock titleText, subText, pillText;
        Border pill;
        StackPanel steps;
        /// <summary>
        /// shown is the fraction the ring displays, in 0..1, and target is the value it eases
        /// toward. StartDownload and StartInstall reset both to 0.
        /// </summary>
        double shown, target;
        DateTime lastFrame;

        /// <summary>
        /// dlGot and dlTotal are written by the download thread with Interlocked.Exchange and read
        /// with Interlocked.Read, because a plain 64-bit read is not guaranteed atomic in a 32-bit
        /// process.
        /// </summary>
        long dlGot;
        long dlTotal;
        /// <summary>
        /// Comes from the assembly's ExpectedSize metadata and is 0 when that is missing or
        /// unparsable. It stands in as the denominator when the server sends no length.
        /// </summary>
        long expectedSize;
        /// <summary>
        /// volatile so the download thread sees the flag that OnClosing sets on the UI thread.
        /// </summary>
        volatile bool cancel;
        /// <summary>
        /// Published by the download thread so OnClosing can abort a request that is blocked in
        /// GetResponse or Read.
        /// </summary>
        HttpWebRequest req;
        DispatcherTimerLite dlTimer;
        /// <summary>
        /// Smoothed bytes per second. lastGot and lastTick hold the previous sample that
        /// DownloadTick measures against.
        /// </summary>
        double rate;
        long lastGot;
        DateTime lastTick;

        /// <summary>
        /// A null setupFile tells StartInstall that the embedded resource still has to be
        /// extracted. setupIsTemp marks a copy the code created, which is deleted after a
        /// successful install.
        /// </summary>
        string setupFile;
        bool setupIsTemp;
        Process installer;
        DateTime installStart;
        /// <summary>
        /// Set when the user closes the window mid-install; InstallDone then closes it once the
        /// installer exits.
        /// </summary>
        bool closeAfterInstall;

        public SetupWindow(string[] args)
        {
            lastFrame = DateTime.Now;
            demo = args.Any(a => a == "--demo");
            downloadOnly = args.Any(a => a == "--download-only");
            var hold = args.FirstOrDefault(a => a.StartsWith("--demo-hold="));
            // 12 is the length of the "--demo-hold=" prefix, so "--demo-hold=ready" yields
            // "ready".
            demoHold = hold == null ? null : hold.Substring(12);
            // When the attribute is missing, "0" is parsed. On a parse failure TryParse leaves
            // expectedSize at 0.
            long.TryParse(Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
                .Cast<AssemblyMetadataAttribute>().Where(m => m.Key == "ExpectedSize").Select(m => m.Value)
                .FirstOrDefault() ?? "0", out expectedSize);

            Title = "Mellefen Setup";
            Width = 520; Height = 340;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Brushes.Black;
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);
            TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);

            // With CaptionHeight 0 there is no system drag area, which is why the title bar's own
            // handler calls DragMove.
            WindowChrome.SetWindowChrome(this, new WindowChrome
            {
                CaptionHeight = 0,
                ResizeBorderThickness = new Thickness(0),
                GlassFrameThickness = new Thickness(0, 0, 0, 1),
                CornerRadius = new CornerRadius(0),
                UseAeroCaptionButtons = false,
            });
            // The window handle exists only from SourceInitialized on. Any exception from the
            // native call is swallowed, and the window then keeps square corners.
            SourceInitialized += (s, e) => RoundCorners();

            Content = Build();
            KeyDown += OnKey;
            Closing += OnClosing;
            // The Rendering hook is attached only once the window is loaded, and OnClosing
            // detaches it again.
            Loaded += (s, e) =>
            {
                CompositionTarget.Rendering += OnFrame;
                Begin();
            };
        }

        /// <summary>
        /// Ignored while an installer is running, so an outside failure report cannot replace the
        /// install screen. Otherwise it shows the download-failed state, whose pill restarts the
        /// download.
        /// </summary>
        public void Fail(string title, string sub)
        {
            if (phase == Phase.Install) return;
            phase = Phase.DownloadFailed;
            Breathe(false);
            SetText(title, sub);
            ShowPill("Try again");
        }

        void RoundCorners()
        {
            try
            {
                // The 4 passed below is the byte size of this int.
                int r = 2; // DWMWCP_ROUND
                DwmSetWindowAttribute(new WindowInteropHelper(this).Handle, 33, ref r, 4);
            }
            catch { }
        }
        [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        static FontFamily PickFont(string variable, string plain)
        {
            // The result is a comma-separated fallback list. WPF uses the first family in the list
            // that resolves.
            bool has = Fonts.SystemFontFamilies.Any(f => f.Source == variable);
            return new FontFamily(has ? variable + ", " + plain : plain);
        }

        static BitmapImage OrbImage()
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.StreamSource = Assembly.GetExecutingAssembly().GetManifestResourceStream("orb.png");
            // OnLoad decodes the whole stream during EndInit. Freeze then lets the one bitmap be
            // shared by the title-bar mark and the central orb.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.EndInit();
            bi.Freeze();
            return bi;
        }

        static SolidColorBrush Hex(string h, double a = 1.0)
        {
            var c = (Color)ColorConverter.ConvertFromString(h);
            // The a argument always replaces any alpha in h. For example, 0.08 gives round(20.4) =
            // 20.
            c.A = (byte)Math.Round(a * 255);
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        static System.Windows.Shapes.Path Stroke(string data, double box, double stroke, Brush color)
        {
            var path = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse(data),
                Stroke = color,
                StrokeThickness = stroke,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Width = 24, Height = 24,
            };
            // Paths are authored in a 24×24 box, and the LayoutTransform scales them to the box
            // size. The stroke scales too: box 16 with stroke 2 renders at about 1.33 px.
            path.LayoutTransform = new ScaleTransform(box / 24, box / 24);
            path.VerticalAlignment = VerticalAlignment.Center;
            return path;
        }

        UIElement Build()
        {
            // Children added later sit on top, so the halo added first stays behind the root grid.
            var backdrop = new Grid { ClipToBounds = true };

            var orbImage = OrbImage();
            var halo = new Rectangle
            {
                Width = 520, Height = 520,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, -110, 0, 0),
                IsHitTestVisible = false,
            };
            // Alpha falls from the centre to 0.46 of the radius and is fully transparent from 0.72
            // outward, so the square's corners never show.
            var grad = new RadialGradientBrush { RadiusX = 0.5, RadiusY = 0.5 };
            grad.GradientStops.Add(new GradientStop(Color.FromArgb(0x42, 0x2B, 0x6E, 0xFF), 0.0));
            grad.GradientStops.Add(new GradientStop(Color.FromArgb(0x14, 0x2B, 0x6E, 0xFF), 0.46));
            grad.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, 0x2B, 0x6E, 0xFF), 0.72));
            halo.Fill = grad;
            backdrop.Children.Add(halo);

            var root = new Grid();
            // A fixed 40 px title bar, an auto-sized step row, and the rest for the central
            // content.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            backdrop.Children.Add(root);

            // Chrome
            var bar = new DockPanel { Background = Brushes.Transparent, LastChildFill = false };
            bar.MouseLeftButtonDown += (s, e) =>
            {
                // DragMove throws unless the left button is down, so the press is checked first
                // and any remaining exception is ignored.
                if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
                {
                    try { DragMove(); }
                    catch { }
                }
            };
            var mark = new Image
            {
                Source = orbImage,
                Width = 14, Height = 14,
                Margin = new Thickness(14, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            RenderOptions.SetBitmapScalingMode(mark, BitmapScalingMode.HighQuality);
            var brand = new TextBlock
            {
                Text = "Mellefen Setup",
                FontFamily = UiFont,
                FontSize = 14,
                Foreground = Hex("#8E8E98"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            DockPanel.SetDock(mark, Dock.Left);
            DockPanel.SetDock(brand, Dock.Left);
            bar.Children.Add(mark);
            bar.Children.Add(brand);

            var xIcon = Stroke("M6 6l12 12M18 6L6 18", 16, 2, Hex("#8E8E98"));
            xIcon.HorizontalAlignment = HorizontalAlignment.Center;
            var x = new Border
            {
                Width = 30, Height = 30,
                CornerRadius = new CornerRadius(15),
                Background = Brushes.Transparent,
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = System.Windows.Input.Cursors.Hand,
                Child = xIcon,
                ToolTip = "Close",
            };
            x.MouseEnter += (s, e) => { x.Background = Hex("#FFFFFF", 0.08); xIcon.Stroke = Brushes.White; };
            x.MouseLeave += (s, e) => { x.Background = Brushes.Transparent; xIcon.Stroke = Hex("#8E8E98"); };
            // Marking the press as handled stops it from bubbling to the bar and starting a drag.
            // The close itself waits for the button release.
            x.MouseLeftButtonDown += (s, e) => { e.Handled = true; };
            x.MouseLeftButtonUp += (s, e) => Close();
            DockPanel.SetDock(x, Dock.Right);
            bar.Children.Add(x);
            root.Children.Add(bar);

            steps = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            Grid.SetRow(steps, 1);
            root.Children.Add(steps);

            var center = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(40, 0, 40, 14),
            };
            Grid.SetRow(center, 2);
            root.Children.Add(center);

            // The ring and the orb share one grid cell, so the 116 px ring surrounds the 88 px
            // orb.
            var stage = new Grid { Width = 116, Height = 116, HorizontalAlignment = HorizontalAlignment.Center };
            ring = new Ring();
            orb = new Image
            {
                Source = orbImage,
                Width = 88, Height = 88,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                RenderTransformOrigin = new Point(0.5, 0.5),
            };
            orbScale = new ScaleTransform(1, 1);
            orb.RenderTransform = orbScale;
            RenderOptions.SetBitmapScalingMode(orb, BitmapScalingMode.HighQuality);
            stage.Children.Add(ring);
            stage.Children.Add(orb);
            center.Children.Add(stage);

            titleText = new TextBlock
            {
                FontFamily = TitleFont,
                FontSize = 23,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 14, 0, 0),
            };
            subText = new TextBlock
            {
                FontFamily = UiFont,
                FontSize = 15,
                Foreground = Hex("#8E8E98"),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 1, 0, 0),
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 440,
            };
            center.Children.Add(titleText);
            center.Children.Add(subText);

            pillText = new TextBlock
            {
                FontFamily = UiFont,
                FontSize = 16.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.Black,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 1, 0, 0),
            };
            pill = new Border
            {
                Height = 46,
                Padding = new Thickness(34, 0, 34, 0),
                CornerRadius = new CornerRadius(23),
                Background = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 12, 0, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Child = pillText,
                Visibility = Visibility.Collapsed,
                RenderTransformOrigin = new Point(0.5, 0.5),
            };
            // Hover grows the pill to 1.03 over 200 ms and leaving returns it to 1. Each new
            // animation starts from the current animated value, so quick in-and-out moves do not
            // jump.
            var pillScale = new ScaleTransform(1, 1);
            pill.RenderTransform = pillScale;
            var ease = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
            pill.MouseEnter += (s, e) =>
            {
                var a = new System.Windows.Media.Animation.DoubleAnimation(1.03, TimeSpan.FromMilliseconds(200)) { EasingFunction = ease };
                pillScale.BeginAnimation(ScaleTransform.ScaleXProperty, a);
                pillScale.BeginAnimation(ScaleTransform.ScaleYProperty, a);
            };
            pill.MouseLeave += (s, e) =>
            {
                var a = new System.Windows.Media.Animation.DoubleAnimation(1, TimeSpan.FromMilliseconds(200)) { EasingFunction = ease };
                pillScale.BeginAnimation(ScaleTransform.ScaleXProperty, a);
                pillScale.BeginAnimation(ScaleTransform.ScaleYProperty, a);
            };
            pill.MouseLeftButtonUp += (s, e) => PillClicked();
            center.Children.Add(pill);

            return backdrop;
        }

        void ShowSteps(int current)
        {
            // The row is rebuilt from scratch on every call. ShowSteps(1) gives a checked, dimmed
            // Download, an arrow, a white semibold Install, an arrow, and a dark Open.
            steps.Children.Clear();
            string[] names = { "Download", "Install", "Open" };
            for (int i = 0; i < names.Length; i++)
            {
                // Arrows go only between items, so three names give two arrows.
                if (i > 0)
                {
                    System.Windows.Shapes.Path arrow = Stroke("M9 6l6 6-6 6", 12, 2.4, Hex("#44444C"));
                    arrow.Margin = new Thickness(10, 1, 10, 0);
                    steps.Children.Add(arrow);
                }
                var text = new TextBlock
                {
                    Text = names[i],
                    FontFamily = UiFont,
                    FontSize = 15,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                if (i < current)
                {
                    text.Foreground = Hex("#A3A3AD");
                    System.Windows.Shapes.Path check = Stroke("M5 12.5l4.5 4.5L19 7.5", 12, 3, Hex("#A3A3AD"));
                    check.Margin = new Thickness(0, 1, 5, 0);
                    var panel = new StackPanel { Orientation = Orientation.Horizontal };
                    panel.Children.Add(check);
                    panel.Children.Add(text);
                    steps.Children.Add(panel);
                }
                else
                {
                    if (i == current) { text.Foreground = Brushes.White; text.FontWeight = FontWeights.SemiBold; }
                    else { text.Foreground = Hex("#5C5C66"); }
                    steps.Children.Add(text);
                }
            }
        }

        void SetText(string title, string sub)
        {
            titleText.Text = title;
            subText.Text = sub ?? "";
            // A null or empty sub collapses the line, so the title keeps its place without a blank
            // gap.
            subText.Visibility = string.IsNullOrEmpty(sub) ? Visibility.Collapsed : Visibility.Visible;
        }

        void ShowPill(string text)
        {
            pillText.Text = text;
            // Passing null hides the pill. OnKey checks this visibility before acting on Enter or
            // Space.
            pill.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible;
        }

        void Breathe(bool on)
        {
            if (!on)
            {
                // Removing the animations returns both scales to their base value of 1.
                orbScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                orbScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                return;
            }
            // One cycle grows 1.0 to 1.025 over 1.8 s and shrinks back, repeating until
            // Breathe(false).
            var a = new System.Windows.Media.Animation.DoubleAnimation(1.0, 1.025, TimeSpan.FromSeconds(1.8))
            {
                AutoReverse = true,
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                EasingFunction = new System.Windows.Media.Animation.SineEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut },
            };
            orbScale.BeginAnimation(ScaleTransform.ScaleXProperty, a);
            orbScale.BeginAnimation(ScaleTransform.ScaleYProperty, a);
        }

        // The ring eases toward its target stepwise rather than jumping.
        void OnFrame(object sender, EventArgs e)
        {
            var now = DateTime.Now;
            // dt is capped at 0.1 s so a stalled frame, for example while dragging, cannot jump
            // the ring.
            double dt = Math.Min(0.1, (now - lastFrame).TotalSeconds);
            lastFrame = now;
            if (phase == Phase.Install && installer != null && demoHold == null)
            {
                // Measured installs overlay filler, bounded well under done.
                double inst = (now - installStart).TotalSeconds;
                // Math.Max keeps this floor from pulling target back down. At 9 s the floor is 0.9
                // × 0.632 ≈ 0.57, and at 27 s it is ≈ 0.86; it approaches but never reaches 0.9,
                // so only InstallDone's ShowReady fills the ring. It starts only once installer
                // has been set.
                target = Math.Max(target, 0.9 * (1.0 - Math.Exp(-inst / 9.0)));
            }
            // Each frame covers min(1, 7·dt) of the remaining gap: about 11.7% at 60 fps and 70%
            // after a capped 0.1 s frame. The snap below stops the endless tiny steps of the
            // exponential approach.
            shown += (target - shown) * Math.Min(1.0, dt * 7.0);
            if (Math.Abs(target - shown) < 0.001) shown = target;
            ring.Value = shown;
        }

        // ---- Setup ----

        void Begin()
        {
            Log.Write("start " + Assembly.GetExecutingAssembly().GetName().Version + (demo ? " demo" : ""));
            // --download-only skips both the local and the embedded setup and always downloads.
            if (demo) { Demo(); return; }
            if (downloadOnly) { StartDownload(); return; }
            var local = LocalSetup();
            // A local setup is not marked temp, so the file beside the launcher is never deleted.
            if (local != null) { setupFile = local; setupIsTemp = false; Log.Write("using " + local); StartInstall(); return; }
            // setupFile stays null so StartInstall extracts the resource on its worker thread.
            if (EmbeddedSetup() != null) { setupFile = null; StartInstall(); return; }
            StartDownload();
        }

        static string LocalSetup()
        {
            try
            {
                // Only the launcher's own folder is searched. Any exception, such as an unreadable
                // folder, returns null, and Begin falls through to the embedded setup or a
                // download.
                string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                var mine = Assembly.GetExecutingAssembly().GetName().Version;
                return Directory.GetFiles(dir, "Mellefen-Setup*.exe")
                    .Select(f => new { f, v = SetupVersion(f) })
                    .Where(x => x.v != null && new Version(x.v.Major, x.v.Minor, Math.Max(0, x.v.Build)) >= new Version(mine.Major, mine.Minor, mine.Build))
                    .OrderByDescending(x => x.v)
                    .Select(x => x.f)
                    .FirstOrDefault();
            }
            catch { return null; }
        }

        // The PE version, not the file name: the name can say one thing and the file another.
        static Version SetupVersion(string file)
        {
            string v = FileVersionInfo.GetVersionInfo(file).FileVersion;
            Version parsed;
            // A missing or unparsable FileVersion yields null, which LocalSetup filters out.
            return v != null && Version.TryParse(v.Trim(), out parsed) ? parsed : null;
        }

        static string EmbeddedSetup()
        {
            // The name match ignores case, and the first matching resource wins.
            return Assembly.GetExecutingAssembly().GetManifestResourceNames()
                .FirstOrDefault(n => n.StartsWith("Mellefen-Setup", StringComparison.OrdinalIgnoreCase)
                                  && n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
        }

        void StartDownload()
        {
            // Everything is reset here so that a retry from the failure screen starts from zero.
            phase = Phase.Download;
            ShowSteps(0);
            ShowPill(null);
            Breathe(true);
            SetText("Downloading Mellefen", "Starting the download…");
            shown = target = 0;
            cancel = false;
            dlGot = 0; dlTotal = 0; rate = 0; lastGot = 0;
            lastTick = DateTime.Now;
            // A random eight-hex-digit suffix keeps repeated runs from colliding in the temp
            // folder.
            setupFile = Path.Combine(Path.GetTempPath(), "Mellefen-Setup-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
            setupIsTemp = true;
            // A background thread does not keep the process alive after the window closes;
            // OnClosing also cancels it.
            var t = new Thread(DownloadThread) { IsBackground = true };
            t.Start();
            // dlTimer drives DownloadTick and is stopped when the download finishes or fails.
            dlTimer = new DispatcherTimerLite(this, 250, DownloadTick);
        }

        void DownloadThread()
        {
            // Data goes to a .part file that is renamed only after every check passes. setupFile
            // therefore exists only as a complete exe, which the File.Exists check in PillClicked
            // relies on.
            string part = setupFile + ".part";
            try
            {
                // This sets the protocol process-wide, before the request is created.
                ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                var r = (HttpWebRequest)WebRequest.Create(Url);
                r.UserAgent = "MellefenSetup/" + Assembly.GetExecutingAssembly().GetName().Version;
                // Timeout bounds GetResponse, and ReadWriteTimeout bounds each stream Read.
                r.Timeout = 30000;
                r.ReadWriteTimeout = 30000;
                r.AutomaticDecompression = DecompressionMethods.None;
                if (r.Proxy != null) r.Proxy.Credentials = CredentialCache.DefaultCredentials;
                req = r;
                using (var resp = (HttpWebResponse)r.GetResponse())
                using (var s = resp.GetResponseStream())
                using (var f = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                {
                    // ContentLength is -1 when the server omits it. DownloadTick then treats the
                    // total as unknown and falls back to expectedSize.
                    long total = resp.ContentLength;
                    Interlocked.Exchange(ref dlTotal, total);
                    var buf = new byte[65536];
                    long got = 0; int n;
                    while ((n = s.Read(buf, 0, buf.Length)) > 0)
                    {
                        // The flag is checked after each read. If OnClosing's Abort makes a
                        // blocked Read throw instead, the catch also returns quietly because
                        // cancel is set.
                        if (cancel) throw new OperationCanceledException();
                        f.Write(buf, 0, n);
                        got += n;
                        Interlocked.Exchange(ref dlGot, got);
                    }
                    // The length is only checked when it is known, so a short body with an
                    // announced length fails, while a stream of unknown length is accepted at
                    // whatever size it ends.
                    if (total > 0 && got != total)
                        throw new IOException("download ended at " + got + " of " + total);
                }
                if (!LooksLikeExe(part))
                    throw new InvalidDataException("not an installer");
                File.Move(part, setupFile);
                Log.Write("downloaded " + new FileInfo(setupFile).Length + " bytes");
                // Results are posted to the UI thread because the controls and phase belong to it.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (dlTimer != null) dlTimer.Stop();
                    target = 1;
                    // Download-only reports the size and discards the file. 117,440,512 bytes
                    // shows as "112.0 MB".
                    if (downloadOnly) { phase = Phase.Ready; Breathe(false); SetText("Downloaded", string.Format("{0:0.0} MB, not installed", new FileInfo(setupFile).Length / 1048576.0)); try { File.Delete(setupFile); } catch { } }
                    else StartInstall();
                }));
            }
            catch (Exception ex)
            {
                // The partial file is removed on every failure. A cancelled download skips the UI
                // update because the window is closing.
                try { File.Delete(part); } catch { }
                if (cancel) return;
                Log.Write("download failed: " + ex);
                Dispatcher.BeginInvoke(new Action(() => DownloadFailed(ex)));
            }
        }

        static bool LooksLikeExe(string file)
        {
            var fi = new FileInfo(file);
            // Bodies under 1,000,000 bytes, or ones not starting with the "MZ" DOS header
            // signature, are rejected. A small error page returned with a success status fails
            // here.
            if (fi.Length < 1000000) return false;
            using (var f = File.OpenRead(file))
                return f.ReadByte() == 'M' && f.ReadByte() == 'Z';
        }

        void DownloadTick()
        {
            // Ticks that arrive after the phase has moved on do nothing.
            if (phase != Phase.Download) return;
            long got = Interlocked.Read(ref dlGot);
            long total = Interlocked.Read(ref dlTotal);
            var now = DateTime.Now;
            double secs = (now - lastTick).TotalSeconds;
            if (secs > 0 && got > 0)
            {
                double inst = (got - lastGot) / secs;
                // The first sample seeds the rate; later ones blend 85% old with 15% new. For
                // example, 2,000,000 B/s followed by 1,000,000 bytes in 0.25 s (4,000,000 B/s)
                // gives 2,300,000.
                rate = rate == 0 ? inst : rate * 0.85 + inst * 0.15;
            }
            lastGot = got; lastTick = now;
            // Until the first bytes arrive, "Starting the download…" stays visible.
            if (got <= 0) return;
            bool known = total > 0;
            // With no length, the denominator is max(expectedSize, got) and target is capped at
            // 0.99, so the ring never looks finished before the thread reports completion.
            long denom = known ? total : Math.Max(expectedSize, got);
            if (denom > 0)
            {
                target = Math.Min(known ? 1.0 : 0.99, got / (double)denom);
                // An estimate is shown only above 1000 B/s, which avoids huge or divide-by-zero
                // times.
                string eta = rate > 1000 ? Eta((denom - got) / rate) : "";
                // Received bytes are floored and the total is rounded: 48.7 of 112.4 MB reads "48
                // of 112 MB".
                subText.Text = string.Format("{0:0} of {1:0} MB", Math.Floor(got / 1048576.0), Math.Round(denom / 1048576.0))
                               + (eta == "" ? "" : " · " + eta);
            }
            else
            {
                subText.Text = string.Format("{0:0} MB", got / 1048576.0);
            }
        }

        static string Eta(double s)
        {
            if (s < 8) return "a few seconds left";
            // Under 55 s the estimate rounds up to a multiple of 5: 21 s gives ceil(4.2) × 5 =
            // "about 25 seconds". From 90 s, 200 s gives round(3.33) = "about 3 minutes".
            if (s < 55) return "about " + (int)(Math.Ceiling(s / 5) * 5) + " seconds left";
            if (s < 90) return "about a minute left";
            return "about " + (int)Math.Round(s / 60) + " minutes left";
        }

        void DownloadFailed(Exception ex)
        {
            phase = Phase.DownloadFailed;
            if (dlTimer != null) dlTimer.Stop();
            Breathe(false);
            var we = ex as WebException;
            string sub = "The download did not finish. Check the internet.";
            // Checks run in order, and the generic message remains when none match.
            // Name-resolution and connect failures share one message, timeouts get another, and an
            // IOException whose HResult low word is 112 gets the out-of-space text.
            if (we != null && (we.Status == WebExceptionStatus.NameResolutionFailure
                               || we.Status == WebExceptionStatus.ConnectFailure
                               || we.Status == WebExceptionStatus.ProxyNameResolutionFailure))
                sub = "Could not reach mellefen.example. Check the internet.";
            else if (we != null && we.Status == WebExceptionStatus.Timeout)
                sub = "The connection is too slow right now. Try again.";
            else if (ex is IOException && (ex.HResult & 0xFFFF) == 112)
                sub = "This computer is out of space.";
            SetText("Download stopped", sub);
            ShowPill("Try again");
        }

        void StartInstall()
        {
            // Both the embedded resource and a ready file arrive here. The resource name is read
            // on the UI thread before the worker starts.
            phase = Phase.Install;
            ShowSteps(1);
            ShowPill(null);
            Breathe(true);
            SetText("Installing", "Almost there. Nothing for you to do.");
            shown = target = 0;
            installer = null;
            string res = setupFile == null ? EmbeddedSetup() : null;
            // A foreground thread keeps the process alive until the installer exits and its result
            // is posted, even if the window closes first.
            var t = new Thread(() =>
            {
                try
                {
                    if (res != null)
                    {
                        // The extracted copy gets a random suffix and is marked temp, so it is
                        // deleted after a successful install.
                        string local = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(res) + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
                        using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(res))
                        using (var f = File.Create(local))
                            s.CopyTo(f, 1 << 20);
                        setupFile = local;
                        setupIsTemp = true;
                        Log.Write("extracted " + res);
                    }
                    // The installer runs with "/S". installer is assigned on the UI thread via
                    // BeginInvoke, so OnFrame reads it there and the filler timing starts from
                    // installStart.
                    var p = Process.Start(new ProcessStartInfo(setupFile, "/S") { UseShellExecute = true });
                    Log.Write("installer started: " + setupFile);
                    Dispatcher.BeginInvoke(new Action(() => { installer = p; installStart = DateTime.Now; }));
                    p.WaitForExit();
                    int code = p.ExitCode;
                    Log.Write("installer exited " + code);
                    // Exit codes below -1 trigger exactly one more run of the same file; the
                    // second code is final.
                    if (code < -1)
                    {
                        p = Process.Start(new ProcessStartInfo(setupFile, "/S") { UseShellExecute = true });
                        p.WaitForExit();
                        code = p.ExitCode;
                        Log.Write("installer exited " + code + " the second time");
                    }
                    Dispatcher.BeginInvoke(new Action(() => InstallDone(code)));
                }
                catch (Exception ex)
                {
                    Log.Write("install failed: " + ex);
                    // Any exception, including a failed start, becomes code -1, which InstallDone
                    // reports as "Setup could not start".
                    Dispatcher.BeginInvoke(new Action(() => InstallDone(-1)));
                }
            }) { IsBackground = false };
            t.Start();
        }

        void InstallDone(int code)
        {
            installer = null;
            string exe = MellefenExe();
            // Success needs both exit code 0 and the app exe being found. Exit 0 without the exe
            // falls to the failure branch and shows "code 0".
            if (code == 0 && exe != null)
            {
                // The temp installer is kept after a failure so that a retry can reuse it.
                if (setupIsTemp) { try { File.Delete(setupFile); } catch { } }
                // Setting phase to Ready before Close keeps OnClosing from deferring the close
                // again. On failure, phase is InstallFailed, so the later Close also goes through.
                if (closeAfterInstall) { phase = Phase.Ready; Close(); return; }
                ShowReady();
            }
            else
            {
                phase = Phase.InstallFailed;
                Breathe(false);
                SetText("Mellefen was not installed",
                    code == -1 ? "Setup could not start. Try again."
                               : "Setup stopped (code " + code + "). Close Mellefen if it is open, then try again.");
                ShowPill("Try again");
                if (closeAfterInstall) Close();
            }
        }

        void ShowReady()
        {
            phase = Phase.Ready;
            ShowSteps(2);
            Breathe(false);
            target = 1;
            SetText("Mellefen is ready", null);
            ShowPill("Open Mellefen");
            // Activate brings the window forward, since the install may have run behind other
            // windows.
            Activate();
        }

        // Per-user install first, then the per-machine registration.
        static string MellefenExe()
        {
            // The per-user install folder under local app data is checked before the registry.
            string perUser = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                @"Programs\theo-desktop\Mellefen.exe");
            if (File.Exists(perUser)) return perUser;
            // The current-user key is tried before the machine key. A missing key or value, or any
            // exception, moves on to the next root.
            foreach (var root in new[] { Microsoft.Win32.Registry.CurrentUser, Microsoft.Win32.Registry.LocalMachine })
            {
                try
                {
                    using (var k = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + AppGuid))
                    {
                        var u = k == null ? null : k.GetValue("UninstallString") as string;
                        if (u == null) continue;
                        // The uninstaller lives in the install folder, so the sibling Mellefen.exe is the app.
                        u = u.Trim();
                        if (u.StartsWith("\"")) u = u.Substring(1, u.IndexOf('"', 1) - 1);
                        string here = Path.Combine(Path.GetDirectoryName(u), "Mellefen.exe");
                        if (File.Exists(here)) return here;
                    }
                }
                catch { }
            }
            return null;
        }

        void PillClicked()
        {
            if (phase == Phase.DownloadFailed) { StartDownload(); return; }
            if (phase == Phase.InstallFailed)
            {
                // A retry reuses the installer if it is still on disk and downloads again only
                // when it is gone.
                if (setupFile != null && File.Exists(setupFile)) StartInstall();
                else StartDownload();
                return;
            }
            if (phase != Phase.Ready) return;
            // In demo mode the Ready pill just closes the window.
            if (!demo)
            {
                string exe = MellefenExe();
                try
                {
                    Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) });
                    Log.Write("opened " + exe);
                }
                catch (Exception ex)
                {
                    Log.Write("open failed: " + ex);
                    // If the launch fails, the window stays open and points the user to the Start
                    // menu.
                    SetText("Mellefen is ready", "Open it from the Start menu.");
                    return;
                }
            }
            Close();
        }

        void OnKey(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Escape still goes through Close, so OnClosing can defer it during an install.
            if (e.Key == System.Windows.Input.Key.Escape) { Close(); return; }
            // Enter and Space act only while the pill is visible, matching a mouse click.
            if ((e.Key == System.Windows.Input.Key.Return || e.Key == System.Windows.Input.Key.Space)
                && pill.Visibility == Visibility.Visible) PillClicked();
        }

        void OnClosing(object sender, CancelEventArgs e)
        {
            // Closing is refused during a real install. InstallDone closes the window once the
            // installer exits.
            if (phase == Phase.Install && !demo)
            {
                e.Cancel = true;
                closeAfterInstall = true;
                SetText("Installing", "Finishing the install, then this window closes.");
                return;
            }
            // An active download is cancelled and its request aborted, so the thread leaves any
            // blocked read.
            if (phase == Phase.Download)
            {
                cancel = true;
                var r = req;
                if (r != null) { try { r.Abort(); } catch { } }
            }
            // Unhooking the static Rendering event stops OnFrame from running after the window has
            // gone.
            CompositionTarget.Rendering -= OnFrame;
        }

        // ---- Demo: the real screen with scripted numbers ----
        //
        // --demo-hold=download|install|ready|error freezes on that screen instead of
        // playing the sequence through.

        void Demo()
        {
            const long total = 117440512; // 112 MB
            phase = Phase.Download;
            ShowSteps(0);
            Breathe(true);
            SetText("Downloading Mellefen", "Starting the download…");
            // Each hold sets a fixed target and text and returns before any timer is created, so
            // the screen stays still.
            if (demoHold == "download")
            {
                target = 0.430635838150289;
                SetText("Downloading Mellefen", "48 of 112 MB · about 20 seconds left");
                return;
            }
            if (demoHold == "install")
            {
                phase = Phase.Install;
                ShowSteps(1);
                target = 0.2023121387283237;
                SetText("Installing", "Almost there. Nothing for you to do.");
                return;
            }
            // shown starts at 1 so the ready ring appears full without easing up to it.
            if (demoHold == "ready") { shown = 1; ShowReady(); return; }
            if (demoHold == "error")
            {
                target = 0.3;
                // This goes through the real failure path, showing the name-resolution message and
                // the retry pill.
                DownloadFailed(new WebException("demo", WebExceptionStatus.NameResolutionFailure));
                return;
            }
            var start = DateTime.Now;
            // In demo mode installer stays null, so OnFrame adds no filler and this timer alone
            // moves the ring.
            dlTimer = new DispatcherTimerLite(this, 100, () =>
            {
                double elapsed = (DateTime.Now - start).TotalSeconds;
                if (phase == Phase.Download)
                {
                    // The download fills linearly over 7 s. At 3.5 s, f is 0.5, 56 MB is shown,
                    // and Eta(10.51) gives "about 15 seconds left".
                    double f = Math.Min(1.0, elapsed / 7.0);
                    long got = (long)(total * f);
                    target = f;
                    subText.Text = string.Format("{0:0} of 112 MB · {1}", Math.Floor(got / 1048576.0), Eta(21 * (1 - f) + 0.01));
                    if (f >= 1.0)
                    {
                        phase = Phase.Install;
                        ShowSteps(1);
                        shown = target = 0;
                        SetText("Installing", "Almost there. Nothing for you to do.");
                        // Resetting start makes the install curve count from zero.
                        start = DateTime.Now;
                    }
                }
                else if (phase == Phase.Install)
                {
                    // The install curve reaches 0.9 × 0.632 ≈ 0.57 at 2.5 s. It jumps to 1 after 6
                    // s, and Ready appears after 6.6 s, once the stopped timer no longer ticks.
                    target = Math.Min(0.9, 0.9 * (1.0 - Math.Exp(-elapsed / 2.5)));
                    if (elapsed > 6.0) target = 1.0;
                    if (elapsed > 6.6) { dlTimer.Stop(); ShowReady(); }
                }
            });
        }
    }
}
