/*
 * Starts the WPF app either normally, with the theme set up and the main window shown, or, when
 * the daily-snapshot flag is passed, headless: it runs the snapshot and shuts down. In both modes
 * a class-level preview handler for every UIElement replaces wheel scrolling with eased motion on
 * the nearest ScrollViewer that can scroll. A wheel event stores a target offset for that viewer
 * in a weak table and adds the viewer to an active list. One CompositionTarget.Rendering handler
 * then moves each active viewer toward its target every frame, and it unhooks itself once the list
 * is empty. Dispatcher and AppDomain unhandled exceptions are appended to a crash log; the
 * handlers only log them and never mark them handled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TwitchBotApp.Services;
using WpfApplication = System.Windows.Application;
using WpfMessageBox = System.Windows.MessageBox;

namespace TwitchBotApp
{
    public partial class App : WpfApplication
    {
        /// <summary>
        /// Animation state for one viewer. TargetOffset is the offset being approached while
        /// IsAnimating is true. LastFrameUtc is the time of the previous step and is used to
        /// compute elapsed time per frame.
        /// </summary>
        private sealed class SmoothScrollState
        {
            public bool IsAnimating { get; set; }
            public double TargetOffset { get; set; }
            public DateTimeOffset LastFrameUtc { get; set; }
        }

        /// <summary>
        /// The table is keyed weakly, so a collected ScrollViewer's state goes away without being
        /// removed explicitly.
        /// </summary>
        private static readonly ConditionalWeakTable<ScrollViewer, SmoothScrollState> SmoothScrollStates = new();
        /// <summary>
        /// Viewers with an animation in progress, walked on every rendering frame. Entries are
        /// weak, so a closed window's viewer is not kept alive by the list.
        /// </summary>
        private static readonly List<WeakReference<ScrollViewer>> ActiveSmoothScrollViewers = new();
        /// <summary>
        /// True while SmoothScroll_Rendering is subscribed to CompositionTarget.Rendering, so the
        /// handler is never added twice.
        /// </summary>
        private static bool _smoothScrollRenderingHooked;

        protected override void OnStartup(StartupEventArgs e)
        {
            // Attached before any window exists, so exceptions thrown while the main window is
            // built are also logged.
            base.DispatcherUnhandledException += App_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            // Registered ahead of the snapshot branch, so it is active in both modes.
            RegisterGlobalMouseWheelScrolling();

            // In this mode no theme is initialized and no main window is created.
            if (e.Args?.Length > 0 && e.Args.Any(static a => string.Equals(a, "--plusprogram-daily-snapshot", StringComparison.OrdinalIgnoreCase)))
            {
                // With no window ever opened, the process lives until Shutdown is called
                // explicitly after the snapshot finishes.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                // The task is not awaited. OnStartup returns at once, and base.OnStartup is
                // skipped in this mode.
                _ = RunPlusProgramDailySnapshotAndExitAsync();
                return;
            }

            ThemeManager.Initialize(null);
            base.OnStartup(e);
            MainWindow = new MainWindow();
            MainWindow.Show();
        }

        private async Task RunPlusProgramDailySnapshotAndExitAsync()
        {
            try
            {
                await PlusProgramDailySnapshotRunner.RunAsync();
            }
            finally
            {
                // Runs whether the snapshot succeeded or threw, so the headless process always
                // exits.
                Shutdown();
            }
        }

        private static void RegisterGlobalMouseWheelScrolling()
        {
            // Passing handledEventsToo lets the handler see every preview wheel event in the app.
            // GlobalPreviewMouseWheel then decides for itself to skip the ones already handled.
            EventManager.RegisterClassHandler(
                typeof(UIElement),
                UIElement.PreviewMouseWheelEvent,
                new MouseWheelEventHandler(GlobalPreviewMouseWheel),
                handledEventsToo: true);
        }

        private static void GlobalPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (e is null)
            {
                return;
            }

            // If the control (or another handler) already processed the wheel event, don't interfere.
            if (e.Handled)
            {
                return;
            }

            if (e.Delta == 0)
            {
                return;
            }

            // Ignore if a modifier key is held (Ctrl+Wheel, Shift+Wheel, etc.).
            if (Keyboard.Modifiers != ModifierKeys.None)
            {
                return;
            }

            // OriginalSource is the innermost element under the cursor, and both ancestor walks
            // start from it.
            if (e.OriginalSource is not DependencyObject originalSource)
            {
                return;
            }

            // If the user is interacting with a ComboBox dropdown, don't hijack wheel scrolling.
            if (IsComboBoxDropDownOpen(originalSource))
            {
                return;
            }

            // Only handle wheel events when the cursor is over a scrollable surface,
            // and bubble up to the nearest ancestor ScrollViewer that can actually scroll.
            var scrollViewer = FindFirstScrollableScrollViewer(originalSource);

            // Nothing under the cursor can scroll, so the event is left for default handling.
            if (scrollViewer == null)
            {
                return;
            }

            // Scroll a few lines per notch with a short easing animation.
            var deltaPixels = ComputeWheelDeltaPixels(e.Delta, scrollViewer.ViewportHeight);

            // A tiny delta can round to zero. For example, 1 wheel unit with 3 lines gives
            // 1/120*3*16 = 0.4, which rounds to 0. The event then stays unhandled and the control
            // scrolls normally.
            if (deltaPixels != 0)
            {
                SmoothScroll(scrollViewer, deltaPixels);
                // Marking it handled stops the control's own wheel scrolling, so the content does
                // not move twice.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Example: delta 120 with 3 lines gives -48 pixels. With a 400-DIP viewport the cap is
        /// 100, so the result stays -48. Delta 360 with 6 lines gives -288, which is capped at
        /// -100. The cap applies to the whole event, not to each notch.
        /// </summary>
        private static int ComputeWheelDeltaPixels(int wheelDelta, double viewportHeight)
        {
            if (wheelDelta == 0)
            {
                return 0;
            }

            // Standard wheel step is 120 units per notch.
            var notches = wheelDelta / 120.0;

            // Use the system's configured mouse wheel lines (default usually 3).
            var lines = SystemParameters.WheelScrollLines;
            if (lines <= 0)
            {
                lines = 3;
            }

            // Keep the line count within a sane range.
            lines = Math.Clamp(lines, 1, 6);

            // WPF lines are roughly 16 DIPs in most UIs.
            const double pixelsPerLine = 16d;

            // Negative so wheel-up scrolls up.
            var rawPixels = -notches * lines * pixelsPerLine;

            // Prevent huge jumps: at most a quarter of the viewport per notch.
            var maxPixelsPerNotch = viewportHeight > 0 ? viewportHeight * 0.25 : 120;

            return (int)Math.Round(Math.Clamp(rawPixels, -maxPixelsPerNotch, maxPixelsPerNotch));
        }

        private static void SmoothScroll(ScrollViewer scrollViewer, int deltaPixels)
        {
            // There is no room to scroll, so no animation is queued.
            if (scrollViewer.ScrollableHeight <= 0)
            {
                return;
            }

            var state = SmoothScrollStates.GetOrCreateValue(scrollViewer);

            // While an animation runs, deltas add to the pending target rather than the live
            // offset. From offset 100 with target 148, a second downward notch moves the target to
            // 196, not to the current offset plus 48.
            var currentTarget = state.IsAnimating ? state.TargetOffset : scrollViewer.VerticalOffset;
            state.TargetOffset = Clamp(currentTarget + deltaPixels, 0, scrollViewer.ScrollableHeight);
            state.IsAnimating = true;
            // Resetting this makes the first frame's elapsed time count from this wheel event, not
            // from a frame of an earlier, finished animation.
            state.LastFrameUtc = DateTimeOffset.UtcNow;

            // The linear search keeps a viewer from being listed twice and stepped twice per
            // frame.
            if (!IsViewerActive(scrollViewer))
            {
                ActiveSmoothScrollViewers.Add(new WeakReference<ScrollViewer>(scrollViewer));
            }

            EnsureSmoothScrollRendering();
        }

        private static bool IsViewerActive(ScrollViewer scrollViewer)
        {
            for (var i = 0; i < ActiveSmoothScrollViewers.Count; i++)
            {
                if (ActiveSmoothScrollViewers[i].TryGetTarget(out var existing) && ReferenceEquals(existing, scrollViewer))
                {
                    return true;
                }
            }

            return false;
        }

        private static void EnsureSmoothScrollRendering()
        {
            if (_smoothScrollRenderingHooked)
            {
                return;
            }

            CompositionTarget.Rendering += SmoothScroll_Rendering;
            _smoothScrollRenderingHooked = true;
        }

        private static void SmoothScroll_Rendering(object? sender, EventArgs e)
        {
            if (ActiveSmoothScrollViewers.Count == 0)
            {
                CompositionTarget.Rendering -= SmoothScroll_Rendering;
                _smoothScrollRenderingHooked = false;
                return;
            }

            var now = DateTimeOffset.UtcNow;

            // Iterating backwards lets RemoveAt drop entries without skipping the next one.
            for (var i = ActiveSmoothScrollViewers.Count - 1; i >= 0; i--)
            {
                if (!ActiveSmoothScrollViewers[i].TryGetTarget(out var scrollViewer))
                {
                    ActiveSmoothScrollViewers.RemoveAt(i);
                    continue;
                }

                if (scrollViewer.ScrollableHeight <= 0)
                {
                    ActiveSmoothScrollViewers.RemoveAt(i);
                    continue;
                }

                // A missing entry yields fresh state whose IsAnimating is false, so the viewer is
                // dropped just below.
                var state = SmoothScrollStates.GetOrCreateValue(scrollViewer);

                if (!state.IsAnimating)
                {
                    ActiveSmoothScrollViewers.RemoveAt(i);
                    continue;
                }

                var dtSeconds = Math.Max(0, (now - state.LastFrameUtc).TotalSeconds);
                state.LastFrameUtc = now;

                var current = scrollViewer.VerticalOffset;
                // Clamped again because ScrollableHeight may have shrunk since the target was set.
                var target = Clamp(state.TargetOffset, 0, scrollViewer.ScrollableHeight);

                var diff = target - current;

                // Within half a pixel, it snaps exactly to the target and ends the animation.
                if (Math.Abs(diff) <= 0.5)
                {
                    scrollViewer.ScrollToVerticalOffset(target);
                    state.IsAnimating = false;
                    ActiveSmoothScrollViewers.RemoveAt(i);
                    continue;
                }

                // Frame-rate independent easing (~90ms time constant).
                var alpha = ComputeSmoothingAlpha(dtSeconds);

                // Example: current 100, target 148, dt 1/60 s. Alpha is about 0.169, so next is
                // about 108.1, and each frame covers the same fraction of the remaining gap.
                var next = current + (diff * alpha);
                scrollViewer.ScrollToVerticalOffset(next);
            }

            if (ActiveSmoothScrollViewers.Count == 0)
            {
                CompositionTarget.Rendering -= SmoothScroll_Rendering;
                _smoothScrollRenderingHooked = false;
            }
        }

        /// <summary>
        /// At 144 Hz, dt of about 0.0069 gives alpha of about 0.074. A stalled frame is clamped to
        /// 0.10 s, which gives about 0.67 and is capped at 0.6. A dt of 0 gives 0, which is raised
        /// to 0.05, so every frame moves at least 5% of the gap.
        /// </summary>
        private static double ComputeSmoothingAlpha(double dtSeconds)
        {
            // Exponential smoothing: alpha = 1 - exp(-dt / tau)
            const double tauSeconds = 0.09;

            // Clamp dt to avoid large jumps if a frame stalls.
            dtSeconds = Math.Clamp(dtSeconds, 0, 0.10);

            var alpha = 1 - Math.Exp(-dtSeconds / tauSeconds);

            // Reasonable bounds so very fast frames still make visible progress,
            // and very slow frames don't overshoot excessively.
            return Math.Clamp(alpha, 0.05, 0.6);
        }

        /// <summary>
        /// Returns min when value is below it, otherwise max when value is above it. Unlike
        /// Math.Clamp, it does not throw when min exceeds max.
        /// </summary>
        private static double Clamp(double value, double min, double max)
        {
            if (value < min)
            {
                return min;
            }

            if (value > max)
            {
                return max;
            }

            return value;
        }

        /// <summary>
        /// Disabled viewers and viewers with nothing to scroll vertically are passed over, so a
        /// nested non-scrolling viewer hands the wheel to an outer one. Only vertical extent is
        /// considered.
        /// </summary>
        private static ScrollViewer? FindFirstScrollableScrollViewer(DependencyObject startingPoint)
        {
            for (DependencyObject? current = startingPoint; current != null; current = GetParent(current))
            {
                if (current is ScrollViewer scrollViewer && scrollViewer.IsEnabled && scrollViewer.ScrollableHeight > 0)
                {
                    return scrollViewer;
                }
            }

            return null;
        }

        /// <summary>
        /// Any ancestor ComboBox with its drop-down open stops the custom scrolling.
        /// </summary>
        private static bool IsComboBoxDropDownOpen(DependencyObject startingPoint)
        {
            for (DependencyObject? current = startingPoint; current != null; current = GetParent(current))
            {
                if (current is ComboBox comboBox && comboBox.IsDropDownOpen)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// VisualTreeHelper.GetParent accepts only Visual or Visual3D. Content elements such as a
        /// Run use their logical Parent instead.
        /// </summary>
        private static DependencyObject? GetParent(DependencyObject element)
        {
            // Prefer VisualTreeHelper when applicable; fall back to LogicalTreeHelper.
            if (element is Visual || element is System.Windows.Media.Media3D.Visual3D)
            {
                return VisualTreeHelper.GetParent(element);
            }

            if (element is FrameworkContentElement fce)
            {
                return fce.Parent;
            }

            return LogicalTreeHelper.GetParent(element);
        }

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            TryWriteCrashLog(e.Exception);
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject is Exception exception)
            {
                TryWriteCrashLog(exception);
            }
        }

        /// <summary>
        /// Appends one line per exception: the local time in universal sortable format, then the
        /// exception's full text including its stack trace.
        /// </summary>
        private void TryWriteCrashLog(Exception exception)
        {
            try
            {
                var logFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "DalbeRio");

                // Creates the folder if it is missing, so the first crash can still be logged.
                Directory.CreateDirectory(logFolder);

                var logPath = Path.Combine(logFolder, "startup-crash.log");
                File.AppendAllText(logPath, $"[{DateTime.Now:u}] {exception}\n");

            }
            catch
            {
                // Ignore logging failures to avoid masking the original issue.
            }
        }
    }
}
