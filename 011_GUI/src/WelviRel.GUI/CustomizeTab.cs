using Synevan.App;
using ZalmeRel;

namespace WelviRel.GUI
{
    /// <summary>
    /// The customize pane: the drawing settings of the screen in a property grid; a change is saved and redrawn.
    /// </summary>
    public class CustomizeTab : SynevanToolTab
    {
        public CustomizeTab()
        {
            CustomizePropertyGrid = new SynevanPropertyGrid();
            CustomizePropertyGrid.ComponentChanged += (s, e) =>
            {
                SynevanAppContext.Current.AppSettings.Save();
                SynevanAppContext.Current.UpdateAllCanvases();
            };
            Content = CustomizePropertyGrid;
        }

        public SynevanPropertyGrid CustomizePropertyGrid { get; private set; }
    }
}
