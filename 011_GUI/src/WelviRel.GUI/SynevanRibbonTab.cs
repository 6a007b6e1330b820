using System.Windows.Controls;
using System.Windows.Controls.Ribbon;
using System.Windows.Media;

namespace WelviRel.GUI
{
    /// <summary>
    /// Base of the application's ribbon tabs.
    /// </summary>
    public class SynevanRibbonTab : RibbonTab
    {
        /// <summary>Draws the control's icons with high-quality scaling.</summary>
        public static void ImproveIconQuality(Control control)
        {
            // High-quality scaling smooths bitmap icons drawn at a size other than their native
            // one.
            RenderOptions.SetBitmapScalingMode(control, BitmapScalingMode.HighQuality);
        }
    }
}
