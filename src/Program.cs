/*
 * Runs a single-instance WPF setup. A named mutex lets only the first process open the setup
 * window. Unhandled UI-thread exceptions are logged and routed to the window's Fail message
 * instead of ending the process. Log appends timestamped lines to a temp-folder file, and Ring
 * draws progress as a clockwise arc.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media;

namespace AlmeRo {
    static class Program {
        [STAThread]
        static int Main(string[] args) {
            bool first;
            using (new Mutex(true, @"Local\MellefenSetupWindow", out first)) {
                // A second instance exits at once with code 0 and shows no window.
                if (!first) return 0;
                var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
                var win = new SetupWindow(args);
                app.DispatcherUnhandledException += (s, e) => {
                    Log.Write("unhandled: " + e.Exception);
                    // Marking the exception handled keeps the dispatcher running, so the Fail
                    // message can appear.
                    e.Handled = true;
                    win.Fail("Something went wrong", "Setup hit a problem. Try again.");
                };
                return app.Run(win);
            }
        }
    }

    static class Log {
        static readonly string file = Path.Combine(Path.GetTempPath(), "AlmeRo.log");
        public static void Write(string s) {
            // Any write error is swallowed, so logging never throws.
            try { File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + s + Environment.NewLine); }
            catch { }
        }
    }

    // The progress arc.
    class Ring : FrameworkElement {
        double value;
        readonly Pen track, bar;

        public Ring() {
            Width = Height = 116;
            track = new Pen(new SolidColorBrush(Color.FromArgb(0x1F, 0xFF, 0xFF, 0xFF)), 2.5);
            bar = new Pen(Brushes.White, 2.5) {
                StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round
            };
            track.Freeze();
            bar.Freeze();
        }

        public double Value {
            get { return value; }
            set {
                // Clamps to 0..1 and skips redraws for changes of 0.0002 or less.
                double v = Math.Max(0, Math.Min(1, value));
                if (Math.Abs(v - this.value) > 0.0002) { this.value = v; InvalidateVisual(); }
            }
        }

        protected override void OnRender(DrawingContext dc) {
            var c = new System.Windows.Point(58, 58);
            dc.DrawEllipse(null, track, c, 55, 55);
            // Near-empty values draw only the track. Near-full values draw a whole circle, because
            // an arc whose start and end points coincide draws nothing.
            if (value < 0.004) return;
            if (value > 0.9995) { dc.DrawEllipse(null, bar, c, 55, 55); return; }

            double angle = value * 2.0 * Math.PI;               // clockwise from 12 o'clock
            var geo = new StreamGeometry();
            using (var cx = geo.Open()) {
                cx.BeginFigure(new System.Windows.Point(58, 3), false, false);
                // For example, a value of 0.25 gives an angle of π/2 and an end point of (113,
                // 58), which is 3 o'clock. The large-arc flag is set once the value passes half.
                cx.ArcTo(new System.Windows.Point(58 + 55 * Math.Sin(angle), 58 - 55 * Math.Cos(angle)),
                         new System.Windows.Size(55, 55), 0, value > 0.5,
                         SweepDirection.Clockwise, true, false);
            }
            geo.Freeze();
            dc.DrawGeometry(null, bar, geo);
        }
    }
}
