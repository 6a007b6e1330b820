// Stand-in for WpfAnimatedGif.ImageBehavior (outside code). It holds only the members the project
// calls: the attached AnimatedSource and AutoStart properties. It shows the image's first frame and
// does not animate; AutoStart is only stored.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WpfAnimatedGif
{
    public static class ImageBehavior
    {
        public static readonly DependencyProperty AnimatedSourceProperty = DependencyProperty.RegisterAttached(
            "AnimatedSource", typeof(ImageSource), typeof(ImageBehavior), new PropertyMetadata(null, OnAnimatedSourceChanged));

        public static readonly DependencyProperty AutoStartProperty = DependencyProperty.RegisterAttached(
            "AutoStart", typeof(bool), typeof(ImageBehavior), new PropertyMetadata(false));

        /// <summary>Shows the new source in the Image (a decoded GIF shows its first frame).</summary>
        private static void OnAnimatedSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var image = d as Image;
            if (image != null)
            {
                image.Source = (ImageSource)e.NewValue;
            }
        }
    }
}
