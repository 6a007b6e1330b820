/*
 * Feeds the app context's current selection into the tab's property grid and sends the grid's undo
 * and redo requests to the app context. It also holds per-result-type and per-material
 * CategoryStates dictionaries, which start empty and have private setters.
 */
using Synevan.App;
using Synevan.Data;
using Synevan.Shapes;
using System.Collections.Generic;
using System.Linq;

namespace ZalmeRel
{
    public partial class MainPropertyTab : SynevanToolTab
    {
        #region Properties
        public object SelectedObject
        {
            get { return this.ThePropertyGrid.SelectedObject; }
            set { this.ThePropertyGrid.SelectedObject = value; }
        }

        public Dictionary<EResType, CategoryStates> PointResultsStates { get; private set; }
        public Dictionary<Material, CategoryStates> MaterialStates { get; private set; }
        #endregion

        #region Construction & Destruction
        public MainPropertyTab()
        {
            InitializeComponent();

            this.PointResultsStates = new Dictionary<EResType, CategoryStates>();
            this.MaterialStates = new Dictionary<Material, CategoryStates>();

            // The description panel is hidden; undo and redo from the grid call PerformUndo and
            // PerformRedo on the app context.
            ThePropertyGrid.ShowDescription = System.Windows.Visibility.Collapsed;
            ThePropertyGrid.Undo += ThePropertyGrid_Undo;
            ThePropertyGrid.Redo += ThePropertyGrid_Redo;
        }
        #endregion

        #region Event Handlers
        private void ThePropertyGrid_Undo(object sender, System.EventArgs e)
        {
            SynevanAppContext.Current.PerformUndo();
        }

        private void ThePropertyGrid_Redo(object sender, System.EventArgs e)
        {
            SynevanAppContext.Current.PerformRedo();
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Shows nothing for an empty selection and the object itself for a single item. A
        /// selection made only of nodes, only of edges or only of faces is shown as a
        /// CombinedShape; any other mix is shown as an anonymous object with counts, so 3 nodes and
        /// 2 edges give Nodes 3, Edges 2, Faces 0, Total 5.
        /// </summary>
        public void UpdatePGSelectedObject()
        {
            var selection = SynevanAppContext.Current.SelectedObjects;

            if (selection.Count == 0)
            {
                ThePropertyGrid.SelectedObject = null;
            }
            else if (selection.Count == 1)
            {
                var o = selection.First();
                // Clearing first means that selecting the same object again still resets the grid.
                ThePropertyGrid.SelectedObject = null;
                ThePropertyGrid.SelectedObject = o;
            }
            else
            {
                ThePropertyGrid.SelectedObject = null;

                var count = new { Nodes = selection.OfType<Node>().Count(), Edges = selection.OfType<Edge>().Count(), Faces = selection.OfType<Face>().Count(), Total = selection.Count };

                // Category state is reset before a multi-selection is shown.
                ThePropertyGrid.CategoryState = null;

                if (count.Nodes == count.Total || count.Edges == count.Total || count.Faces == count.Total)
                    ThePropertyGrid.SelectedObject = new CombinedShape(selection);
                else
                    ThePropertyGrid.SelectedObject = count;
            }
        }

        #endregion
    }
}
