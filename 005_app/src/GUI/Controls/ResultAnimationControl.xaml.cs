/*
 * Shows a play/stop toggle with begin and end buttons and reports each press as a bubbling routed
 * event that parents can subscribe to through the four CLR event wrappers. IsPlaying is the one
 * shared piece of state. The start/stop handler flips it, swaps the button glyph and raises Start
 * or Stop. Begin and End clear it, refresh the glyph and raise their own event. StopAnimation
 * reuses the start/stop handler so that stopping from code behaves like a click.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ZalmeRel
{
    /// <summary>
    /// Interaction logic for ResultAnimationControl.xaml
    /// </summary>
    public partial class ResultAnimationControl : UserControl
    {
        /// <summary>
        /// Path markup geometries: a single closed triangle shown while stopped, and two closed
        /// rectangles shown while playing.
        /// </summary>
        private const string playSymbol = @"M 2,2 L 14,11 L 2,20 Z";
        private const string stopSymbol = @"M 2,1 L 7,1 L 7,13 L 2,13 Z M 10,1 L 15,1 L 15,13 L 10,13 Z";

        /// <summary>
        /// Bubble routing lets an ancestor element handle these events without holding a reference
        /// to this control.
        /// </summary>
        public static readonly RoutedEvent StartEvent = EventManager.RegisterRoutedEvent("Start", RoutingStrategy.Bubble,  typeof(RoutedEventHandler), typeof(ResultDeformationSlider));
        public static readonly RoutedEvent StopEvent = EventManager.RegisterRoutedEvent("Stop", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ResultDeformationSlider));
        public static readonly RoutedEvent BeginEvent = EventManager.RegisterRoutedEvent("Begin", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ResultDeformationSlider));
        public static readonly RoutedEvent EndEvent = EventManager.RegisterRoutedEvent("End", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ResultDeformationSlider));
        
        /// <summary>
        /// Setting this directly does not redraw the button; call UpdateStartButton afterwards to
        /// keep the glyph in step.
        /// </summary>
        public bool IsPlaying { get; set; }

        public ResultAnimationControl()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Acts only while playing, so repeated calls never start playback; the handler ignores its
        /// null sender and args.
        /// </summary>
        public void StopAnimation()
        {
            if (this.IsPlaying)
            {
                this.StartStop_Click(null, null);
            }
        }

        /// <summary>
        /// Requires StartButton.Content to be a Path; any other content makes the cast yield null
        /// and the assignment throw.
        /// </summary>
        public void UpdateStartButton()
        {
            (this.StartButton.Content as System.Windows.Shapes.Path).Data = Geometry.Parse(this.IsPlaying ? stopSymbol : playSymbol);
        }

        public event RoutedEventHandler Start
        {
            add { this.AddHandler(StartEvent, value); }
            remove { this.RemoveHandler(StartEvent, value); }
        }
        
        public event RoutedEventHandler Stop
        {
            add { this.AddHandler(StopEvent, value); }
            remove { this.RemoveHandler(StopEvent, value); }
        }
        public event RoutedEventHandler Begin
        {
            add { this.AddHandler(BeginEvent, value); }
            remove { this.RemoveHandler(BeginEvent, value); }
        }

        public event RoutedEventHandler End
        {
            add { this.AddHandler(EndEvent, value); }
            remove { this.RemoveHandler(EndEvent, value); }
        }

        private void StartStop_Click(object sender, RoutedEventArgs e)
        {
            this.IsPlaying = !this.IsPlaying;
            // The event is chosen after the flip: a stopped control becomes playing and raises
            // Start, a playing one raises Stop.
            RoutedEventArgs arg = new RoutedEventArgs { RoutedEvent = this.IsPlaying ? StartEvent : StopEvent };
            // The glyph is updated before raising, so handlers already see the new button state.
            this.UpdateStartButton();
            this.RaiseEvent(arg);
        }

        private void Begin_Click(object sender, RoutedEventArgs e)
        {
            // Begin and End stop playback without raising Stop; listeners get only Begin or End.
            this.IsPlaying = false;
            RoutedEventArgs arg = new RoutedEventArgs { RoutedEvent = BeginEvent };
            this.UpdateStartButton();
            this.RaiseEvent(arg);
        }
        
        private void End_Click(object sender, RoutedEventArgs e)
        {
            this.IsPlaying = false;
            RoutedEventArgs arg = new RoutedEventArgs { RoutedEvent = EndEvent };
            this.UpdateStartButton();
            this.RaiseEvent(arg);
        }
    }
}
