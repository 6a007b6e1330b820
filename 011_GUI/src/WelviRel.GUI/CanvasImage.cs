using System.Windows;
using System.Windows.Media;

namespace WelviRel.GUI
{
    /// <summary>
    /// The background image of a canvas (the screen settings' image, placed at its origin and size in model units).
    /// </summary>
    public class CanvasImage : FrameworkElement
    {
        public static readonly DependencyProperty ShowImageProperty = DependencyProperty.Register("ShowImage", typeof(bool), typeof(CanvasImage),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

        private readonly WelviRelCanvas canvas;

        public CanvasImage(WelviRelCanvas canvas)
        {
            this.canvas = canvas;
            IsHitTestVisible = false;
        }

        public bool ShowImage
        {
            get { return (bool)GetValue(ShowImageProperty); }
            set { SetValue(ShowImageProperty, value); }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            if (ShowImage)
                WelviRelCanvas.DrawOptionalBackgroundImage(drawingContext);
        }
    }
}
