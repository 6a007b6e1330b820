/*
 * Builds the welcome window's data. The "start here" entries exist as soon as the view model is
 * built, while the sample and video lists fill in later, when the repository's background tasks
 * complete. Those continuations run on the constructing thread's synchronization context, so the
 * object must be built on the UI thread. Choosing an entry asks the window to close through
 * RequestClose and then runs the action. Setting Opening notifies the view through
 * OnOpeningChanged.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Synevan.Shared.Controls
{
    /// <summary>
    /// The data of the welcome window: the feed's videos (openings), the samples, and the "start here" entries
    /// (new project, open project, recent files).
    /// </summary>
    public class WelcomeViewModel : ViewModel
    {
        private Video opening;
        private Visibility showBrowser = Visibility.Visible;

        public WelcomeViewModel(IWelcomeActions actions, ISampleRepository repository, IWelcomeArgs args, ImageSource icons, string[] recent)
        {
            Image = new { ByDefinition = icons };
            WelcomeLabel = args.Description;
            CheckOutTxt = Localizer.Tr("Watch on YouTube");
            // Does nothing while no video is chosen.
            CheckOutCmd = new RelayCommand(() =>
            {
                if (Opening != null)
                    Process.Start("https://www.youtube.com/watch?v=" + Opening.YoutubeId);
            });

            // New project, then Open project, then one entry per recent file. Open project closes
            // the window only when actions.OpenProject returns true; the other entries close the
            // window first.
            StartHereMenu = new[]
            {
                new FileViewModel(Localizer.Tr("New project"), () => Run(actions.NewProject), Localizer.Tr("New project")),
                new FileViewModel(Localizer.Tr("Open project"), () => { if (actions.OpenProject()) Close(); }, Localizer.Tr("Open project")),
            }
            .Concat((recent ?? new string[0]).Select(file => new FileViewModel(file, () => Run(() => actions.OpenRecentFile(file)))))
            .ToArray();
            foreach (var item in StartHereMenu)
                item.ImagePath = icons;

            // the samples and the feed load in the background; the lists fill in on this (the window's) thread when they arrive
            var ui = System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext();
            repository.AsyncSamples.ContinueWith(t =>
            {
                // A faulted or cancelled load leaves SelectedOpeningMenu null.
                if (t.Status != System.Threading.Tasks.TaskStatus.RanToCompletion) return;
                SelectedOpeningMenu = t.Result.Select(f => new FileViewModel(f.Name, () => Run(() => actions.OpenExample(f.Name))) { ImagePath = icons }).ToArray();
                RaisePropertyChanged(nameof(SelectedOpeningMenu));
            }, ui);
            repository.AsyncInfo.ContinueWith(t =>
            {
                if (t.Status != System.Threading.Tasks.TaskStatus.RanToCompletion || t.Result.Videos == null) return;
                Openings = t.Result.Videos;
                RaisePropertyChanged(nameof(Openings));
                // Picks the first Primary video, else the first video; an empty array gives null.
                Opening = Openings.FirstOrDefault(v => v.Primary) ?? Openings.FirstOrDefault();
            }, ui);
        }

        public object Image { get; private set; }
        public string WelcomeLabel { get; private set; }
        public string CheckOutTxt { get; private set; }
        public ICommand CheckOutCmd { get; private set; }
        public object UpdateContents { get; set; }
        public Video[] Openings { get; private set; }
        public FileViewModel[] SelectedOpeningMenu { get; private set; }
        public FileViewModel[] StartHereMenu { get; private set; }

        /// <summary>The video shown; choosing another one plays it.</summary>
        public Video Opening
        {
            get { return opening; }
            set
            {
                opening = value;
                RaisePropertyChanged();
                // Fires on every set, null included, always with true.
                OnOpeningChanged?.Invoke(this, new EvtArgs<bool>(true));
            }
        }

        public Visibility ShowBrowser
        {
            get { return showBrowser; }
            set { showBrowser = value; RaisePropertyChanged(); }
        }

        public EventHandler<EvtArgs<bool>> OnOpeningChanged { get; set; }
        public EventHandler RequestClose { get; set; }

        private void Run(Action action)
        {
            // RequestClose is raised before the action runs; when no handler is set, only the
            // action runs.
            Close();
            action();
        }

        private void Close()
        {
            RequestClose?.Invoke(this, EventArgs.Empty);
        }
    }
}
