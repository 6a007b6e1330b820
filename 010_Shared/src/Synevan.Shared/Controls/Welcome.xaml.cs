using Synevan.Browser;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Synevan.Shared.Controls
{
    public partial class Welcome : Window
    {
        private WelcomeViewModel _dataContext;

        /// <summary>
        /// Chains to the private constructor so InitializeComponent creates the named elements
        /// before the handlers below attach to them.
        /// </summary>
        public Welcome(
            IWelcomeActions actions,
            ILogger logger, 
            ISampleRepository repository, 
            IWelcomeArgs args) : this()
        {
            // In the designer none of the arguments or handlers are set up, so the designer can
            // render the bare layout.
            if (DesignerProperties.GetIsInDesignMode(this))
                return;

            this.Title = args.Title.Tr();
            var entryIcons = args.FileIcon;
            var recentStack = args.RecentFiles;
            DataContext = _dataContext = new WelcomeViewModel(actions, repository, args, entryIcons, recentStack);
            _dataContext.OnOpeningChanged = (s, a) =>
            {
                OpenVideo(a.Value);
            };
            _dataContext.RequestClose = (s, a) => this.Close();

            _webControl.OnReady += (s, a) => {
                OpenVideo();
                UpdateVideoContainer();
            };
            _webControl.OnOpenWindow = (a) => 
            {
                Uri uri;
                // Only absolute http or https links are handed to the system shell. Any other
                // target is dropped.
                if (Uri.TryCreate(a, UriKind.Absolute, out uri)
                    && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                {
                    Process.Start(uri.AbsoluteUri);
                }
                return true;
            };
            _webControl.PreviewMouseLeftButtonDown += _webControl_PreviewMouseLeftButtonDown;
            (VideoContainer.Parent as Border)
                .SizeChanged += (a, b) => UpdateVideoContainer();

            _webControl.OnDocumentLoad += _webControl_OnDocumentLoad;
        }

        private void _webControl_OnDocumentLoad(object sender, IDocument e)
        {
            e.ListenDocumentClick(x => 
            {
                // The whole class attribute must match this exact string, including the order of
                // both names.
                if (x.Class == "ytp-fullscreen-button ytp-button")
                {
                    this.SetTimeOut(100, () =>
                    {
                        this.Exec(() =>
                        {
                            ToogleFullScreen();
                        });
                    });

                }
            });
        }

        private void _webControl_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Fits a 1.6:1 box inside the parent. An 800x400 parent has ratio 2, so the box is
        /// 640x400. An 800x600 parent gives an 800x500 box. A parent of zero size gives a zero box.
        /// </summary>
        private void UpdateVideoContainer()
        {
            var ratio = 1.6;
            var p = (Border)VideoContainer.Parent;
            if (p.ActualWidth / p.ActualHeight > ratio)
            {
                VideoContainer.Height = p.ActualHeight;
                VideoContainer.Width = p.ActualHeight * ratio;
            }
            else
            {
                VideoContainer.Width = p.ActualWidth;
                VideoContainer.Height = p.ActualWidth / ratio;
            }
        }

        object _baseState = null;
        /// <summary>
        /// Full screen collapses the surrounding rows, column and margin to zero and shows a
        /// maximized window with no border.
        /// </summary>
        object _fullStage = new
        {
            V1 = new GridLength(0),
            V2 = new GridLength(0),
            V3 = new Thickness(0),
            V4 = new GridLength(0),
            V5 = new GridLength(0),
            V6 = WindowState.Maximized,
            V7 = WindowStyle.None
        };
        bool _isFullScreen;
        private Welcome()
        {
            InitializeComponent();
        }

        private void ToogleFullScreen()
        {
            // The windowed layout is captured only once, on the first toggle, while _isFullScreen
            // is still false. Layout changes made later are not recaptured.
            if (_baseState == null)
            {
                _baseState = new
                {
                    V1 = Grid_1.RowDefinitions[1].Height,
                    V2 = Grid_1_1.ColumnDefinitions[0].Width,
                    V3 = Grid_1_1.Margin,
                    V4 = Grid_1_1_1.RowDefinitions[0].Height,
                    V5 = Grid_1_1_1.RowDefinitions[2].Height,
                    V6 = this.WindowState,
                    V7 = this.WindowStyle
                };
            }
            // Both states are anonymous types, so V1 to V7 are bound at run time. A name that
            // differs between the two fails only when this runs.
            dynamic targetState = _baseState;
            if (!_isFullScreen)
            {
                targetState = _fullStage;
                _isFullScreen = true;
            }
            else
            {
                targetState = _baseState;
                _isFullScreen = false;
            }
            Grid_1.RowDefinitions[1].Height = targetState.V1;
            Grid_1_1.ColumnDefinitions[0].Width = targetState.V2;
            Grid_1_1.Margin = targetState.V3;
            Grid_1_1_1.RowDefinitions[0].Height = targetState.V4;
            Grid_1_1_1.RowDefinitions[2].Height = targetState.V5;
            this.WindowState = targetState.V6;
            this.WindowStyle = targetState.V7;
        }

        [DebuggerStepThrough]
        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            _dataContext.ShowBrowser = Visibility.Hidden;
        }
        

        private void OpenVideo(bool play = false)
        {
            // With no opening or id the URL ends at "/embed/". Autoplay is added only when play is
            // true.
            var key = _dataContext?.Opening?.YoutubeId;            
            var autoPlay = play ? "?autoplay=1" : "";
            _webControl.Navigate("http://www.youtube.com/embed/" + key + autoPlay);
        }
        private void BtnClose_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
