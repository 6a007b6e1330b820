/*
 * Drives the main window's work on the stage canvases: refreshing visuals after material or graph
 * changes, leaving tools, keeping the shape selection, replaying undo and redo into the visual
 * layer, opening dialogs, reacting to tool changes and rendering a stage to a bitmap.
 * SelectedObjects is the shared selection set, and the selection methods change it through
 * MarkShapeAsSelected, which keeps GeometryTab.HasSelection in step. After a selection change they
 * call canvas.UpdateLayout, UpdateShapeAdorner and UpdatePGSelectedObject in that order, so the
 * adorner and property grid see the new layout. Undo and redo first end the current drawing or
 * tool state, then change the stage model through its UndoEngine, rebuild the affected visuals and
 * clear the selection. Model positions are multiplied by 1024 to get canvas coordinates and
 * divided by 1024 on the way back.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using Synevan.Data;
using Synevan.App;
using Synevan.Shapes;
using Synevan.Numeric;
using Synevan.Localize;
using Synevan.Analysis;
using ZalmeRel;
using WelviRel.Analysis;
using WelviRel.Data;

namespace WelviRel.GUI
{
	public sealed partial class MainWindow : System.Windows.Controls.Ribbon.RibbonWindow
	{
        /// <summary>
        /// Re-reads the Fill of every soil face whose Solid feature uses a project material, then
        /// regenerates the edge visuals around those faces, for every open document.
        /// </summary>
        public void UpdateMaterialBrushForVisuals()
        {
            // The outer loop runs over materials and the inner loops over open documents and
            // faces, so each canvas is scanned once per material.
            foreach ( var mat in SynevanProject.Current.Materials.Values )
            {
                foreach ( AvalonDock.DocumentContent content in TheDockingManager.Documents )
                {
                    var canvas = GetCanvas( content.Content );
                    var graph = canvas.Stage.Data;
                    // A HashSet collects the boundary edges, so an edge shared by two refreshed
                    // faces is regenerated only once per canvas.
                    var refreshed = new HashSet<Edge>();
                    foreach ( var face in graph.Faces )
                    {
                        // ContainsFeature is tested before FeatureOfType, so FeatureOfType is only
                        // called on faces that carry a Solid, and HasVisual guards the later
                        // GetVisual call.
                        if ( face.Type == FaceType.Soil &&
                             face.ContainsFeature( typeof( Solid ) ) &&
                             face.FeatureOfType<Solid>().Material == mat &&
                             face.HasVisual() )
                        {
                            // The Fill is data-bound, so UpdateTarget pulls the current brush into
                            // the existing shape without rebuilding it; a face whose Fill has no
                            // binding returns null and is left as it is.
                            var binding = face.GetVisual().GetBindingExpression( Shape.FillProperty );
                            if ( null != binding ) binding.UpdateTarget();

                            var edges = face.Edges.Select( edge => edge.Edge );
                            refreshed.UnionWith( edges );
                        }
                    }
                    // The collected edges are regenerated in one call per canvas, after all faces
                    // have been checked.
                    canvas.GenerateAllVisualsForShapes( refreshed, false );
                    canvas.UpdateLayout();
                }
            }
        }

        /// <summary>
        /// Updates the grids and all the visuals of the canvases
        /// </summary>
        /// <param name="canvas"> when this value is null all the canvases are updated. If not only the supplied canvas will be updated </param>
		public void UpdateAllCanvases( WelviRelCanvas canvas = null )
        {
            // A null argument means every open stage canvas is refreshed.
            if ( null == canvas )
            {
                // With no current project there are no stages to refresh.
                if ( SynevanProject.Current == null ) return;
                foreach ( var stage in SynevanProject.Current.Stages )
                {
                    // update only the visible stage canvases
                    var c = GetCanvas( stage );
                    if ( null == c ) continue;
                    // Each canvas is refreshed grid first, then graph visuals, then the result
                    // layer is marked for redraw.
                    c.UpdateGrid();
                    c.GenerateVisualsForGraph( );
                    c.ResultRenderer.InvalidateVisual();
                }
            }
            else
            {
                canvas.UpdateGrid();
                canvas.GenerateVisualsForGraph( );
                canvas.ResultRenderer.InvalidateVisual();
                // Invoking an empty delegate at ApplicationIdle priority blocks until the
                // dispatcher has handled all higher-priority work queued above, such as layout and
                // rendering. The single canvas is therefore drawn when this returns, which
                // GetStageBitmap relies on just before it saves the canvas.
                this.Dispatcher.Invoke( System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action( delegate { } ) );
            }
        }

        /// <summary>
        /// Escape the current tool like you pressed Escape key
        /// </summary>
        /// <param name="canvas">canvas to put back into normal state</param>
        public void EscapeCurrentTool( WelviRelCanvas canvas )
        {
            // While a shape is being drawn, Escape only rolls back the unfinished drawing and
            // keeps the current tool; the switch back to Select happens only in the else branch.
            if ( this.DuringDrawing )
            {
                this.FinishDragging( canvas, rollback: true );
            }
            else
            {
                switch ( CurrentTool )
                {
                    // Select clears the selection and rolls back any drag in progress.
                    case ( ETool.Select ):
                        this.CancelSelection( canvas );
                        this.FinishDragging( canvas, rollback: true );
                        break;
                    // Paste drops the clipboard shapes shown on the canvas; the tool then reverts
                    // to Select below.
                    case ( ETool.Paste ):
                        canvas.SetClipboardShapes( null );
                        break;
                    // Zoom and the transform tools need no cleanup here; they only fall back to
                    // Select.
                    case ( ETool.Zoom ):
                    case ( ETool.Move ):
                    case ( ETool.Copy ):
                    case ( ETool.Scale ):
                    case ( ETool.Rotate ):
                        break;
                    default:
                        // Any other tool ends its drag with rollback false, unlike Select, which
                        // rolls back.
                        this.FinishDragging( canvas, rollback: false );
                        break;
                }
                // all tools go back to select
                this.CurrentTool = ETool.Select;
            }

            // reset the drag aids
            this.DragParticipants = null;
        }

        /// <summary>
        /// Cancel the selection on the current canvas
        /// </summary>
        /// <param name="canvas">canvas on which to cancel the selection. If null the current canvas is used</param>
        public void CancelSelection( WelviRelCanvas canvas )
        {
            // disable the group selection on results
            this.GeometryTab.HasSelection = false;

            // A null canvas falls back to CurrentCanvas. If that is null too, the method returns
            // with HasSelection already false but SelectedObjects unchanged.
            if ( null == canvas ) canvas = this.CurrentCanvas;
            if ( null == canvas ) return;

            // The selection is copied with ToArray because MarkShapeAsSelected removes each shape
            // from SelectedObjects, which would break enumeration of the live collection.
            foreach ( var shape in this.SelectedObjects.ToArray() )
            {
                this.MarkShapeAsSelected( shape, select: false );
            }
            this.SelectedObjects.Clear();
            // Layout is updated before the adorner is rebuilt, so the adorner measures the current
            // visuals.
            canvas.UpdateLayout();
            this.UpdateShapeAdorner( canvas );
            this.ThePropertyTab.UpdatePGSelectedObject();
        }

        public bool IsDraggingOrDrawing()
        {
            // True while a drag has a start point or while a shape under construction has at least
            // one collected point.
            return this.BeginDragPoint.HasValue || this.BuildingPoints.Count > 0;
        }

        public void StopAllAnimations()
        {
            // Stops the timer of every results tab on the ribbon, and the result animation where
            // it is playing.
            foreach ( var tab in this.MainRibbon.Items.OfType<ResultsRibbonTab>() )
            {
                tab.AnimationTimer.Stop();
                if ( tab.ResultAnimation.IsPlaying ) tab.ResultAnimation.StopAnimation();
            }
        }

        public void ShowXYPlotDialog()
        {
            var dialog = new XYPlotDialog();

            // Screen position of the document pane's top-left corner, used as the base for
            // centring the dialog.
            Point corner = this.TheDocumentPane.PointToScreen( new Point( 0, 0 ) );
            // The centre is the pane's screen corner, scaled by the system thin border sizes, plus
            // the pane's margin and half of its actual size.
            Point center = new Point( corner.X * SystemParameters.ThinVerticalBorderWidth, corner.Y * SystemParameters.ThinHorizontalBorderHeight ) +
                new Vector( this.TheDocumentPane.Margin.Left, this.TheDocumentPane.Margin.Top ) +
                new Vector( this.TheDocumentPane.ActualWidth, this.TheDocumentPane.ActualHeight ) / 2;

            // The dialog is kept at least 10 pixels from the screen's left and top edges. It sits
            // above centre vertically: with centre Y 400 and height 300, Top is 400 - 240 = 160.
            dialog.Left = Math.Max( 10, center.X - 0.5 * dialog.Width );
            dialog.Top = Math.Max( 10, center.Y - 0.8 * dialog.Height );

            // Modal: the call returns only after the dialog closes.
            dialog.ShowDialog();
        }

        public void ShowLogDialog( EProgressType type, AnalysisProgressState state )
        {
            // The progress dialog is owned by this window and shown modeless, so the method
            // returns at once.
            var dialog = new ProgressDialog( type, state ) { Owner = this };
            dialog.CalculatePosition( this.CalculateDialogPosition() );
            this.SyncWindowsState( dialog );
            dialog.Show();
        }

        /// <summary>
        /// Synchronize the state of two windows into one for optimal behaviour if one of them is minimized.
        /// </summary>
        /// <param name="child">The child window that needs to be synced with the main window</param>
        private void SyncWindowsState( Window child )
        {
            // The main window's state is captured when the child is attached, and later restores
            // use this captured value.
            var state = this.WindowState;
            // Minimizing the child minimizes the main window as well; any other state change of
            // the child puts the main window back into the captured state.
            child.StateChanged += ( s, a ) =>
            {
                if ( child.WindowState == WindowState.Minimized )
                {
                    this.WindowState = child.WindowState;
                    return;
                }

                this.WindowState = state;
            };

            // The overlay stays visible for the child's whole lifetime and is collapsed by the
            // Closed handler.
            this.overlay.Visibility = Visibility.Visible;
            child.Closed += ( s, a ) =>
            {
                this.overlay.Visibility = Visibility.Collapsed;
            };
        }

        /// <summary>
        /// Show the logdialog already, maybe the current batch job is done by the time the user pushed the button
        /// </summary>
        public void ShowBatchLogDialog()
        {
            // launch dialog not allowed or if can't show anyway
            if ( !BatchScheduler.IsRunning && null == BatchScheduler.State )
            {
                // With no running batch and no stored state there is nothing to show, so the
                // progress button is hidden.
                this.BatchRunProgressButton.Visibility = Visibility.Hidden;
                return;
            }

            // if the batch is running show it
            if ( BatchScheduler.IsRunning )
            {
                // A running batch shows the scheduler's own dialog.
                BatchScheduler.ShowDialog();
                return;
            }

            // if we have some statistics show that
            if ( null != BatchScheduler.State )
            {
                // A finished batch with stored state opens the log dialog in batch mode.
                this.ShowLogDialog( EProgressType.BatchMode, BatchScheduler.State );
                return;
            }
        }

        /// <summary>
        /// Activates and focuses the first document whose canvas belongs to the given stage; if
        /// none matches, nothing happens.
        /// </summary>
        public void ActivateStageCanvas( Stage stage )
        {
            foreach ( AvalonDock.DocumentContent content in this.TheDockingManager.Documents )
            {
                // Each document must hold a ContentControl whose content is the canvas; the casts
                // throw for any other layout.
                WelviRelCanvas canvas = (WelviRelCanvas)( (ContentControl)( (ContentControl)content ).Content ).Content;
                if ( canvas.Stage == stage )
                {
                    content.Activate();
                    content.Focus();
                    Keyboard.Focus( content );
                    break;
                }
            }
        }

        #region Undo/Redo

        /// <summary>
        /// Undoes the last step on the current canvas and brings its visuals in line with the
        /// restored model.
        /// </summary>
        public void PerformUndo()
        {
            WelviRelCanvas canvas = this.CurrentCanvas;
            if ( null == canvas ) return;

            // Leaving the tool first, with Select as the resulting tool, ensures no half-finished
            // drag refers to shapes that the undo changes.
            this.EscapeCurrentTool( canvas );

            // Undo returns the list of reverted updates, or null when there is nothing to undo; in
            // that case only the selection is cancelled.
            var undone = canvas.Stage.UndoEngine.Undo();
            // Max loads are re-evaluated once with null, and again per feature type further down
            // for load and flow boundary features.
            canvas.Stage.ReevaluateMaxLoads( null );
            if ( null != undone )
            {
                foreach ( var update in undone )
                {
                    // Graph updates are reverted in the visual domain with RevertShapeVisuals, the
                    // counterpart of the UpdateShapeVisuals call that redo uses.
                    if ( update is GraphUpdate )
                    {
                        // redo the changes to the graph in the visual domain (geometry)
                        canvas.RevertShapeVisuals( update as GraphUpdate );
                    }
                    else if ( update is FeatureUpdate )
                    {
                        FeatureUpdate fu = update as FeatureUpdate;
                        // redo the changes to the features in the visual domain
                        if ( fu.Operation == FeatureUpdate.EOperation.FeatureRemove )
                        {
                            // the geometry has remained unchanged
                            if ( null != fu.Feature.RelatedVisuals )
                            {
                                foreach ( var fe in (object[])fu.Feature.RelatedVisuals )
                                {
                                    WelviRelCanvas.RemoveChild( fe as FrameworkElement );
                                }
                            }
                        }
                        else
                        {
                            // For feature operations other than removal, load and flow boundary
                            // features trigger a re-evaluation of their type's max load, then only
                            // the owning shape's visuals are regenerated.
                            if ( fu.Feature is Load || fu.Feature is FlowBC )
                                canvas.Stage.ReevaluateMaxLoads( fu.Feature.GetType() );
                            canvas.GenerateAllVisualsForShapes(
                                new SynevanShape[] { fu.Feature.RelatedShape }, false );
                        }
                        // Stroke and fill of the owning shape are refreshed for every feature
                        // update, whichever branch ran.
                        canvas.UpdateShapeStrokeFill( fu.Feature.RelatedShape );
                    }
                }
                // One trace entry is written per undo that returned updates.
                SynevanProject.Tracer.Trace( "Undo" );
            }

            // The selection is cleared at the end, because the selected shapes may no longer match
            // the reverted model.
            this.CancelSelection( canvas );
        }

        /// <summary>
        /// Reapplies the last undone step on the current canvas and rebuilds the visuals it
        /// touches, following the same order as PerformUndo.
        /// </summary>
        public void PerformRedo()
        {
            WelviRelCanvas canvas = this.CurrentCanvas;
            if ( null == canvas ) return;

            // Unlike undo, redo does not reset the tool; it only rolls back a drawing or edit that
            // is still in progress.
            if ( this.DuringDrawing || this.DuringEditing ) this.FinishDragging( canvas, rollback: true );

            // Redo returns the reapplied updates, or null when there is nothing to redo.
            var redone = canvas.Stage.UndoEngine.Redo();
            canvas.Stage.ReevaluateMaxLoads( null );
            if ( null != redone )
            {
                foreach ( var update in redone )
                {
                    // Graph updates are applied forward with UpdateShapeVisuals.
                    if ( update is GraphUpdate )
                    {
                        // redo the changes to the graph in the visual domain (geometry)
                        canvas.UpdateShapeVisuals( update as GraphUpdate );
                    }
                    else if ( update is FeatureUpdate )
                    {
                        FeatureUpdate fu = update as FeatureUpdate;
                        // redo the changes to the features in the visual domain
                        if ( fu.Operation == FeatureUpdate.EOperation.FeatureAdd )
                        {
                            // the geometry has remained unchanged
                            if ( null != fu.Feature.RelatedVisuals )
                            {
                                foreach ( var fe in (object[])fu.Feature.RelatedVisuals )
                                {
                                    WelviRelCanvas.RemoveChild( fe as FrameworkElement );
                                }
                            }
                        }
                        else
                        {
                            // For feature operations other than addition, load and flow boundary
                            // features re-evaluate their type's max load, and the owning shape's
                            // visuals are regenerated.
                            if ( fu.Feature is Load || fu.Feature is FlowBC )
                                canvas.Stage.ReevaluateMaxLoads( fu.Feature.GetType() );
                            canvas.GenerateAllVisualsForShapes(
                                new SynevanShape[] { fu.Feature.RelatedShape }, false );
                        }
                        // Stroke and fill of the owning shape are refreshed for every feature
                        // update.
                        canvas.UpdateShapeStrokeFill( fu.Feature.RelatedShape );
                    }
                }
                // One trace entry is written per redo that returned updates.
                SynevanProject.Tracer.Trace( "Redo" );
            }

            // The selection is cleared, as after an undo.
            this.CancelSelection( canvas );
        }

        #endregion

        #region Mouse Handling

        /// <summary>
        /// Selects all shapes on the canvas, subject to the selecion mask
        /// </summary>
        /// <param name="canvas">canvas to process</param>
        private void SelectAll( WelviRelCanvas canvas )
        {
            // Selection is disabled while results are shown.
            if ( this.ShowResults ) return;
            Graph graph = canvas.Stage.Data;
            // The existing selection is cancelled first, so Select All replaces it rather than
            // adding to it.
            this.CancelSelection( canvas );

            // The geometry tab's CanSelect flags act as the selection mask, one per shape kind.
            if ( this.GeometryTab.CanSelectNodes )
            {
                foreach ( var node in graph.Nodes ) this.MarkShapeAsSelected( node, select: true );
            }

            if ( this.GeometryTab.CanSelectEdges )
            {
                foreach ( var edge in graph.Edges ) this.MarkShapeAsSelected( edge, select: true );
            }

            if ( this.GeometryTab.CanSelectFaces )
            {
                // Only soil faces can be selected; other face types are skipped.
                foreach ( var face in graph.Faces.Where( ( f ) => f.Type == FaceType.Soil ) ) this.MarkShapeAsSelected( face, select: true );
            }

            // prepare for dragging
            canvas.UpdateLayout();
            this.UpdateShapeAdorner( canvas );
            this.ThePropertyTab.UpdatePGSelectedObject();
            // When anything was selected, the Properties pane is brought to the front of its
            // container.
            if ( this.SelectedObjects.Count > 0 )
            {
                ( this.PropertiesTab as AvalonDock.DockableContent ).ContainerPane.SelectedItem = this.PropertiesTab;
            }
            // Ends any drag without rollback, after the adorner has been rebuilt for the new
            // selection.
            this.FinishDragging( canvas, rollback: false );
        }

        /// <summary>
        /// Adds a shape to or removes it from SelectedObjects, enables or disables its visual to
        /// match, and keeps HasSelection in step.
        /// </summary>
        private void MarkShapeAsSelected( SynevanShape shape, bool select )
        {
            if ( null == shape ) return;
            // Asking for the state the shape already has is a no-op, so a shape never enters
            // SelectedObjects twice.
            bool ms = this.SelectedObjects.Contains( shape );
            if ( select == ms ) return;

            if ( select ) this.SelectedObjects.Add( shape );
            else this.SelectedObjects.Remove( shape );

            // also set the shape for selection
            if ( shape.HasVisual() )
            {
                // Selected visuals are enabled and deselected ones disabled.
                shape.GetVisual().IsEnabled = select;

                if ( shape is Edge && ( shape as Edge ).IsConnector )
                {
                    //the connectors need to be on top at all times to allow interaction
                    WelviRelCanvas.MoveToFront( shape.GetVisual() );
                }
            }

            // need to have this property synced
            this.GeometryTab.HasSelection = this.SelectedObjects.Count > 0;
        }

        private void SelectShapesInRectangle( Rect rectangle, bool accumulate, bool deselect, bool backwards, WelviRelCanvas canvas )
        {
            Graph graph = canvas.Stage.Data;
            // Without accumulate or deselect the selection starts empty. With accumulate the hits
            // are added to it, and with deselect they are removed from it.
            if ( !accumulate && !deselect ) this.CancelSelection( canvas );

            if ( this.GeometryTab.CanSelectNodes )
            {
                foreach ( var node in graph.Nodes )
                {
                    // Nodes are hit when their position lies inside the rectangle.
                    if ( rectangle.Contains( node.Position ) )
                        this.MarkShapeAsSelected( node, select: !deselect );
                }
            }

            if ( this.GeometryTab.CanSelectEdges )
            {
                foreach ( var edge in graph.Edges )
                {
                    // A backwards rectangle also picks edges that only cross it, while a forward
                    // one needs the whole bounds inside. An edge from (0,0) to (10,0) under a
                    // rectangle spanning x 5 to 15 is picked only when backwards is true.
                    if ( backwards )
                    {
                        if ( rectangle.Contains( edge.Bounds ) || edge.IntersectsRectangle( rectangle ) )
                            this.MarkShapeAsSelected( edge, select: !deselect );
                    }
                    else
                    {
                        if ( rectangle.Contains( edge.Bounds ) )
                            this.MarkShapeAsSelected( edge, select: !deselect );
                    }
                }
            }

            if ( this.GeometryTab.CanSelectFaces )
            {
                foreach ( var face in graph.Faces )
                {
                    // Only soil faces are tested, with the same inside-or-crossing rule as edges.
                    if ( face.Type == FaceType.Soil )
                    {
                        if ( backwards )
                        {
                            if ( rectangle.Contains( face.Bounds ) || face.IntersectsRectangle( rectangle ) )
                                this.MarkShapeAsSelected( face, select: !deselect );
                        }
                        else
                        {
                            if ( rectangle.Contains( face.Bounds ) )
                                this.MarkShapeAsSelected( face, select: !deselect );
                        }
                    }
                }
            }
            // prepare for dragging
            canvas.UpdateLayout();
            // The adorner is rebuilt after the layout update, so it sees the new selection.
            this.UpdateShapeAdorner( canvas );
            this.ThePropertyTab.UpdatePGSelectedObject();
        }

        private void SelectOneShape( SynevanShape shape, bool accumulate, WelviRelCanvas canvas )
        {
            // deal with null object (clicked in the middle of nowhere)
            if ( null == shape ) return;

            // The shape's state is read before CancelSelection. Without accumulate, clicking an
            // already selected shape clears everything and then marks it with select false, which
            // leaves the selection empty.
            bool isSelected = this.SelectedObjects.Contains( shape );
            if ( !accumulate ) this.CancelSelection( canvas );

            this.MarkShapeAsSelected( shape, select: !isSelected );

            // prepare for dragging
            canvas.UpdateLayout();
            this.UpdateShapeAdorner( canvas );
            this.ThePropertyTab.UpdatePGSelectedObject();
        }

        /// <summary>
        /// Update the property grid for point results
        /// <para>
        /// When we are in result mode we want to see the results in the pg, neat
        /// </para>
        /// </summary>
        private void ShowPointResultData( SynevanCanvasBase canvas, Point position, SynevanShape shape )
        {
            // Shows values at the clicked position in the property grid, or clears the grid when
            // the stage has no matching result or no values there.
            var mpt = this.ThePropertyTab;
            // The clicked shape is highlighted in the result view and the current canvas is
            // refreshed before the values are computed.
            canvas.SelectResultShape( shape );
            SynevanAppContext.Current.CurrentCanvas.Refresh( false, true );

            var stage = canvas.Stage;

            // The default result type is the first key present in the order tRes, qs, Qs, vs; if
            // none is present it stays tRes.
            EResType type = EResType.tRes;
            if ( stage.Result.ContainsKey( EResType.tRes ) ) type = EResType.tRes;
            else if ( stage.Result.ContainsKey( EResType.qs ) ) type = EResType.qs;
            else if ( stage.Result.ContainsKey( EResType.Qs ) ) type = EResType.Qs;
            else if ( stage.Result.ContainsKey( EResType.vs ) ) type = EResType.vs;
            // In vector view, or when a shape was clicked, the block type of the selected variable
            // overrides the default.
            if ( canvas.ResultView == SynevanCanvasBase.EResultView.Vector || shape != null ) type = stage.SelectedVariable.GetBlockType();

            if ( stage.Result.ContainsKey( type ) )
            {
                // Values are formatted with the project's result digit count.
                var pd = new PointResults2D( stage.Result, type, (int)SynevanProject.Current.DigitsResults.Value );

                // if material parameters need to be calculated
                if ( stage.SelectedVariable != null && stage.SelectedVariable.GetResultSet() != null && stage.SelectedVariable.GetResultSet().Name == Synevan.Localize.Resources.Anl.Out_MaterialParameters )
                {
                    // Material parameter output is computed from the position and the stage; other
                    // outputs from the position and the clicked shape.
                    pd.CalculateMaterialParameters( position, canvas.Stage, type );
                }
                else
                {
                    pd.CalculateResults( position, shape );
                }

                // An empty result set falls through to clearing the property grid.
                if ( pd.Count > 0 )
                {
                    mpt.SelectedObject = pd;
                    // One CategoryStates object is kept per result type and reused on later clicks
                    // of that type.
                    if ( false == mpt.PointResultsStates.ContainsKey( type ) )
                        mpt.PointResultsStates[type] = new CategoryStates();
                    mpt.ThePropertyGrid.CategoryState = mpt.PointResultsStates[type];
                    mpt.ThePropertyGrid.ReloadItems();
                    return;
                }
            }
            mpt.SelectedObject = null;
        }

        #endregion

        #region Public members

        /// <summary>
        /// Vetoes a tool change: editing tools need a non-empty selection, except Paste, which is
        /// also allowed when clipboard shapes exist. On a veto the ribbon tool buttons are
        /// refreshed and false is returned.
        /// </summary>
        private bool PreviewToolChange( ETool value )
        {
            // when editing objects but selection is empty don't allow to continue
            if ( this.EditingTools.Contains( value ) && this.SelectedObjects.Count == 0 )
            {
                if ( value != ETool.Paste || this.ClipboardShapes == null )
                {
                    UpdateToolRibbonButtons();
                    return false;
                }
            }
            return true;
        }

        private void ProcessToolChange()
        {
            ETool value = CurrentTool;
            // sync the cursor entry description
            var da = typeof( ETool ).GetField( value.ToString() ).FirstAttribute<LocalizedDescriptionAttribute>();
            this.CursorEntry.ToolDescription = da == null ? string.Empty : da.Description;

            // set the cursor
            var ac = value.GetType().GetField( value.ToString() ).FirstAttribute<AssociatedCursorAttribute>();
            if ( null != ac )
            {
                // CursorSelect maps to null, so the pane uses its default cursor; other names are
                // looked up in this.Cursors. A tool without the attribute leaves the cursor
                // unchanged.
                this.TheDocumentPane.Cursor = ( ac.CursorName == "CursorSelect" ) ? null : this.Cursors[ac.CursorName];
            }

            // Cues are hidden on every open canvas, not only the current one.
            foreach ( AvalonDock.DocumentContent content in this.TheDockingManager.Documents )
            {
                WelviRelCanvas canvas = this.GetCanvas( content.Content );
                if ( null != canvas ) canvas.HideAllCues();
            }

            UpdateToolRibbonButtons();

            // get the cursorEntry back focused on the X coordinate
            this.CursorEntry.InputType = value == ETool.Scale ? EInputType.Scale : value == ETool.Rotate ? EInputType.Rotation :
                                         value == ETool.Circle ? EInputType.Radius : this.CursorEntry.LastAbsoluteOrRelative;
            // Absolute input with no reference point is the default; Paste below switches to
            // relative input against the clipboard base point.
            this.CursorEntry.EnforceAbsolute = true;
            this.CursorEntry.Reference = null;
            this.CursorEntry.FocusX();

            var canvasInUse = this.CurrentCanvas;
            // Without a current canvas, only the cursor entry and the ribbon are updated.
            if ( null == canvasInUse ) return;

            // The shape drag is cancelled and the drag rolled back, so a tool switch never carries
            // unfinished work over.
            this.FinishShapeDrag( canvasInUse, cancel: true );
            this.FinishDragging( canvasInUse, rollback: true );

            // only show the waterlevel indicator when in water tool
            canvasInUse.WaterLine.Visibility = ( value == ETool.WaterTable ) ? Visibility.Visible : Visibility.Hidden;

            // Move with exactly one selected node starts the transform from the node's own
            // position.
            if ( value == ETool.Move && this.SelectedObjects.Count == 1 && this.SelectedObjects.First() is Node )
            {
                Node node = (Node)this.SelectedObjects.First();
                this.BeginSelectionTransform( canvasInUse, node.Position );

                var visible = new Rect( this.TheDocumentPane.PointToScreen( new Point() ),
                                        new Size( this.TheDocumentPane.ActualWidth, this.TheDocumentPane.ActualHeight ) );
                // The node position is scaled by 1024 into canvas coordinates and then converted
                // to screen pixels.
                Point op = canvasInUse.PointToScreen( new Point( node.Position.X * 1024, node.Position.Y * 1024 ) );

                // check if the item was on the visible area, only move the cursor in that case.
                if ( visible.Contains( op ) )
                {
                    // position the cursor on the origin of the selected object
                    NativeMethods.SetCursorPos( (int)op.X, (int)op.Y );
                    // A mouse move is fed through at once so the move preview starts at the node.
                    this.ProcessMouseMove( canvasInUse, node.Position );
                }
            }
            // in rotate and scale the centre is at the clicked point (node or other) other wise it would reposition the cursor
            else if ( value == ETool.Move || value == ETool.Rotate || value == ETool.Scale || value == ETool.Copy )
            {
                // position the cursor on the same position it used to be
                Point locPos = canvasInUse.PointToScreen( new Point( this.LastClick.X * 1024, this.LastClick.Y * 1024 ) );
                // Move with any other selection, Rotate, Scale and Copy put the cursor back at the
                // last click and start their preview from there.
                NativeMethods.SetCursorPos( (int)locPos.X, (int)locPos.Y );
                this.ProcessMouseMove( canvasInUse, this.LastClick );
            }
            else if ( value == ETool.Paste )
            {
                // in paste the cursor entry is relative to the clipboard base point
                this.CursorEntry.EnforceAbsolute = false;
                // Cursor entry values for Paste are read relative to the clipboard base point.
                this.CursorEntry.Reference = this.ClipboardShapesBasepoint;

                // set the visuals
                canvasInUse.SetClipboardShapes( this.ClipboardShapes );

                // position the cursor relative to the original click position
                Point locPos = canvasInUse.PointToScreen( new Point( this.LastClick.X * 1024, this.LastClick.Y * 1024 ) );
                NativeMethods.SetCursorPos( (int)locPos.X, (int)locPos.Y );
                this.ProcessMouseMove( canvasInUse, this.LastClick );
            }
            else
            {
                // Every other tool clears the selection; null makes CancelSelection use the
                // current canvas.
                this.CancelSelection( null );
            }

            // set the cursor entry
            if ( this.TheDocumentPane.IsMouseOver )
            {
                // When the mouse is over the pane, the cursor entry is placed 5 units right of the
                // pointer and above it by 20 plus its own height, then a mouse move is processed
                // at that point.
                Point inPoint = Mouse.GetPosition( canvasInUse );
                Point guiPoint = new Point( inPoint.X / 1024, inPoint.Y / 1024 );

                this.CursorEntry.Margin = new Thickness(
                    guiPoint.X + 5,
                    guiPoint.Y - 20 - this.CursorEntry.ActualHeight,
                    0, 0 );
                this.ProcessMouseMove( canvasInUse, guiPoint );
            }
        }

        /// <summary>
        /// Renders a stage to a bitmap with the grid, positive quadrant, node and circle ID labels
        /// and license text, then restores the grid, zoom and canvas children.
        /// </summary>
        public BitmapSource GetStageBitmap( Stage stage )
        {
            WelviRelCanvas canvas = this.GetCanvas( stage );

            // Grid visibility and zoom are saved here and restored after the capture.
            bool wasGridVisible = this.GeometryTab.ShowGrid;
            double restoreZf = canvas.ZoomFactor;

            // ensure we show the grid because all points in bitmap are shifted according to it
            canvas.ZoomToFit( this.ShowResults );
            this.GeometryTab.ShowGrid = true;
            // only show the first quadrant (positive axis)
            canvas.TheGrid.ShowOnlyQuadrant = true;

            //now add the node numbers
            Canvas nodeNumbers = new Canvas
            {
                Width = canvas.ActualWidth,
                Height = canvas.ActualHeight,
                Visibility = Visibility.Visible
            };
            // The label size is divided by the scaled zoom, so labels keep the same apparent size:
            // a zoom of 2 gives 8.
            double dfontSize = 16 / canvas.ScaledZoomFactor;
            Brush nodeNumberColor = SynevanAppContext.Current.CurrentSettings.NodeNumber;
            FontFamily font = new FontFamily( "Arial" );

            // One vertical flip transform is shared by all labels.
            ScaleTransform sf = new ScaleTransform( 1, -1 );
            foreach ( Node node in stage.Data.Nodes )
            {
                // Each node label is offset half a font size right of the node and half a font
                // size lower in canvas Y.
                nodeNumbers.Children.Add( new TextBlock
                {
                    Text = node.ID.ToString( System.Globalization.CultureInfo.InvariantCulture ),
                    Foreground = nodeNumberColor,
                    FontFamily = font,
                    FontSize = dfontSize,
                    Margin = new Thickness(
                        node.Position.X * 1024 + dfontSize / 2,
                        node.Position.Y * 1024 - dfontSize / 2,
                        0, 0 ),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    RenderTransform = sf
                } );
            }

            // Circle edges are labelled at the circle's rightmost point, the centre plus the
            // radius along X, scaled by 1024.
            foreach ( Edge edge in stage.Data.Edges.Where( ( e ) => e.IsCircle ) )
            {
                Vector vec = ( (Vector)edge.Center + new Vector( edge.Radius, 0 ) ) * 1024;
                nodeNumbers.Children.Add( new TextBlock
                {
                    Text = edge.ID.ToString( System.Globalization.CultureInfo.InvariantCulture ),
                    Foreground = nodeNumberColor,
                    FontFamily = font,
                    FontSize = dfontSize,
                    Margin = new Thickness(
                       vec.X + dfontSize / 2,
                       vec.Y,
                        0, 0 ),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    RenderTransform = sf
                } );
            }

            // The label canvas is a temporary child and is removed again after the capture.
            canvas.Children.Add( nodeNumbers );
            // The single-canvas overload waits for the dispatcher to go idle, so labels and grid
            // are drawn before the capture.
            this.UpdateAllCanvases( canvas );
            System.Windows.Controls.ContentControl canvasOwner = (System.Windows.Controls.ContentControl)canvas.Parent;
            // The capture covers the canvas's parent ContentControl, and the callback draws extra
            // content onto the drawing context.
            BitmapSource result = SaveCanvasToBitmap( canvasOwner, null, ( ctx ) =>
            {
                // write license text if we have one
                if ( !string.IsNullOrWhiteSpace( this.LicenseText.Text ) )
                {
                    Size canvasSize = new Size( canvasOwner.ActualWidth, canvasOwner.ActualHeight );
                    // The license font scales with the image diagonal: 1000 by 750 gives 1250 /
                    // 1000 * 9 = 11.25, drawn at 11.25 * 1.3 = 14.625. This reassigns the captured
                    // dfontSize.
                    dfontSize = ( new Vector( canvasSize.Width, canvasSize.Height ) ).Length / 1000d * 9;
                    FormattedText ft = new FormattedText( this.LicenseText.Text, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface( "Arial" ), dfontSize * 1.3, SynevanAppContext.Current.CurrentSettings.NotSelectedBrush );
                    ctx.DrawText( ft, new Point( 10, 10 ) );
                }
            } );

            // Grid, quadrant mode, the label canvas and the zoom are reset after the capture; the
            // zoom uses the saved value because ZoomToFit changed it.
            this.GeometryTab.ShowGrid = wasGridVisible;
            canvas.TheGrid.ShowOnlyQuadrant = false;
            canvas.Children.Remove( nodeNumbers );
            canvas.ZoomFactor = restoreZf;
            return result;
        }

        #endregion

	}
}
