/*
 * Modeless window that mirrors an AnalysisProgressState: its log text and a 0 to 1 progress bar.
 * The state may raise PropertyChanged on any thread. The handler coalesces those notifications
 * into at most one pending Refresh on the window's dispatcher, and Refresh copies the current
 * values into the controls. The subscription lasts from construction until the window closes.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Synevan.Data;
using WelviRel.Analysis;

namespace WelviRel.GUI
{
    /// <summary>
    /// Modeless window showing the log and the progress of an analysis run or a batch run live.
    /// </summary>
    public class ProgressDialog : Window
    {
        private readonly AnalysisProgressState State;
        private readonly TextBox LogBox;
        private readonly ProgressBar Progress;
        /// <summary>
        /// Set to 1 while a Refresh is waiting on the dispatcher and to 0 when it starts. Only
        /// Interlocked calls touch it, because the setting and the clearing can happen on different
        /// threads.
        /// </summary>
        private int RefreshQueued;

        public EProgressType ProgressType { get; }

        public ProgressDialog(EProgressType type, AnalysisProgressState state)
        {
            ProgressType = type;
            State = state ?? throw new ArgumentNullException(nameof(state));
            Title = type == EProgressType.BatchMode ? "Batch run" : "Analysis progress";
            Width = 720;
            Height = 480;
            MinWidth = 320;
            MinHeight = 200;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            LogBox = new TextBox
            {
                IsReadOnly = true,
                FontFamily = new FontFamily("Consolas, Courier New"),
                TextWrapping = TextWrapping.NoWrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            // Maximum is 1, so TotalProgress is shown as a fraction (0.25 fills a quarter of the
            // bar).
            Progress = new ProgressBar { Height = 14, Minimum = 0, Maximum = 1, Margin = new Thickness(0, 0, 0, 8) };
            var close = new Button { Content = "Close", Width = 88, IsCancel = true, IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
            close.Click += (s, e) => Close();

            var panel = new DockPanel { Margin = new Thickness(8) };
            DockPanel.SetDock(Progress, Dock.Top);
            DockPanel.SetDock(close, Dock.Bottom);
            panel.Children.Add(Progress);
            panel.Children.Add(close);
            // Added last, so the DockPanel gives the log all the space left between the bar and
            // the button.
            panel.Children.Add(LogBox);
            Content = panel;

            State.PropertyChanged += State_PropertyChanged;
            // Unsubscribing on close stops the state from queuing refreshes for a closed window.
            Closed += (s, e) => State.PropertyChanged -= State_PropertyChanged;
            // Shows the state's values right away, before any change is reported.
            Loaded += (s, e) => Refresh();
        }

        /// <summary>Places the window centred on the screen point, kept on the screen's visible top left.</summary>
        public void CalculatePosition(Point center)
        {
            // Manual placement is needed, or the CenterOwner startup location would override Left
            // and Top. Example: a centre at (300, 200) with the 720 × 480 size gives Left =
            // max(10, -60) = 10 and Top = max(10, -40) = 10.
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = Math.Max(10, center.X - 0.5 * Width);
            Top = Math.Max(10, center.Y - 0.5 * Height);
        }

        /// <summary>The state changes on any thread: one refresh at a time is queued on the dispatcher.</summary>
        private void State_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(AnalysisProgressState.LogText) && e.PropertyName != nameof(AnalysisProgressState.TotalProgress))
                return;
            // Only the caller that moves the flag from 0 to 1 queues a refresh. A burst of log
            // lines therefore causes one UI update, at Background priority.
            if (Interlocked.Exchange(ref RefreshQueued, 1) == 0)
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(Refresh));
        }

        private void Refresh()
        {
            // The flag is cleared before the values are read. A change arriving during the refresh
            // then queues another one, so that change is not lost.
            Interlocked.Exchange(ref RefreshQueued, 0);
            LogBox.Text = State.LogText;
            LogBox.ScrollToEnd();
            Progress.Value = State.TotalProgress;
        }
    }
}
