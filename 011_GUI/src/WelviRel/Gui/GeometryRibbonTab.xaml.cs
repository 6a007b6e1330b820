using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using System.Windows.Controls.Ribbon;
using Synevan.Data;
using Synevan.App;
using Synevan.Shapes;
using Synevan.Localize;
using ZalmeRel;
using G2;

namespace WelviRel.GUI
{
    public partial class GeometryRibbonTab : SynevanRibbonTab 
    {

        #region Dependency properties

        public static readonly DependencyProperty ShowGridProperty = DependencyProperty.Register("ShowGrid", typeof(bool), typeof(GeometryRibbonTab), new FrameworkPropertyMetadata(true));
        public static readonly DependencyProperty ShowImageProperty = DependencyProperty.Register("ShowImage", typeof(bool), typeof(GeometryRibbonTab), new FrameworkPropertyMetadata(true));
        public static readonly DependencyProperty CanPasteProperty = DependencyProperty.Register("CanPaste", typeof(bool), typeof(GeometryRibbonTab), new FrameworkPropertyMetadata(false));
        public static readonly DependencyProperty HasSelectionProperty = DependencyProperty.Register("HasSelection", typeof(bool), typeof(GeometryRibbonTab), new FrameworkPropertyMetadata(false));

        /// <summary>
        /// These are plain properties without change notification, so bindings read only the values
        /// set in the constructor.
        /// </summary>
        public bool CanSelectNodes { get; set; }
        public bool CanSelectEdges { get; set; }
        public bool CanSelectFaces { get; set; }
        public bool CanSnapToShapes { get; set; }
        public bool CanSnapToOrtho { get; set; }
        public bool CanSnapToGrid { get; set; }

        /// <summary>
        /// Gets or sets whether the paste function may be used.
        /// </summary>
        public bool CanPaste
        {
            get { return (bool)GetValue(CanPasteProperty); }
            set { SetValue(CanPasteProperty, value); }
        }

        public bool ShowGrid
        {
            get { return (bool)GetValue(ShowGridProperty); }
            set { SetValue(ShowGridProperty, value); }
        }

        /// <summary>
        /// Gets or sets whether the background image is displayed or not.
        /// </summary>
        public bool ShowImage
        {
            get { return (bool)GetValue(ShowImageProperty); }
            set { SetValue(ShowImageProperty, value); }
        }


        /// <summary>
        /// Gets or sets whether selection object is available.
        /// </summary>
        public bool HasSelection
        {
            get { return (bool)GetValue(HasSelectionProperty); }
            set { SetValue(HasSelectionProperty, value); }
        }

        #endregion

        #region Constructors


        public GeometryRibbonTab() : base()
        {
            InitializeComponent();
            // Bindings in the XAML resolve against this tab's own properties.
            DataContext = this;

            ShowGrid = true;
            // Overrides the registered default of true, so the background image starts hidden even
            // when the image button is offered.
            ShowImage = false;

            if (!SynevanAppContext.Current.AppSettings.ScreenSettings.UseCanvasImage)
            {
                this.ShowImageButton.Visibility = System.Windows.Visibility.Hidden;
                // Hidden still reserves layout space, so the height is also zeroed to keep the
                // empty button slot from taking room in the ribbon group.
                this.ShowImageButton.Height = 0;
            }
            
            CanSelectNodes = true;
            CanSelectEdges = true;
            CanSelectFaces = true;
            CanSnapToShapes = true;
            CanSnapToOrtho = true;
            CanSnapToGrid = true;
            CanPaste = false;

            // improve icon quality
            foreach (var groupItem in this.Items)
                foreach (var buttonItem in ((System.Windows.Controls.Ribbon.RibbonGroup)groupItem).Items)
                    SynevanRibbonTab.ImproveIconQuality((System.Windows.Controls.Control)buttonItem);
            
        }

        #endregion

        #region Events

        /// <summary>
        /// Event fired when one of the shape creating buttons is clicked.
        /// </summary>
        public void Tool_Click(object sender, RoutedEventArgs e)
        {
            ETool tool;
            // The tool comes either from a command source's parameter or from an ETool passed as
            // the sender; anything else leaves the current tool unchanged.
            if (sender is ICommandSource)
            {
                object obj = (sender as ICommandSource).CommandParameter;
                if (obj is ETool)
                    tool = (ETool)obj;
                else
                    return;
            }
            else if (sender is ETool)
                tool = (ETool)sender;
            else
                return;

            SynevanAppContext.Current.CurrentTool = tool;

            SynevanProject.Tracer.Trace("Tool.Begin", tool);
        }

        /// <summary>
        /// Event fired when the delete button is clicked.
        /// </summary>
        public void Delete_Click(object sender, RoutedEventArgs e)
        {
            // Check whether a project is opened
            if (SynevanProject.Current == null)
                return;

            // Get the current canvas
            WelviRelCanvas canvas = (WelviRelCanvas)SynevanAppContext.Current.CurrentCanvas;

            // Without a current canvas nothing happens, and the selection is kept.
            if (canvas != null)
            {
                // Delete selected shapes
                canvas.Stage.UndoEngine.StartSession();

                // Call the delete function of the geometry canvas.
                canvas.DeleteShapes(SynevanAppContext.Current.SelectedObjects.ToArray());
                // The selection is cleared only after DeleteShapes has taken its array copy, so
                // the deleted shapes are no longer held as selected; the property grid is then
                // refreshed to match.
                SynevanAppContext.Current.SelectedObjects.Clear();
                SynevanAppContext.Current.UpdatePGSelectedObject();
                HasSelection = false;
            }
        }

        /// <summary>
        /// Event fired when the undo button is clicked.
        /// </summary>
        public void Undo_Click(object sender, RoutedEventArgs e)
        {
            SynevanAppContext.Current.PerformUndo();            
        }

        /// <summary>
        /// Event fired when the redo button is clicked.
        /// </summary>
        public void Redo_Click(object sender, RoutedEventArgs e)
        {
            SynevanAppContext.Current.PerformRedo();
        }

        /// <summary>
        /// Event fired when the zoom all button is clicked.
        /// </summary>
        public void ZoomAll_Click(object sender, RoutedEventArgs e)
        {
            // Check whether a project is opened
            if (SynevanProject.Current == null)
                return;

            // Get the current canvas
            WelviRelCanvas canvas = (WelviRelCanvas)SynevanAppContext.Current.CurrentCanvas;

            if (canvas != null)
            {
                // Zoom to fit
                canvas.ZoomToFit(SynevanAppContext.Current.ShowResults);
            }
        }

        /// <summary>
        /// Event fired when the axis of symmetry button is clicked.
        /// </summary>
        void Axis_Click(object sender, RoutedEventArgs e)
        {
            // Check whether a project is opened
            if (SynevanProject.Current == null)
                return;

            // Get the current canvas
            WelviRelCanvas canvas = (WelviRelCanvas)SynevanAppContext.Current.CurrentCanvas;

            if (canvas != null)
            {
                // Show or hide axis
                bool isChecked = ((RibbonToggleButton)sender).IsChecked.Equals(true);

                canvas.Stage.ToggleAxisOfSymmetry(isChecked);

                // The grid's axis flag is left alone while results are shown, although the stage
                // is still toggled.
                if (!SynevanAppContext.Current.ShowResults)
                    canvas.TheGrid.ShowAxisOfSymmetry = isChecked;

                // Zoom only when the axis becomes visible; hiding it keeps the current view.
                if (isChecked)
                    canvas.ZoomToFit(SynevanAppContext.Current.ShowResults);
            }
        }

        #endregion

  
    }
}
