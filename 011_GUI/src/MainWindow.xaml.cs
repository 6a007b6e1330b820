/*
 * Builds and runs the main ribbon window: it adds extra application-menu commands, loads cursors
 * from embedded resources, sets up the canvas context menu and wires window, docking, undo and
 * stage events. The active drawing canvas is found through the docking manager's active document.
 * The ribbon's selected tab switches the window between drawing and result display. The current
 * tool decides whether a drawing or editing operation is in progress. Files dropped on the docking
 * area can open a project. Closing is gated first by a running batch and then by the save prompt.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using AvalonDock;
using Synevan.Analysis;
using WelviRel.Analysis;
using Synevan.App;
using GUIApp = Synevan.App.SynevanAppContext;
using Synevan.Data;
using ZalmeRel;
using Synevan.Localize;
using Synevan.Numeric;
using Synevan.Shapes;
using Synevan.Utils;
using WpfAnimatedGif;
using System.Windows.Controls.Ribbon;
using Sp.Agent.Core.Execution;

namespace WelviRel.GUI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public sealed partial class MainWindow : RibbonWindow, IDisposable
    {
        #region Constants

        private const double SnapThreshold = 0.0048828125;
        private const double ScaleDistance = 30;
        private ETool _CurrentTool;
        /// <summary>
        /// Tool sets are only tested for membership, and one tool can sit in several sets, e.g.
        /// Line is in this set, the general entry set and the general move set.
        /// </summary>
        private readonly HashSet<ETool> DrawingTools = new HashSet<ETool> { ETool.Arc, ETool.Line, ETool.Circle, ETool.Rectangle, ETool.Connector, ETool.Plate, ETool.Pile, ETool.Nail, ETool.GeoGrid, ETool.ShearJoint, ETool.ResultSection };
        private readonly HashSet<ETool> EditingTools = new HashSet<ETool> { ETool.Copy, ETool.Move, ETool.Paste, ETool.Rotate, ETool.Scale };
        private readonly HashSet<ETool> ToolsWithGeneralEntryBehavior = new HashSet<ETool> { ETool.Line, ETool.Rectangle, 
																							ETool.Point, ETool.WaterTable, ETool.Arc, ETool.Move, ETool.Scale, ETool.Copy, ETool.Paste, ETool.Rotate,
																							ETool.Plate, ETool.Pile, ETool.Nail, ETool.GeoGrid, ETool.ShearJoint, ETool.Connector, ETool.FixedEndAnchor, ETool.MeshFan,
	                                                                                         ETool.ResultPoint, ETool.ResultSection};
        /// <summary>
        /// Point and WaterTable are also in the general entry set above, so a tool in this set can
        /// still use general entry behavior.
        /// </summary>
        private readonly HashSet<ETool> ToolsWithoutOrthoLine = new HashSet<ETool> { ETool.Point, ETool.WaterTable, ETool.Select, ETool.Scale, ETool.Rotate };
        private readonly HashSet<ETool> ToolsWithGeneralMoveBehavior = new HashSet<ETool> { ETool.Line, ETool.Arc, ETool.Connector, 
																							ETool.Plate, ETool.Pile, ETool.Nail, ETool.GeoGrid, ETool.ShearJoint, ETool.ResultSection};
        private readonly ProcessAnalysisRunner TheAnalysisRunner = new ProcessAnalysisRunner();
        #endregion

        #region Properties

        /// <summary>
        /// The setter lets PreviewToolChange veto the new tool; on a veto the field keeps its old
        /// value and ProcessToolChange is not called. Assigning the same tool again still goes
        /// through both steps.
        /// </summary>
        public ETool CurrentTool
        {
            get => _CurrentTool;
            set
            {
                if (!PreviewToolChange(value)) return;
                _CurrentTool = value;
                ProcessToolChange();
            }
        }

        /// <summary>
        /// Returns null when there is no docking manager or no active document. Otherwise it
        /// expects the document's content to be a ContentControl and returns that control's
        /// Content, or null when the Content is not a canvas.
        /// </summary>
        public WelviRelCanvas CurrentCanvas
        {
            get
            {
                if (this.TheDockingManager == null || this.TheDockingManager.ActiveDocument == null)
                    return null;

                var cc = (ContentControl)this.TheDockingManager.ActiveDocument.Content;
                return cc.Content as WelviRelCanvas;
            }
        }

        public RubberbandAdorner RubberAdorner { get; private set; }

        public ShapeAdorner ShapeAdorner { get; private set; }

        public HashSet<SynevanShape> SelectedObjects { get; private set; }

        /// <summary>
        /// Returns whether or not to show load labels at all times. 
        /// </summary>
        public static bool ShowLoadLabels { get; private set; }

        /// <summary>
        /// True only while at least one node has been placed and the tool is a drawing tool; e.g.
        /// Point with placed nodes gives false because Point is not in DrawingTools.
        /// </summary>
        private bool DuringDrawing
        {
            get { return this.BuildingPoints.Count > 0 && DrawingTools.Contains(CurrentTool); }
        }

        /// <summary>
        /// True only after a drag start point has been recorded while Copy, Move, Paste, Rotate or
        /// Scale is active.
        /// </summary>
        private bool DuringEditing
        {
            get { return this.BeginDragPoint.HasValue && EditingTools.Contains(CurrentTool); }
        }

        /// <summary>
        /// These properties wrap dependency properties so that bindings and styles see every change
        /// made through them.
        /// </summary>
        private bool ShowDrawing
        {
            get { return (bool)GetValue(ShowDrawingProperty); }
            set { SetValue(ShowDrawingProperty, value); }
        }

        public bool ShowResults
        {
            get { return (bool)GetValue(ShowResultsProperty); }
            set { SetValue(ShowResultsProperty, value); }
        }

        private double CollectiveDeformation
        {
            get { return (double)GetValue(CollectiveDeformationProperty); }
            set { SetValue(CollectiveDeformationProperty, value); }
        }

        public bool IsRibbonEnabled
        {
            get { return (bool)GetValue(IsRibbonEnabledProperty); }
            set { SetValue(IsRibbonEnabledProperty, value); }
        }

        #endregion

        #region Fields

        /// <summary>
        /// Containing information about the currently drawn shapes/points/whatever
        /// </summary>
        private Point? BeginDragPoint;
        private Point ClipboardShapesBasepoint;
        private Point LastClick;

        private bool ExtendingSelection;
        private bool ArcMidPointExists;
        private bool SavedGridVisibility;
        private readonly Button BatchRunProgressButton;

        /// <summary>
        /// Detailed information about the current construction of a shape
        /// </summary>
        private readonly List<Node> BuildingPoints;

        /// <summary>
        /// Maps each shape taking part in a drag to a node.
        /// </summary>
        private Dictionary<SynevanShape, Node> DragParticipants;
        private IList<SynevanShape> ClipboardShapes;

        private readonly ContextMenu TheContextMenu;
        private readonly MenuItem ContextAddFeature;
        private readonly MenuItem ContextRemoveFeature;
        private readonly MenuItem ContextDeleteShapes;
        private readonly MenuItem ContextCopyShapes;
        private readonly MenuItem ContextPasteShapes;
        private readonly MenuItem ContextMoveShapes;
        private readonly MenuItem ContextScaleShapes;
        private readonly MenuItem ContextRotateShapes;
        private readonly MenuItem ContextCancelDrawing;
        private readonly MenuItem ContextCancelEditing;

        /// <summary>
        /// Keyed by cursor name, taken from the embedded resource name; filled once in the
        /// constructor and disposed in Dispose.
        /// </summary>
        private readonly Dictionary<string, Cursor> Cursors;
        private BackgroundWorker _worker;
        Window _simChildWindow;
        bool _registerSimEvent;

        #endregion

        #region Constructor and related

        /// <summary>
        /// Constructor for the MainWindow
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            Title = GUIApp.AppName;
            MainRibbon.Title = GUIApp.AppName;

            this.Loaded += MainWindow_Loaded;

            // Ribbon is not enabled until a geometry/project is loaded.
            IsRibbonEnabled = false;

            #region Add bonus commands to the application menu

            var ImportDXFButton = new RibbonApplicationMenuItem { Header = Synevan.Localize.Resources.Apl.Rbn_ImportDXF };
            ImportDXFButton.ImageSource = new BitmapImage(new Uri("pack://application:,,,/WelviRel;component/Resources/Icons/DXF_Import.png"));
            ImportDXFButton.Click += this.ImportDXF_Click;

            var ExportDXFButton = new RibbonApplicationMenuItem { Header = Synevan.Localize.Resources.Apl.Rbn_ExportDXF };
            ExportDXFButton.ImageSource = new BitmapImage(new Uri("pack://application:,,,/WelviRel;component/Resources/Icons/DXF_Export.png"));
            ExportDXFButton.Click += this.ExportDXF_Click;

            var ImportXYButton = new RibbonApplicationMenuItem { Header = Synevan.Localize.Resources.Apl.Rbn_ImportXYdata };
            ImportXYButton.ImageSource = new BitmapImage(new Uri("pack://application:,,,/WelviRel;component/Resources/Icons/XY_Import.png"));
            ImportXYButton.Click += this.ImportXY_Click;

            var TheImageFileCommand = new RibbonApplicationMenuItem { Header = Synevan.Localize.Resources.Apl.Rbn_LoadImage };
            TheImageFileCommand.ImageSource = new BitmapImage(new Uri("pack://application:,,,/WelviRel;component/Resources/Icons/ShowImage.png"));
            TheImageFileCommand.Click += this.LoadImage_Click;

            // The four new items land right after the examples item in the order DXF import, DXF
            // export, XY import, load image. If that item is missing, IndexOf gives -1 and they
            // are inserted at the top of the menu.
            int indexImportExample = this.TheApplicationMenu.Items.IndexOf(this.TheApplicationMenu.MenuExamples);
            this.TheApplicationMenu.Items.Insert(indexImportExample + 1, ImportDXFButton);
            this.TheApplicationMenu.Items.Insert(indexImportExample + 2, ExportDXFButton);
            this.TheApplicationMenu.Items.Insert(indexImportExample + 3, ImportXYButton);
            this.TheApplicationMenu.Items.Insert(indexImportExample + 4, TheImageFileCommand);

            var BatchRunMenuButton = new RibbonApplicationMenuItem { Header = Synevan.Localize.Resources.Apl.Rbn_BatchRun };
            BatchRunMenuButton.ImageSource = new BitmapImage(new Uri("pack://application:,,,/WelviRel;component/Resources/Icons/BatchRun.png"));
            BatchRunMenuButton.Click += this.BatchRun_Click;

            // Both inserts use the same index, so the separator goes in second and pushes the
            // batch item down: the order becomes activate item, separator, batch run.
            int indexBatchRun = this.TheApplicationMenu.Items.IndexOf(this.TheApplicationMenu.MenuActivate);
            this.TheApplicationMenu.Items.Insert(indexBatchRun + 1, BatchRunMenuButton);
            this.TheApplicationMenu.Items.Insert(indexBatchRun + 1, new RibbonSeparator());

            // The animated GIF is loaded but not started; the button starts hidden and opens the
            // batch log dialog when clicked.
            var img = new Image();
            img.SetValue(ImageBehavior.AutoStartProperty, false);
            img.SetValue(ImageBehavior.AnimatedSourceProperty, new BitmapImage(new Uri("pack://application:,,,/WelviRel;component/Resources/Icons/BatchRunning.gif")));
            BatchRunProgressButton =
                new Button
                {
                    ToolTip = Synevan.Localize.Resources.Apl.Rbn_BatchRun,
                    Margin = new Thickness(8, 0, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Content = img,
                    Visibility = Visibility.Hidden
                };
            BatchRunProgressButton.Click += (sender, args) => this.ShowBatchLogDialog();
            this.StageManager.StageMgrButtons.Items.Add(BatchRunProgressButton);

            // When the batch scheduler reports that a run has finished, the batch icon is updated
            // as not running.
            BatchScheduler.BatchRunFinished += (sender, args) => { UpdateBatchRunIcon(false, runningStateHasChanged: true); };


            #endregion

            #region Create and set all the cursors that can be used by the Drawing Canvas

            this.Cursors = new Dictionary<string, Cursor>();

            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            // Each resource ending in ".cur" becomes a cursor whose key is the second-to-last
            // dot-separated part. For example "App.Resources.Pan.cur" gives the key "Pan". Two
            // resources with the same key leave the one enumerated last.
            var cursors = assembly.GetManifestResourceNames().Where(n => n.EndsWith(".cur"));
            foreach (string cursorResourceName in cursors)
            {
                string[] nameSplitByDot = cursorResourceName.Split('.');
                string cursorName = nameSplitByDot[nameSplitByDot.Length - 2];
                this.Cursors[cursorName] = new Cursor(assembly.GetManifestResourceStream(cursorResourceName));
            }
            #endregion

            this.CursorEntry.TextChanged += this.CursorEntry_TextChanged;
            this.CursorEntry.EnforceAbsolute = true;

            this.BuildingPoints = new List<Node>();
            ShowResults = false;
            ShowDrawing = true;

            this.SelectedObjects = new HashSet<SynevanShape>();
            
            // Preview events tunnel from the window downward, so the window sees keys and mouse
            // presses before the child controls. Mouse down and mouse up share one handler.
            this.PreviewKeyDown += this.CursorKeyPressed;
            this.PreviewMouseDown += MainWindow_PreviewMouseUpDown;
            this.PreviewMouseUp += MainWindow_PreviewMouseUpDown;
            // The grid edits the live screen settings object itself, so changes apply to the
            // application settings directly.
            this.CustomizeTab.CustomizePropertyGrid.SelectedObject = GUIApp.Current.AppSettings.ScreenSettings;
            this.TheSettingsTab.SettingsPropertyGrid.ComponentChanged += this.SettingsPropertyGrid_ComponentChanged;
            this.ThePropertyTab.ThePropertyGrid.ComponentChanged += this.ThePropertyGrid_ComponentChanged;
            this.ThePropertyTab.ThePropertyGrid.SelectionChanged += this.ThePropertyGrid_SelectionChanged;

            #region Create Context menu items

            this.ContextAddFeature = new MenuItem { Header = Synevan.Localize.Resources.Apl.Rbn_AddFeature };
            this.ContextRemoveFeature = new MenuItem { Header = Synevan.Localize.Resources.Apl.Rbn_RemoveFeature };
            this.ContextCancelDrawing = new MenuItem { Header = Synevan.Localize.Resources.Apl.Rbn_CancelDrawing };
            this.ContextCancelEditing = new MenuItem { Header = Synevan.Localize.Resources.Apl.Rbn_CancelEditing };
            this.ContextDeleteShapes = new MenuItem { Header = Synevan.Localize.Resources.Apl.Rbn_Delete };
            // The CommandParameter carries the tool that the shared GeometryTab.Tool_Click handler
            // switches to. Add feature and remove feature get no click handler here.
            this.ContextCopyShapes = new MenuItem { Header = Synevan.Localize.Resources.Apl.Rbn_Copy, CommandParameter = ETool.Copy };
            this.ContextPasteShapes = new MenuItem { Header = Synevan.Localize.Resources.Apl.Rbn_Paste, CommandParameter = ETool.Paste };
            this.ContextMoveShapes = new MenuItem { Header = Synevan.Localize.Resources.Apl.Rbn_Move, CommandParameter = ETool.Move };
            this.ContextScaleShapes = new MenuItem { Header = Synevan.Localize.Resources.Apl.Rbn_Scale, CommandParameter = ETool.Scale };
            this.ContextRotateShapes = new MenuItem { Header = Synevan.Localize.Resources.Apl.Rbn_Rotate, CommandParameter = ETool.Rotate };
            this.ContextDeleteShapes.Click += this.ContextMenu_DeleteShape;
            this.ContextCancelDrawing.Click += this.ContextMenu_CancelDrawing;
            this.ContextCancelEditing.Click += this.ContextMenu_CancelEditing;
            this.ContextCopyShapes.Click += this.GeometryTab.Tool_Click;
            this.ContextPasteShapes.Click += this.GeometryTab.Tool_Click;
            this.ContextMoveShapes.Click += this.GeometryTab.Tool_Click;
            this.ContextScaleShapes.Click += this.GeometryTab.Tool_Click;
            this.ContextRotateShapes.Click += this.GeometryTab.Tool_Click;                        

            //Bind properties
            this.ContextPasteShapes.SetBinding(IsEnabledProperty, new Binding
            {
                Source = this,
                Path = new PropertyPath(GeometryRibbonTab.CanPasteProperty)
            });

            //Create top level context menu along with menu items
            TheContextMenu = new ContextMenu();
            this.TheContextMenu.Opened += this.ContextMenu_Opened;
            // Items appear in this array's order, so Copy comes before Delete.
            foreach (var child in new[] { ContextAddFeature, ContextRemoveFeature, ContextCancelDrawing, ContextCancelEditing, ContextCopyShapes, ContextDeleteShapes, ContextPasteShapes, ContextMoveShapes, ContextScaleShapes, ContextRotateShapes })
                TheContextMenu.Items.Add(child);

            #endregion
            
            // Any property change on the undo engine refreshes the undo and redo buttons and marks
            // the project modified.
            UndoEngine.PropertyChanged += UndoEngine_PropertyChanged;

            // Every application menu item is cast to Control here, including the items and the
            // separator inserted above.
            foreach (var item in this.TheApplicationMenu.Items)
            {                
                SynevanRibbonTab.ImproveIconQuality((Control)item);
            }
            this.TheDockingManager.AllowDrop = true;
            // DragEnter and PreviewDrop share one handler, which sets the allowed drop effect that
            // MainWindow_Drop later checks.
            this.TheDockingManager.DragEnter += MainWindow_PreviewDrop;
            this.TheDockingManager.PreviewDrop += MainWindow_PreviewDrop;
            this.TheDockingManager.Drop += MainWindow_Drop;
            this.StageManager.NotifyStageChanged += this.StageManager_NotifyStageChanged;
            // Binding with a Source and no Path uses the ResultText object itself, the one held
            // when the window is built, as the foreground.
            this.CriticalResults.SetBinding(ForegroundProperty, new Binding { Source = GUIApp.Current.AppSettings.ScreenSettings.ResultText });
            this.LicenseText.SetBinding(ForegroundProperty, new Binding { Source = GUIApp.Current.AppSettings.ScreenSettings.ResultText });

            this.listboxLang.ItemsSource = GUIApp.Current.Languages;
            this.QALanguageButton.DataContext = GUIApp.Current.CurrentLanguage;
        }

        /// <summary>
        /// Passes the sender and the event arguments as an object array to
        /// PermutedExecutionServices2.ExecuteMethod, together with the same two identifier strings
        /// given in the attribute. NoInlining keeps this method as its own call.
        /// </summary>
        [SPMethodAttribute("c0710131dc2a4d15834acd4d413b5c07", "95C6E28E216D9DDDE081BA7EC6AE1E54")]
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void StageManager_NotifyStageChanged(object sender, NotifyStageChangedArgs args)
        {
            var arguments = new object[] { sender, args };
            PermutedExecutionServices2.ExecuteMethod(this, "c0710131dc2a4d15834acd4d413b5c07", "95C6E28E216D9DDDE081BA7EC6AE1E54", arguments);
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            //Ensure children not visually overlapping never happens
            var zz = this.TheResizingPanel.Children.OfType<Resizer>().FirstOrDefault();
            if (zz != null)
                zz.Background = System.Windows.SystemColors.ControlBrush;

            this.TheResizingPanel.LayoutUpdated += this.TheResizingPanel_LayoutUpdated;

            // The splash window is closed once the main window has loaded.
            GUIApp.Current.CloseSplashWindow();

            #region Execute SPLM once loading is done.

            // Background priority queues the call behind pending work of higher priority, so it
            // runs after the window has finished loading.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)PostWindowLoadSPLM);

            #endregion

        }

        [SPMethodAttribute("d6d9dc23e58b4f0396e024b84f723b92", "95C6E28E216D9DDDE081BA7EC6AE1E54")]
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PostWindowLoadSPLM()
        {
            // Forwards an empty argument array to ExecuteMethod with the identifiers from the
            // attribute.
            var arguments = new object[] { };
            PermutedExecutionServices2.ExecuteMethod(this, "d6d9dc23e58b4f0396e024b84f723b92", "95C6E28E216D9DDDE081BA7EC6AE1E54", arguments);
        }

        /// <summary>
        /// Ensure children not visually overlapping never happens
        /// </summary>
        private void TheResizingPanel_LayoutUpdated(object sender, EventArgs e)
        {
            //Ensure children not visually overlapping never happens
            var z = this.TheResizingPanel.Children.OfType<Resizer>().FirstOrDefault();
            if (z != null)
                z.Background = System.Windows.SystemColors.ControlBrush;

            // LayoutUpdated fires after every layout pass, so panes and floating windows created
            // later also get the 250 by 250 minimum size and the resizer background.
            foreach (var content in this.TheDockingManager.DockableContents)
            {
                content.ContainerPane.MinWidth = 250;
                content.ContainerPane.MinHeight = 250;
            }
            foreach (var floating in this.TheDockingManager.FloatingWindows)
            {
                floating.MinWidth = 250;
                floating.MinHeight = 250;
            }
        }

        #endregion

        #region Public functions

        /// <summary>
        /// Returns true at once when no batch is running; otherwise it asks the user, and only a
        /// Yes answer lets the caller go on.
        /// </summary>
        public bool PromptBatchRun()
        {
            if (!BatchScheduler.IsRunning)
                return true;

            if (SynevanMessageBox.Show(MessageBoxImage.Question, MessageBoxButton.YesNo, Synevan.Localize.Resources.Apl.Msg_Prompt_BatchRun) == MessageBoxResult.Yes)
                return true;
            return false;
        }

        /// <summary>
        /// The batch prompt comes first; if it is declined, the save prompt is never shown.
        /// base.OnClosing runs only when both prompts allow closing.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (!this.PromptBatchRun())
            {
                e.Cancel = true;
                return;
            }
            if (!this.TheApplicationMenu.PromptToSave())
            {
                e.Cancel = true;
                return;
            }
            base.OnClosing(e);
        }

        #endregion

        #region Main window and ribbon

        private void MainRibbon_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            WelviRelCanvas currentCanvas = CurrentCanvas;
            // Entering a results tab switches the display flags and forces the Select tool unless
            // Select or Zoom is active. It then clears the selection, because the selection is
            // tied to the current mesh, and redraws the result and mesh renderers. The axis of
            // symmetry is shown when the result's dimensionality is AXI.
            if (this.MainRibbon.SelectedItem is ResultsRibbonTab)
            {
                ShowDrawing = false;
                ShowResults = true;

                //Select Tool
                if (CurrentTool != ETool.Select && CurrentTool != ETool.Zoom)
                    CurrentTool = ETool.Select;

                //Invalidate selection info --> is based on current mesh, will change as soon as you get back to the result
                CancelSelection(currentCanvas);
                currentCanvas.ResultRenderer.InvalidateVisual();
                currentCanvas.MeshRenderer.RefreshData();
                currentCanvas.TheGrid.ShowAxisOfSymmetry = currentCanvas.Stage.Result.Dimensionality.Equals(EDimensionality.AXI);
            }
            else
            {
                ShowDrawing = true;
                ShowResults = false;
                // Outside the results tabs, the axis of symmetry follows the stage's own
                // dimensionality, and only when a canvas is active.
                if (currentCanvas != null)
                    currentCanvas.TheGrid.ShowAxisOfSymmetry = currentCanvas.Stage.Dimensionality.Equals(EDimensionality.AXI);
            }
            // With no tool active (None), the tool is left unchanged. Otherwise Select is forced
            // again, which changes something only if the earlier switch did not take effect or the
            // tab is not a results tab.
            if (CurrentTool != ETool.None)
            {
                this.UpdateUndoRedoButtons();      //This is needed because the TabItem exists in 2 separate ribbons. When switching between them, we need to recalculate the undo/redo button's enabled/disabled status
                if (CurrentTool != ETool.Select && CurrentTool != ETool.Zoom)
                    CurrentTool = ETool.Select;
            }
        }

        private void Container_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The canvas is looked up from the resized container, and its grid is rebuilt for the
            // new size.
            this.GetCanvas(sender).UpdateGrid();
        }

        private void UndoEngine_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            UpdateUndoRedoButtons();
            if (SynevanProject.Current != null)
            {
                SynevanProject.Current.IsModified = true;
                var canvas = this.CurrentCanvas;

                if (canvas != null)
                {
                    // Only the active canvas's stage is rescheduled; stages of other documents are
                    // not touched here.
                    this.StageManager.RescheduleStages(new[] { canvas.Stage });
                }
            }
        }

        public void InvalidateResults(WelviRelCanvas canvas)
        {
            // Finds the first results tab bound to this canvas; when none exists, nothing happens.
            var resultTab = this.MainRibbon.Items.OfType<ResultsRibbonTab>().FirstOrDefault(rt => rt.TheCanvas == canvas);
            if (resultTab != null)
            {
                // The flag is set later through the tab's dispatcher at Background priority, not
                // during the call.
                resultTab.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() => resultTab.IsValid = false));
            }
        }

        #region Drag and Drop

        private void MainWindow_PreviewDrop(object sender, DragEventArgs e)
        {
            // A copy effect is allowed only for exactly one dropped file with a ".g2x" extension,
            // compared case-insensitively, so "Model.G2X" is accepted. Two files, or any other
            // extension, give None.
            if ((e.Data as DataObject) is DataObject d && d.ContainsFileDropList())
            {
                StringCollection files = d.GetFileDropList();

                if (files.Count == 1)
                {
                    
                    string TheFilePath = files[0];

                    if (String.Compare(Path.GetExtension(TheFilePath), ".g2x", true, CultureInfo.InvariantCulture) == 0)
                    {
                        e.Effects = DragDropEffects.Copy;
                        return;
                    }
                }
            }

            e.Effects = DragDropEffects.None;
        }

        private void MainWindow_Drop(object sender, DragEventArgs e)
        {
            // The drop is acted on only if the preview handler allowed Copy. Declining the save
            // prompt stops the open, and the file is read with the same two flags every time.
            if ((e.Data as DataObject) is DataObject d && e.Effects == DragDropEffects.Copy && d.ContainsFileDropList())
            {

                if (!this.TheApplicationMenu.PromptToSave())
                    return;

                StringCollection files = d.GetFileDropList();

                if (files.Count == 1)
                {
                    var filePath = files[0];

                    this.TheApplicationMenu.ReadProjectFile(filePath, false, true);
                }

            }

            // The window is brought to the front after every drop, whether or not a file was
            // opened.
            ForceToForeground();
        }
        private static void ForceToForeground()
        {
            // MainWindowHandle is zero when the process has no main window, and then nothing is
            // done. Otherwise the window is made the foreground window and then shown with command
            // 3.
            var hWnd = Process.GetCurrentProcess().MainWindowHandle;
            if (hWnd != IntPtr.Zero)
            {
                NativeMethods.SetForegroundWindow(hWnd);
                NativeMethods.ShowWindow(hWnd, 3);
            }
        }
        
        #endregion

        private void QuickBar_OnContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Marking the event handled stops any context menu from opening over the quick access
            // bar.
            e.Handled = true; //No Context menu should exist in the quickbar
        }
        #endregion

        #region Resource Management

        public void Dispose()
        {
            // Releases each cursor that was created from an embedded resource stream in the
            // constructor.
            foreach (var cursorpair in this.Cursors)
            {
                cursorpair.Value.Dispose();
            }
        }
        #endregion
    }
}
