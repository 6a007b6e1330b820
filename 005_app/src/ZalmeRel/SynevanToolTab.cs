using System.Windows.Controls;

namespace ZalmeRel
{
    /// <summary>
    /// Base of the tool tabs (properties, settings, customize) that the main window docks in its tool panes.
    /// </summary>
    public class SynevanToolTab : UserControl
    {
    }
}
