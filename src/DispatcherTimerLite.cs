/*
 * Runs a callback every given number of milliseconds on a window's UI thread, by way of a
 * DispatcherTimer that starts as soon as it is built.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace AlmeRo {
  internal class DispatcherTimerLite {
    private readonly DispatcherTimer t;
    public DispatcherTimerLite(Window w, int ms, Action tick) {
      t = new DispatcherTimer(DispatcherPriority.Normal, w.Dispatcher) { Interval = TimeSpan.FromMilliseconds(ms) };
      t.Tick += (s, e) => tick();
      // The first tick comes one interval after construction, not at once.
      t.Start();
    }
    public void Stop() { t.Stop(); }
  }
}
