/*
 * Hosts a zoomable WPF drawing surface, flipped so Y points up, for a 2D graph of nodes, edges and
 * faces, and keeps their visuals, attached features, undo mementos and on-screen cues in step with
 * edits. The constructor stacks fixed layers (background image, mesh and result renderers,
 * per-kind shape panels, cue panels, clipboard panel, grid), and AddChild routes each generated
 * visual into the panel for its kind. Zoom changes made here go through the ZoomFactor setter,
 * which rescales the layout transform and the cues and then calls RecomputeStrokeWidths so strokes
 * keep a constant screen width. Feature edits go through AddFeature and RemoveFeature, which
 * resolve conflicts, push mementos to the stage's undo engine and call PostProcessFeatureChange to
 * prune dependent features and redraw. Graph-level edits such as deletions and water tables
 * produce a GraphUpdate, which UpdateShapeVisuals turns into visual removals and regenerations.
 */
namespace WelviRel.GUI
{
    using Synevan.Data;
    using ZalmeRel;
    using Synevan.Numeric;
    using Synevan.Shapes;
    using WelviRel.Data;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Documents;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.Windows.Shapes;
    using Synevan.Utils;
    using Synevan.App;

    /// <summary>
    /// Derives from SynevanCanvasBase and overrides its zoom-to-fit, stroke, grid, result and
    /// material hooks; it reads the current Stage on each call instead of keeping its own copy.
    /// </summary>
    public class WelviRelCanvas : SynevanCanvasBase
    {
        /// <summary>
        /// Cap on children per typed panel. Once a panel holds this many, AddChild opens a fresh
        /// panel of the same kind; e.g. the 201st edge visual lands in a new Edge panel inserted
        /// just above the full one.
        /// </summary>
        const int MaxChildrenPerCanvas = 200;
        /// <summary>
        /// Upper bound enforced by the ZoomFactor setter, so setting 0.8 stores 0.5; no lower bound
        /// is applied.
        /// </summary>
        const double MaxZoomFactor = 0.5;
        /// <summary>
        /// Fixed zoom used by ZoomToFit when the graph is a single bare node, which has no extent
        /// to fit.
        /// </summary>
        const double OneMeterZoomFactor = 4.3e-5;

        /// <summary>
        /// Sort key for drawing a shape's features. GenerateAllVisualsForShapes visits features in
        /// ascending value, and each new feature visual is appended to its panel, so higher values
        /// draw over lower ones within the same panel. Every type key a shape's Features may hold
        /// must be listed here, or the OrderBy lookup throws KeyNotFoundException.
        /// </summary>
        static readonly Dictionary<Type, int> DisplayOrder = new Dictionary<Type, int>()
        {
            { typeof(  Shape  )    , 0  },
            { typeof( MeshFan )    , 1  },
            { typeof( MeshSize)    , 2  },
            { typeof( FlowBC  )    , 3  },
            { typeof( FixedConcentratedLoad)       , 4  },
            { typeof( FixedDistributedLoad)        , 5  },
            { typeof( MultiplierConcentratedLoad)  , 6  },
            { typeof( MultiplierDistributedLoad )  , 7  },
            { typeof( Plate)       , 8  },
            { typeof( Pile )       , 9  },
            { typeof( Nail )       , 10 },
            { typeof( Connector)   , 11 },
            { typeof( FixedEndAnchor)      , 12 },
            { typeof( GeoGrid)             , 13 },
            { typeof( ShearJoint)          , 14 },
            { typeof( PlateBC   )  , 15 },
            { typeof( Solid   )    , 16 },
            { typeof( Support   )  , 17 },
            { typeof( WaterTable)  , 18 },
            { typeof( FixedBodyLoad)       , 19 },
            { typeof( MultiplierBodyLoad)  , 20 },
            { typeof( ResultPoint)         , 21 },
            { typeof( ResultSection)       , 22 },
            { typeof( FixedExcessPressure ) ,23 }
        };

        /// <summary>
        /// Generated once per canvas in the constructor as a hyphenated GUID string; the public
        /// setter lets callers replace it.
        /// </summary>
        public string Guid { get; set; }

        /// <summary>
        /// Builds the WPF shapes for graph elements and features; it is created with a reference
        /// back to this canvas.
        /// </summary>
        public VisualGenerator TheVisualGenerator { get; private set; }
        /// <summary>
        /// Second child of the layout TransformGroup. The ZoomFactor setter writes its X scale and
        /// a negated Y scale, which flips the drawing so logical Y grows upward on screen.
        /// </summary>
        private readonly ScaleTransform ScaleTransform;
        /// <summary>
        /// Maps each element kind (Face, Edge, SynevanFeature, Node, ResultPoint, Connector) to the
        /// panel that currently receives new visuals of that kind; CreateChildCanvas overwrites the
        /// entry when a panel overflows.
        /// </summary>
        private readonly Dictionary<Type, Canvas> LastCanvas;
        /// <summary>
        /// Dashed guide drawn from the snapped point toward the container edge in the cursor's
        /// direction; BackOrthoLine runs from the anchor to the opposite edge. OrthoLine1 and
        /// BackOrthoLine1 form the second pair, used when two guides cross.
        /// </summary>
        private readonly Line OrthoLine;
        private readonly Line BackOrthoLine;
        private readonly Line OrthoLine1;
        private readonly Line BackOrthoLine1;
        /// <summary>
        /// Unscaled zoom level, never above MaxZoomFactor once set through the property; the scale
        /// actually applied to the drawing is ScaledZoomFactor.
        /// </summary>
        private double _ZoomFactor = 1.0;

        /// <summary>
        /// Setting the zoom rescales the whole drawing and counter-scales everything that must keep
        /// a constant screen size. Example with ScreenCoordinates.Scale = 2 and value 0.25: val =
        /// 0.5, the transform becomes (0.5, -0.5), guide and water lines get StrokeThickness 2 and
        /// cues scale by 2, so both render at 2 × 0.5 = 1 screen unit.
        /// </summary>
        public double ZoomFactor
        {
            get
            {
                return _ZoomFactor;
            }
            set
            {
                // Only the upper end is clamped; a value of 0.9 is stored as 0.5.
                _ZoomFactor = Math.Min(value, MaxZoomFactor);
                var val = ScaledZoomFactor;
                var t = ScaleTransform;
                t.ScaleX = val;
                // The negative Y scale flips the canvas vertically so that logical Y points up on
                // screen.
                t.ScaleY = -val;
                // Reciprocal of the applied scale. Lines given this thickness and cues given this
                // scale cancel the zoom, so they stay the same size on screen at any zoom.
                var val0 = 1.0 / val;
                OrthoLine.StrokeThickness = val0;
                BackOrthoLine.StrokeThickness = val0;
                OrthoLine1.StrokeThickness = val0;
                BackOrthoLine1.StrokeThickness = val0;
                WaterLine.StrokeThickness = val0;
                ( SnapToNodeCue.RenderTransform as ScaleTransform ).ScaleX = ( SnapToNodeCue.RenderTransform as ScaleTransform ).ScaleY = val0;
                ( SnapToEdgeCue.RenderTransform as ScaleTransform ).ScaleX = ( SnapToEdgeCue.RenderTransform as ScaleTransform ).ScaleY = val0;
                ( SnapToGridCue.RenderTransform as ScaleTransform ).ScaleX = ( SnapToGridCue.RenderTransform as ScaleTransform ).ScaleY = val0;
                ( SnapToResultNodeCue.RenderTransform as ScaleTransform ).ScaleX = ( SnapToResultNodeCue.RenderTransform as ScaleTransform ).ScaleY = val0;
                ( SnapToResultEdgeCue.RenderTransform as ScaleTransform ).ScaleX = ( SnapToResultEdgeCue.RenderTransform as ScaleTransform ).ScaleY = val0;
                // Index 0 of the ortho cue's TransformGroup is the ScaleTransform added in the
                // constructor, and index 1 is its RotateTransform; reordering those children would
                // break this cast.
                var orthoTG = OrthoCue.RenderTransform as TransformGroup;
                (orthoTG.Children[0] as ScaleTransform).ScaleX = val0;
                (orthoTG.Children[0] as ScaleTransform).ScaleY = val0;
                // Rebuilds node glyphs, edge strokes and feature visuals so they match the new
                // zoom.
                RecomputeStrokeWidths();
            }
        }
        /// <summary>
        /// Horizontal dashed preview of a water-table level, positioned and shown by
        /// UpdateWaterLine.
        /// </summary>
        public Line        WaterLine { get; private set; }
        /// <summary>
        /// Right-angle marker whose render transform holds a scale, kept at 1/zoom by the setter,
        /// followed by a rotation.
        /// </summary>
        public Path        OrthoCue { get; private set; }
        /// <summary>
        /// Snap cues are drawn in local canvas units and counter-scaled by the ZoomFactor setter;
        /// the node cue is a square 20 units wide, the edge cue a bow-tie of the same size and the
        /// grid cue a cross.
        /// </summary>
        public Path        SnapToNodeCue { get; private set; }
        public Path        SnapToEdgeCue { get; private set; }
        public Path        SnapToGridCue { get; private set; }
        /// <summary>
        /// Result snap cues sit on the results panel, so they follow ShowResults rather than
        /// ShowDrawing, and they take the ResultSnapCue colour.
        /// </summary>
        public Path        SnapToResultNodeCue { get; private set; }
        public Path        SnapToResultEdgeCue { get; private set; }
        public ResultRenderer ResultRenderer { get; private set; }
        public MeshRenderer        MeshRenderer { get; private set; }
        /// <summary>
        /// The stored factor times ScreenCoordinates.Scale. Thresholds and stroke widths are
        /// divided by this value to turn screen sizes into canvas units.
        /// </summary>
        public double      ScaledZoomFactor => _ZoomFactor * ScreenCoordinates.Scale;
        
        /// <summary>
        /// Write-only switches that show or hide a guide line together with its backward partner.
        /// </summary>
        public bool ShowOrthoLine
        {
            set => OrthoLine.Visibility = BackOrthoLine.Visibility =
                   value ? Visibility.Visible : Visibility.Hidden;
        }
        public bool ShowOrthoLine1
        {
            set => OrthoLine1.Visibility = BackOrthoLine1.Visibility =
                   value ? Visibility.Visible : Visibility.Hidden;
        }
        /// <summary>
        /// Caller-set flag; CalculateOrthoLine takes continuity as its own argument instead of
        /// reading this property.
        /// </summary>
        public bool OrthoIsContinuous { get; set; }

        /// <summary>
        /// Panel holding previews of clipboard shapes, filled by SetClipboardShapes.
        /// RecomputeStrokeWidths resizes strokes here but does not regenerate feature visuals for
        /// it.
        /// </summary>
        public Canvas ClipboardCanvas { get; private set; }
        public CanvasGrid TheGrid { get; private set; }
        public CanvasImage TheImage { get; private set; }

        /// <summary>
        /// Change callback for MeshOverlay: the mesh renderer re-reads its data and the result
        /// renderer is redrawn. It runs only on an actual value change, so the default false never
        /// triggers it.
        /// </summary>
        static void OnMeshOverlayChanged(DependencyObject dependencyObject,
                                         DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            var canvas = (dependencyObject as WelviRelCanvas);
            canvas.MeshRenderer.RefreshData();
            canvas.ResultRenderer.InvalidateVisual();
        }
        public bool MeshOverlay
        {
            get { return (bool)GetValue(MeshOverlayProperty); }
            set { SetValue(MeshOverlayProperty, value); }
        }
        /// <summary>
        /// Registered with default false and the change callback above.
        /// </summary>
        public static readonly DependencyProperty MeshOverlayProperty =
            DependencyProperty.Register("MeshOverlay", typeof(bool), typeof(WelviRelCanvas),
                                        new PropertyMetadata(false, OnMeshOverlayChanged));


        /// <summary>
        /// Only the result renderer is redrawn when GeometryOverlay changes; mesh data is left as
        /// it is.
        /// </summary>
        static void OnGeometryOverlayChanged(DependencyObject dependencyObject,
                                             DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            (dependencyObject as WelviRelCanvas).ResultRenderer.InvalidateVisual();
        }
        public bool GeometryOverlay
        {
            get { return (bool)GetValue(GeometryOverlayProperty); }
            set { SetValue(GeometryOverlayProperty, value); }
        }
        public static readonly DependencyProperty GeometryOverlayProperty =
            DependencyProperty.Register("GeometryOverlay", typeof(bool), typeof(WelviRelCanvas),
                                        new PropertyMetadata(false, OnGeometryOverlayChanged));


        /// <summary>
        /// Builds the layered visual tree. The order of Children is the drawing order: background
        /// image, mesh renderer, result renderer, the typed shape panels, the cue panel, the
        /// result-cue panel, the clipboard panel and finally the grid on top.
        /// Application.Current.MainWindow must already be a MainWindow, since several bindings cast
        /// it and read its properties.
        /// </summary>
        public WelviRelCanvas(double _width, double _height)
        {
            Guid = System.Guid.NewGuid().ToString("D");
            SnapsToDevicePixels = true;
            TheVisualGenerator = new VisualGenerator(this);
            ScaleTransform = new ScaleTransform();
            // The ScaleTransform instance is shared with the field so the ZoomFactor setter can
            // change it later; as a layout transform it also changes the canvas's layout size.
            LayoutTransform = new TransformGroup()
            {
                Children =
                {
                    new TranslateTransform(0, 0),
                    ScaleTransform
                }
            };
            // Width and Height must be set before CreateChildCanvas runs, because each child panel
            // copies them.
            Width = _width;
            Height = _height;
            HorizontalAlignment = HorizontalAlignment.Left;
            VerticalAlignment = VerticalAlignment.Top;
            // The background binding set just below replaces this local value.
            Background = Brushes.Transparent;
            OrthoIsContinuous = false;
            ResultView = EResultView.Reactions2D;

            this.SetBinding(BackgroundProperty,
                new Binding()
                {
                    Mode = BindingMode.OneWay,
                    Source = SynevanAppContext.Current.CurrentSettings,
                    Path = new PropertyPath("CanvasBackground")
                });

            // Image visibility follows the geometry ribbon tab's ShowImage property; the cast
            // throws if the main window is not a MainWindow.
            Binding bind_image = new Binding()
            {
                Mode = BindingMode.OneWay,
                Source = ( (MainWindow) Application.Current.MainWindow ).GeometryTab,
                Path = new PropertyPath( GeometryRibbonTab.ShowImageProperty )
            };

            // Added first, so the background image draws beneath everything else.
            TheImage = new CanvasImage( this );
            TheImage.SetBinding( CanvasImage.ShowImageProperty, bind_image );
            Children.Add( TheImage );

            ResultRenderer = new ResultRenderer();

            // A 10×10 host whose layout transform flips Y once more; combined with the canvas's
            // own negative Y scale, the renderer's content ends up unflipped relative to the
            // screen.
            MeshRenderer = new MeshRenderer( this )
            {
                Visibility = Visibility.Visible,
                Height = 10, HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top, Width = 10,
                LayoutTransform = new TransformGroup()
                {
                    Children =
                    {
                        new ScaleTransform(1, -1),
                        new TranslateTransform(-50, -50)
                    }
                }
            };

            // One Binding description serves both renderers; each SetBinding creates its own
            // expression, so both track ShowResults independently.
            Binding bind = new Binding()
            {
                Mode = BindingMode.OneWay,
                Source = Application.Current.MainWindow,
                Path = new PropertyPath(MainWindow.ShowResultsProperty),
                Converter = new BooleanToVisibilityConverter()
            };

            ResultRenderer.SetBinding(VisibilityProperty,
                bind);

            MeshRenderer.SetBinding(VisibilityProperty,
                bind);

            // The renderers' DataContext is bound one-way to this canvas's DataContext, so
            // whatever data the canvas is given reaches them too.
            bind = new Binding()
            {
                Mode = BindingMode.OneWay,
                Source = this,
                Path = new PropertyPath(DataContextProperty),
            };

            ResultRenderer.SetBinding(DataContextProperty,
                bind);

            MeshRenderer.SetBinding(DataContextProperty,
                bind);
            // Renderers go above the image but below every shape panel.
            Children.Add(MeshRenderer);
            Children.Add(ResultRenderer);

            // accent cues
            Binding bindSnapCue = new Binding()
            {
                Mode = BindingMode.OneWay,
                Source = SynevanAppContext.Current.CurrentSettings,
                Path = new PropertyPath("SnapCue")
            };
            // Result cues read a separate colour setting from drawing cues.
            Binding bindResultSnapCue = new Binding()
            {
                Mode = BindingMode.OneWay,
                Source = SynevanAppContext.Current.CurrentSettings,
                Path = new PropertyPath("ResultSnapCue")
            };
            Binding bindOrthoLine = new Binding()
            {
                Mode = BindingMode.OneWay,
                Source = SynevanAppContext.Current.CurrentSettings,
                Path = new PropertyPath("OrthoLine")
            };

            // The right-angle marker. StrokeThickness 1 is in local units and stays one screen
            // unit once the setter counter-scales it.
            OrthoCue = new Path()
            {
                Visibility = Visibility.Hidden,
                StrokeThickness = 1,
                Data = Geometry.Parse("M -15,0 L 0,0 L 0,15 M -10,0 L -10,10 L 0,10"),
                RenderTransform = new TransformGroup()
            };
            (OrthoCue.RenderTransform as TransformGroup).Children.Add(
                new ScaleTransform(1, 1));
            (OrthoCue.RenderTransform as TransformGroup).Children.Add(
                new RotateTransform(0));
            // Cue colours follow the SnapCue setting one-way.
            OrthoCue.SetBinding(Shape.StrokeProperty, bindSnapCue);

            SnapToNodeCue = new Path()
            {
                Visibility = Visibility.Hidden,
                StrokeThickness = 1,
                Data = Geometry.Parse("M -10,-10 L 10,-10 L 10,10 L -10,10 Z"),
                RenderTransform = new ScaleTransform(1, 1)
            };
            SnapToNodeCue.SetBinding(Shape.StrokeProperty, bindSnapCue);

            SnapToEdgeCue = new Path()
            {
                Visibility = Visibility.Hidden,
                StrokeThickness = 1,
                Data = Geometry.Parse("M -10,-10 L 10,-10 L -10,10 L 10,10 Z"),
                RenderTransform = new ScaleTransform(1, 1)
            };
            SnapToEdgeCue.SetBinding(Shape.StrokeProperty, bindSnapCue);

            SnapToGridCue = new Path()
            {
                Visibility = Visibility.Hidden,
                StrokeThickness = 1,
                Data = Geometry.Parse("M -7,-7 L 7,7 M -7,7 L 7,-7"),
                RenderTransform = new ScaleTransform(1, 1)
            };
            SnapToGridCue.SetBinding(Shape.StrokeProperty, bindSnapCue);

            // ortho lines
            OrthoLine = new Line()
            {
                Visibility      = Visibility.Hidden,
                StrokeThickness = 0,
                StrokeDashCap = PenLineCap.Flat,
                StrokeDashArray = new DoubleCollection(new double[] { 5, 5 })
            };
            BackOrthoLine = new Line()
            {
                Visibility      = Visibility.Hidden,
                StrokeThickness = 0,
                StrokeDashCap = PenLineCap.Flat,
                StrokeDashArray = new DoubleCollection(new double[] { 5, 5 })
            };
            OrthoLine1 = new Line()
            {
                Visibility      = Visibility.Hidden,
                StrokeThickness = 0,
                StrokeDashCap = PenLineCap.Flat,
                StrokeDashArray = new DoubleCollection(new double[] { 5, 5 })
            };
            BackOrthoLine1 = new Line()
            {
                Visibility      = Visibility.Hidden,
                StrokeThickness = 0,
                StrokeDashCap = PenLineCap.Flat,
                StrokeDashArray = new DoubleCollection(new double[] { 5, 5 })
            };

            // Guides start with StrokeThickness 0 and only get a visible width once the ZoomFactor
            // setter runs; all four share the OrthoLine colour setting.
            OrthoLine.SetBinding(Shape.StrokeProperty, bindOrthoLine);
            BackOrthoLine.SetBinding(Shape.StrokeProperty, bindOrthoLine);
            OrthoLine1.SetBinding(Shape.StrokeProperty, bindOrthoLine);
            BackOrthoLine1.SetBinding(Shape.StrokeProperty, bindOrthoLine);

            // water table
            WaterLine = new Line()
            {
                Visibility = Visibility.Hidden,
                StrokeThickness = 0,
                StrokeDashCap = PenLineCap.Flat,
                StrokeDashArray = new DoubleCollection(new double[] { 5, 5 })
            };

            // The water preview's colour comes from the WaterTable setting; like the guides, its
            // thickness is set by the ZoomFactor setter.
            Binding bind_waterline = new Binding
            {
                Mode = BindingMode.OneWay,
                Source = SynevanAppContext.Current.CurrentSettings,
                Path = new PropertyPath("WaterTable")
            };

            WaterLine.SetBinding(Line.StrokeProperty, bind_waterline);

            // small panels
            this.LastCanvas = new Dictionary<Type, Canvas>();
            // Creation order sets the stacking of element kinds: faces at the bottom, then edges,
            // feature visuals, nodes, result points and connectors on top. LastCanvas must exist
            // before these calls.
            CreateChildCanvas(typeof(Face));
            CreateChildCanvas(typeof(Edge));
            CreateChildCanvas(typeof(SynevanFeature));
            CreateChildCanvas(typeof(Node));
            CreateChildCanvas(typeof(ResultPoint));
            CreateChildCanvas(typeof(Connector));

            // main canvas order

            foreach (var canvasKVP in LastCanvas)
            {
                // Panels join the visual tree only here; CreateChildCanvas does not add them
                // itself.
                Children.Add(canvasKVP.Value);
            }

            #region Clipboard Container

            // Cue panel holding all drawing cues, guides and the water line, shown only while
            // ShowDrawing is true.
            Canvas clipboardCan = new Canvas();

            bind_image = new Binding()
            {
                Mode = BindingMode.OneWay,
                Source = Application.Current.MainWindow,
                Path = new PropertyPath( MainWindow.ShowDrawingProperty ),
                Converter = new BooleanToVisibilityConverter()
            };

            clipboardCan.SetBinding(VisibilityProperty,
                bind_image);

            clipboardCan.Children.Add(OrthoCue);
            clipboardCan.Children.Add(SnapToNodeCue);
            clipboardCan.Children.Add(SnapToGridCue);
            clipboardCan.Children.Add(SnapToEdgeCue);
            clipboardCan.Children.Add(OrthoLine);
            clipboardCan.Children.Add(BackOrthoLine);
            clipboardCan.Children.Add(OrthoLine1);
            clipboardCan.Children.Add(BackOrthoLine1);
            clipboardCan.Children.Add(WaterLine);
            // Added after the shape panels, so cues draw over shapes.
            Children.Add(clipboardCan);

            // Result-cue panel, visible only while ShowResults is true.
            var resCanvas = new Canvas();

            bind_image = new Binding()
            {
                Mode = BindingMode.OneWay,
                Source = Application.Current.MainWindow,
                Path = new PropertyPath( MainWindow.ShowResultsProperty ),
                Converter = new BooleanToVisibilityConverter()
            };

            resCanvas.SetBinding(VisibilityProperty,
                bind_image);

            this.SnapToResultNodeCue = new Path()
            {
                Visibility = Visibility.Hidden,
                StrokeThickness = 1,
                Data = Geometry.Parse("M -10,-10 L 10,-10 L 10,10 L -10,10 Z"),
                RenderTransform = new ScaleTransform(1, 1)
            };
            this.SnapToResultNodeCue.SetBinding(Shape.StrokeProperty, bindResultSnapCue);

            this.SnapToResultEdgeCue = new Path()
            {
                Visibility = Visibility.Hidden,
                StrokeThickness = 1,
                Data = Geometry.Parse("M -10,-10 L 10,-10 L -10,10 L 10,10 Z"),
                RenderTransform = new ScaleTransform(1, 1)
            };
            this.SnapToResultEdgeCue.SetBinding(Shape.StrokeProperty, bindResultSnapCue);

            resCanvas.Children.Add(SnapToResultNodeCue);
            resCanvas.Children.Add(SnapToResultEdgeCue);
            Children.Add(resCanvas);

            // Clipboard previews draw above shapes and cues but below the grid.
            this.ClipboardCanvas = new Canvas();
            this.ClipboardCanvas.SetBinding(VisibilityProperty,
                new Binding()
                {
                    Mode = BindingMode.OneWay,
                    Source = Application.Current.MainWindow,
                    Path = new PropertyPath( MainWindow.ShowDrawingProperty ),
                    Converter = new BooleanToVisibilityConverter()
                });
            Children.Add(ClipboardCanvas);

            #endregion

            // grid
            Binding bind_grid = new Binding()
            {
                Mode = BindingMode.OneWay,
                Source = ( (MainWindow) Application.Current.MainWindow ).GeometryTab,
                Path = new PropertyPath( GeometryRibbonTab.ShowGridProperty ),
            };

            // The grid is added last, so it draws over everything else in the canvas.
            TheGrid = new CanvasGrid( this );
            TheGrid.SetBinding( CanvasGrid.ShowGridProperty, bind_grid );
            Children.Add( TheGrid );
            // The grid is redrawn whenever the canvas size changes.
            SizeChanged += Canvas_SizeChanged;
        }

        /// <summary>
        /// Picks a zoom and centre for the current stage: the result graph when showResults is set,
        /// otherwise the design graph. An empty graph fits the project boundaries with a 120-unit
        /// frame, a single bare node gets OneMeterZoomFactor centred on it, and anything else fits
        /// the graph's bounds with a 300-unit frame.
        /// </summary>
        public override void ZoomToFit(bool showResults)
        {
            // include size of the design and external boundaries
            Stage _stage = Stage;

            Graph graph = showResults ? _stage.Result.Data : _stage.Data;
            
            // No nodes and no edges: fall back to the project's boundary rectangle.
            if (graph.Nodes.Count == 0 && graph.Edges.Count == 0)
            {
                ZoomToRectangle(SynevanProject.Current.Boundaries, 120 );
            }
            else if (graph.Faces.Count == 0 && graph.Edges.Count == 0 && graph.Nodes.Count == 1)
            {
                // One isolated node has zero extent, so a fixed zoom is used instead of fitting.
                ZoomFactor = OneMeterZoomFactor;
                CenterPoint(graph.Nodes.First().Position);
            }
            else
            {
                // Bounds come from the graph itself; the three flags are passed to FindBounds as
                // given.
                Rect bounds = graph.FindBounds(true, true, true);
                var min = bounds.TopLeft;
                var max = bounds.BottomRight;

                // With the axis of symmetry shown, a model lying wholly at positive X is stretched
                // to X = 0; e.g. bounds from X = 5 to 20 become 0 to 20 before fitting.
                if (min.X > 0 && TheGrid.ShowAxisOfSymmetry)
                {
                    min.X = 0;
                }

                ZoomToRectangle(new Rect(min, max), 300 );
            }
        }
        /// <summary>
        /// Fits rect, in logical units, into the parent ContentControl leaving zoomFrame units of
        /// margin on each axis, then centres on it; the fit ratio is divided by
        /// ScreenCoordinates.Scale squared. Example with Scale 1, a 1300×900 container, frame 300
        /// and a 10000×4000 rect: min(1000/10000, 600/4000) = 0.1. The canvas must sit directly in
        /// a ContentControl, or container is null.
        /// </summary>
        public void ZoomToRectangle(Rect rect, int zoomFrame)
        {
            // zoom factors are inversely proportional
            if( rect.Size.IsEmpty ) return;

            var container = (Parent as ContentControl);

            ZoomFactor = Math.Min((container.ActualWidth - zoomFrame) / rect.Width,
                                        (container.ActualHeight - zoomFrame) / rect.Height) /
                              (ScreenCoordinates.Scale * ScreenCoordinates.Scale);

            // Forces a synchronous layout pass after the zoom change, before CenterPoint reads
            // container and canvas sizes.
            this.UpdateLayout();
            Point center = new Point(rect.Left + rect.Width / 2, rect.Top + rect.Height / 2); // in logical coordinates
            this.CenterPoint(new Point(center.X, center.Y));
        }
        /// <summary>
        /// Shifts the canvas through its left and top Margin so the logical point focus sits at the
        /// centre of the parent ContentControl. Because Y is flipped, the point's distance from the
        /// canvas top is ActualHeight minus its scaled Y. Example with Scale 1, zoom 0.5, an
        /// 800×600 container, ActualHeight 1000 and focus (100, 50): left = 400 − 50 = 350, top =
        /// 300 − (1000 − 50) × 0.5 = −175.
        /// </summary>
        public void CenterPoint(Point focus)
        {
            var container = (Parent as ContentControl);
            Point center = new Point(container.ActualWidth / 2, container.ActualHeight / 2);
            this.Margin = new Thickness(
                              center.X - focus.X * ScreenCoordinates.Scale * ZoomFactor * ScreenCoordinates.Scale,
                              center.Y - (this.ActualHeight - focus.Y * ScreenCoordinates.Scale) * ZoomFactor *
                              ScreenCoordinates.Scale, 0, 0);
        }
        /// <summary>
        /// Returns the logical point now lying at the centre of the parent ContentControl, using
        /// logical as a known reference. It finds where logical appears in the container, measures
        /// the offset from there to the centre, with Y negated because the drawing is flipped, and
        /// turns that offset back into logical units by dividing by ScaledZoomFactor × Scale.
        /// </summary>
        public Point GetCurrentCenter(Point logical)
        {
            var container = (Parent as ContentControl);

            Point centerScreen = this.PointToScreen(new Point(logical.X * ScreenCoordinates.Scale,
                                                                logical.Y * ScreenCoordinates.Scale));
            Point centerClient = container.PointFromScreen(centerScreen);
            Point virtCenter = new Point(container.ActualWidth / 2, container.ActualHeight / 2);

            Vector vector = new Vector(virtCenter.X - centerClient.X, centerClient.Y - virtCenter.Y);

            return (logical + (vector / (this.ScaledZoomFactor * ScreenCoordinates.Scale)));
        }
        /// <summary>
        /// Moves the system cursor to the centre of the parent ContentControl through
        /// NativeMethods.SetCursorPos, with screen coordinates truncated to int, then multiplies
        /// the zoom. The setter caps the product; e.g. 0.48 × 1.25 = 0.6 is stored as 0.5.
        /// </summary>
        public void ZoomInOut(double factor)
        {
            ContentControl cc = (Parent as ContentControl);
            Point center = new Point(cc.ActualWidth / 2, cc.ActualHeight / 2);
            Point centerClient = cc.PointToScreen(center);

            NativeMethods.SetCursorPos((int)centerClient.X, (int)centerClient.Y);

            ZoomFactor *= factor;
        }

        /// <summary>
        /// Translation that shifts a node glyph by twice its zoom-compensated size, using
        /// PointRadius for connectors and LineThickness otherwise. Example: PointRadius 3 at
        /// ScaledZoomFactor 0.5 gives 6, doubled to 12, so the transform is (−12, −12). A new
        /// transform is returned on every call.
        /// </summary>
        public System.Windows.Media.Transform GetNodeOffset(bool isConnector)
        {
            double val = SynevanAppContext.Current.CurrentSettings.LineThickness.Value / (ScaledZoomFactor);
            double pointVal = SynevanAppContext.Current.CurrentSettings.PointRadius.Value / (ScaledZoomFactor);

            double toUse = ( isConnector ? pointVal : val ) * 2;
            return new TranslateTransform(-toUse, -toUse);
        }
        /// <summary>
        /// Re-derives zoom-dependent sizes for shape visuals in the canvas's child panels, then
        /// refreshes the result overlay and the rubber-band adorner. Sizes are screen settings
        /// divided by ScaledZoomFactor; e.g. LineThickness 1 at ScaledZoomFactor 0.5 gives plain
        /// edge strokes of 2 and connector strokes of 4. Only children that are Canvas panels are
        /// scanned, and only their FrameworkElements whose DataContext is a SynevanShape.
        /// </summary>
        public override void RecomputeStrokeWidths()
        {
            // Snapshot with ToList, because AddChild can insert a new overflow panel into Children
            // while feature visuals are regenerated in the loop.
            var canvases = this.Children.OfType<Canvas>().ToList();
            double val = SynevanAppContext.Current.CurrentSettings.LineThickness.Value / (ScaledZoomFactor);
            double pointVal = SynevanAppContext.Current.CurrentSettings.PointRadius.Value / (ScaledZoomFactor) * 2;
            double face_val = val;
            double edge_val = val * 2;
            foreach (var canvas in canvases)
            {
                // Snapshot the panel's children too, since GenerateAllVisualsForShapes below
                // removes and re-adds feature visuals in these same panels while the loop runs.
                foreach (var visual in canvas.Children.OfType<FrameworkElement>().ToList())
                {
                    if( visual.DataContext is SynevanShape )
                    {
                        SynevanShape os = visual.DataContext as SynevanShape;
                        if( os is Node )
                        {
                            // Node glyphs are rebuilt as a circle figure sized from pointVal,
                            // which already includes the factor of 2; the node visual is assumed
                            // to be a Path.
                            var fig = VisualGenerator.CreateCircleFigure(new Point( 0, 0 ), pointVal, true);
                            (visual as System.Windows.Shapes.Path).Data = new System.Windows.Media.PathGeometry( new[] { fig} );
                        }
                        else if( os is Edge )
                        {
                            var edge = os as Edge;
                            var path = ( visual as System.Windows.Shapes.Path );
                            // Connector edges get fresh geometry from their end positions as well
                            // as a doubled stroke; other edges only get a new thickness.
                            if( edge.IsConnector )
                            {
                                path.Data = TheVisualGenerator.GenerateConnectorGeometry(edge.NodBgn.Position,
                                                                  edge.NodEnd.Position,
                                                                  edge);
                                path.StrokeThickness = edge_val;                                 
                            }
                            else
                            {
                                path.StrokeThickness = face_val;                                 
                            }
                        }

                        // Feature visuals are regenerated for shapes in every panel except the
                        // clipboard preview, and with onlyVisible only for features that already
                        // have visuals.
                        if( canvas != ClipboardCanvas )
                        {
                            GenerateAllVisualsForShapes( new[] { os }, true, true );
                        }
                    }
                }
            }

            // The mesh and result layers are refreshed only while the result renderer is visible.
            if( ResultRenderer.IsVisible )
            {
                // just invalidate rendering
                MeshRenderer.RefreshData();
                ResultRenderer.InvalidateVisual();
            }

            var mw = (MainWindow)Application.Current.MainWindow;

            // The main window's rubber-band adorner may be absent; when present, its stroke is
            // matched to the new zoom.
            if( mw.RubberAdorner != null )
            {
                mw.RubberAdorner.StrokeThickness = SynevanAppContext.Current.CurrentSettings.LineThickness.Value / (ScaledZoomFactor);
            }
        }
        /// <summary>
        /// Works out orthogonal snapping guides for a rubber-band segment and positions the guide
        /// lines. Point arguments are logical; line endpoints are written in canvas units (logical
        /// × ScreenCoordinates.Scale), with far ends taken from the parent container's visible
        /// edges. Returns true with orthoStart set to the snapped point when a guide applies,
        /// otherwise false; isTwoOrthoLines reports whether the crossing pair was used. threshold
        /// arrives in screen units.
        /// </summary>
        public bool CalculateOrthoLine(out Point orthoStart, out Point orthoEnd, 
                                double threshold, 
                                Point rubberStart, Point rubberEnd, bool continuous,
                                out bool isTwoOrthoLines,
                                Point rubberOldStart = new Point(),
                                Point? startPoint = null)
        {
            bool cond = false;
            isTwoOrthoLines = false;
            // Outputs are set on every path, including the early false returns.
            orthoStart = orthoEnd = new Point();

            // Holding Control alone, with no other modifier, turns ortho snapping off.
            if( System.Windows.Input.Keyboard.Modifiers == ModifierKeys.Control )
            {
                return false;
            }

            Point characOrthoCsStart, characOrthoCsEnd;
            var container = (Parent as ContentControl);

            // Visible area of the container in this canvas's local coordinates. The Rect
            // constructor normalises the corners, so with the Y flip the larger local Y, Bottom,
            // is the upper edge on screen.
            Rect containerRect = new Rect(container.RenderSize);
            containerRect = new Rect(container.TranslatePoint(containerRect.TopLeft, this),
                                     container.TranslatePoint(containerRect.BottomRight, this));

            // deltaX and deltaY compare the cursor with rubberStart; the old deltas compare it
            // with rubberOldStart.
            var deltaX = Math.Abs(rubberStart.X - rubberEnd.X);
            var deltaY = Math.Abs(rubberStart.Y - rubberEnd.Y);

            var oldRelativeDeltaX = Math.Abs(rubberOldStart.X - rubberEnd.X);
            var oldRelativeDeltaY = Math.Abs(rubberOldStart.Y - rubberEnd.Y);

            // Screen threshold to canvas units; e.g. 10 at ScaledZoomFactor 0.5 becomes 20.
            threshold /= ScaledZoomFactor;

            // Crossing guides are only considered when rubberOldStart differs from rubberStart.
            // cond holds when the cursor is near the start on both axes, near the old start's X
            // and the start's Y, or near the start's X and the old start's Y.
            if (rubberStart != rubberOldStart)
            {
                cond = (deltaX < threshold && deltaY < threshold) || 
                       (oldRelativeDeltaX < threshold && deltaY < threshold) ||
                       (deltaX < threshold && oldRelativeDeltaY < threshold);
            }

            if (cond)
            {
                // First guide: horizontal through rubberStart when the cursor is close to the
                // start on both axes.
                if (deltaX < threshold && deltaY < threshold)
                {
                    orthoStart = orthoEnd = new Point(rubberEnd.X, rubberStart.Y);
                    // The far end lies on the container edge in the cursor's direction (left when
                    // the anchor is right of the cursor), converted back to logical units; the
                    // back line's end takes the opposite edge in canvas units.
                    orthoEnd.X = (rubberStart.X > rubberEnd.X ? containerRect.Left : containerRect.Right) / ScreenCoordinates.Scale;
                    characOrthoCsStart = new Point(rubberStart.X * ScreenCoordinates.Scale, rubberStart.Y * ScreenCoordinates.Scale);
                    characOrthoCsEnd = characOrthoCsStart;
                    characOrthoCsEnd.X = rubberStart.X > rubberEnd.X ? containerRect.Right : containerRect.Left;
                }
                else if (deltaX < threshold && oldRelativeDeltaY < threshold)
                {
                    // First guide: horizontal through rubberOldStart.Y, anchored at the old start.
                    orthoStart = orthoEnd = new Point(rubberEnd.X, rubberOldStart.Y);
                    orthoEnd.X = (rubberOldStart.X > rubberEnd.X ? containerRect.Left : containerRect.Right) / ScreenCoordinates.Scale;
                    characOrthoCsStart = new Point(rubberOldStart.X * ScreenCoordinates.Scale, rubberOldStart.Y * ScreenCoordinates.Scale);
                    characOrthoCsEnd = characOrthoCsStart;
                    characOrthoCsEnd.X = rubberOldStart.X > rubberEnd.X ? containerRect.Right : containerRect.Left;
                }
                else
                {
                    // Remaining case, X close to the old start and Y close to the start: vertical
                    // through rubberOldStart.X.
                    orthoStart = orthoEnd = new Point(rubberOldStart.X, rubberEnd.Y);
                    orthoEnd.Y = (rubberOldStart.Y < rubberEnd.Y ? containerRect.Bottom : containerRect.Top) / ScreenCoordinates.Scale;
                    characOrthoCsStart = new Point(rubberOldStart.X * ScreenCoordinates.Scale, rubberOldStart.Y * ScreenCoordinates.Scale);
                    characOrthoCsEnd = characOrthoCsStart;
                    characOrthoCsEnd.Y = rubberOldStart.Y < rubberEnd.Y ? containerRect.Top : containerRect.Bottom;
                }

                // The second pair takes the first guide's values before they are overwritten
                // below.
                OrthoLine1.X1 = characOrthoCsStart.X;
                OrthoLine1.Y1 = characOrthoCsStart.Y;
                OrthoLine1.X2 = orthoEnd.X * ScreenCoordinates.Scale;
                OrthoLine1.Y2 = orthoEnd.Y * ScreenCoordinates.Scale;

                BackOrthoLine1.X1 = characOrthoCsStart.X;
                BackOrthoLine1.Y1 = characOrthoCsStart.Y;
                BackOrthoLine1.X2 = characOrthoCsEnd.X;
                BackOrthoLine1.Y2 = characOrthoCsEnd.Y;

                // The second one
                if (deltaX < threshold && deltaY < threshold)
                {
                    // Second guide: vertical through rubberStart, so orthoStart ends up at the
                    // start point itself.
                    orthoStart = orthoEnd = new Point(rubberStart.X, rubberStart.Y);
                    orthoEnd.Y = (rubberStart.Y < rubberEnd.Y ? containerRect.Bottom : containerRect.Top) / ScreenCoordinates.Scale;
                    characOrthoCsStart = new Point(rubberStart.X * ScreenCoordinates.Scale, rubberStart.Y * ScreenCoordinates.Scale);
                    characOrthoCsEnd = characOrthoCsStart;
                    characOrthoCsEnd.Y = rubberStart.Y < rubberEnd.Y ? containerRect.Top : containerRect.Bottom;
                }
                else if (deltaX < threshold && oldRelativeDeltaY < threshold)
                {
                    // Second guide: vertical through rubberStart.X, with orthoStart at
                    // (rubberStart.X, rubberOldStart.Y) where the two guides cross. Example: start
                    // (4, 0), old start (0, 6), cursor (4.1, 6.05) and a converted threshold of
                    // 0.2 give deltaX 0.1 and old deltaY 0.05, so orthoStart is (4, 6).
                    orthoStart = orthoEnd = new Point(rubberStart.X, rubberOldStart.Y);
                    orthoEnd.Y = (rubberStart.Y < rubberEnd.Y ? containerRect.Bottom : containerRect.Top) / ScreenCoordinates.Scale;
                    characOrthoCsStart = new Point(rubberStart.X * ScreenCoordinates.Scale, rubberStart.Y * ScreenCoordinates.Scale);
                    characOrthoCsEnd = characOrthoCsStart;
                    characOrthoCsEnd.Y = rubberStart.Y < rubberEnd.Y ? containerRect.Top : containerRect.Bottom;
                }
                else
                {
                    // Second guide: horizontal through rubberStart.Y, with orthoStart at
                    // (rubberOldStart.X, rubberStart.Y), the crossing point.
                    orthoStart = orthoEnd = new Point(rubberOldStart.X, rubberStart.Y);
                    orthoEnd.X = (rubberStart.X > rubberEnd.X ? containerRect.Left : containerRect.Right) / ScreenCoordinates.Scale;
                    characOrthoCsStart = new Point(rubberStart.X * ScreenCoordinates.Scale, rubberStart.Y * ScreenCoordinates.Scale);
                    characOrthoCsEnd = characOrthoCsStart;
                    characOrthoCsEnd.X = rubberStart.X > rubberEnd.X ? containerRect.Right : containerRect.Left;
                }

                // The second pair is shown here; this method does not change the first pair's
                // visibility.
                ShowOrthoLine1 = true;
                isTwoOrthoLines = true;
            }
            else if (deltaX < threshold && !startPoint.HasValue)
            {
                // Single vertical guide through rubberStart.X; orthoStart is the cursor projected
                // onto it. Only whether startPoint has a value is used, and any value suppresses
                // both single-guide cases. When both deltas are small but cond is false, this
                // vertical case wins because it is tested first.
                orthoStart = orthoEnd = new Point(rubberStart.X, rubberEnd.Y);
                orthoEnd.Y = (rubberStart.Y < rubberEnd.Y ? containerRect.Bottom : containerRect.Top) / ScreenCoordinates.Scale;
                characOrthoCsStart = new Point(rubberStart.X * ScreenCoordinates.Scale, rubberStart.Y * ScreenCoordinates.Scale);
                characOrthoCsEnd = characOrthoCsStart;
                characOrthoCsEnd.Y = rubberStart.Y < rubberEnd.Y ? containerRect.Top : containerRect.Bottom;
                ShowOrthoLine1 = false;
            }
            else if (deltaY < threshold && !startPoint.HasValue)
            {
                // Single horizontal guide through rubberStart.Y, with orthoStart at the cursor's
                // X.
                orthoStart = orthoEnd = new Point(rubberEnd.X, rubberStart.Y);
                orthoEnd.X = (rubberStart.X > rubberEnd.X ? containerRect.Left : containerRect.Right) / ScreenCoordinates.Scale;
                characOrthoCsStart = new Point(rubberStart.X * ScreenCoordinates.Scale, rubberStart.Y * ScreenCoordinates.Scale);
                characOrthoCsEnd = characOrthoCsStart;
                characOrthoCsEnd.X = rubberStart.X > rubberEnd.X ? containerRect.Right : containerRect.Left;
                ShowOrthoLine1 = false;
            }
            else return false;

            // In continuous mode the main line starts at the anchor instead of the snapped point,
            // so it spans all the way to the far edge.
            OrthoLine.X1 = continuous ? characOrthoCsStart.X : orthoStart.X * ScreenCoordinates.Scale;
            OrthoLine.Y1 = continuous ? characOrthoCsStart.Y : orthoStart.Y * ScreenCoordinates.Scale;
            OrthoLine.X2 = orthoEnd.X * ScreenCoordinates.Scale;
            OrthoLine.Y2 = orthoEnd.Y * ScreenCoordinates.Scale;

            // The back line always runs from the anchor to the opposite container edge.
            BackOrthoLine.X1 = characOrthoCsStart.X;
            BackOrthoLine.Y1 = characOrthoCsStart.Y;
            BackOrthoLine.X2 = characOrthoCsEnd.X;
            BackOrthoLine.Y2 = characOrthoCsEnd.Y;

            return true;
        }
        /// <summary>
        /// Returns the grid point the grid finds near point, or null while Control alone is held.
        /// The screen threshold is converted first; e.g. 8 at ScaledZoomFactor 0.25 becomes 32.
        /// </summary>
        public Point? CalculateSnapToGrid(Point point, double threshold)
        {
            if( Keyboard.Modifiers == ModifierKeys.Control )
            {
                return null;
            }

            threshold = threshold / ScaledZoomFactor;
            return TheGrid.GetSnappedGridPoint(point, threshold);
        }
        /// <summary>
        /// Shows the water preview as a horizontal line at point.Y, scaled to canvas units,
        /// spanning the parent container's visible width in local coordinates.
        /// </summary>
        public void UpdateWaterLine(Point point)
        {
            var container = (Parent as ContentControl);
            Rect containerRect = new Rect(container.RenderSize);
            containerRect = new Rect(container.TranslatePoint(containerRect.TopLeft, this),
                                     container.TranslatePoint(containerRect.BottomRight, this));
            WaterLine.X1 = containerRect.Left;
            WaterLine.Y1 = point.Y * ScreenCoordinates.Scale;
            WaterLine.X2 = containerRect.Right;
            WaterLine.Y2 = point.Y * ScreenCoordinates.Scale;

            WaterLine.Visibility = Visibility.Visible;
        }
        
        /// <summary>
        /// Refreshes a shape's existing visual after its features change: re-reads the fill binding
        /// except for edges and the stroke binding except for faces, then sets the thickness.
        /// Shapes with a Plate, Pile, Nail or GeoGrid get three times the base, tested before the
        /// edge case; connector edges twice; other edges once. With LineThickness 1 and
        /// ScaledZoomFactor 0.25 that is 12, 8 and 4. Shapes without a visual are skipped.
        /// </summary>
        public void UpdateShapeStrokeFill(SynevanShape shape)
        {
            if( shape.HasVisual() )
            {
                var visual = shape.GetVisual();
                double scaled_value = SynevanAppContext.Current.CurrentSettings.LineThickness.Value / ScaledZoomFactor;
                double edge_scaled_value = (SynevanAppContext.Current.CurrentSettings.LineThickness.Value * 2) / ScaledZoomFactor;

                // UpdateTarget pulls the bound source value again, so a colour that depends on
                // features is re-evaluated.
                if ( !(shape is Edge ) )
                {
                    var fill = visual.GetBindingExpression(Shape.FillProperty);
                    if( fill != null )
                    fill.UpdateTarget();
                }
                if ( !(shape is Face ) )
                {
                    var stroke = visual.GetBindingExpression(Shape.StrokeProperty);
                    if( stroke != null ) 
                        stroke.UpdateTarget();
                }
                
                if (shape.ContainsFeature(typeof(Plate)) ||
                    shape.ContainsFeature(typeof(Pile)) ||
                    shape.ContainsFeature(typeof(Nail)) ||
                    shape.ContainsFeature(typeof(GeoGrid)))
                {
                    visual.StrokeThickness = 3.0 * scaled_value;
                }
                else if (shape is Edge)
                {
                    visual.StrokeThickness = ( (shape as Edge).IsConnector ) 
                        ? edge_scaled_value
                        : scaled_value;
                }
                else if(shape is Face)
                {
                    // A face gets no stroke width here; instead its edges' feature visuals are
                    // regenerated, which calls back into this method for each edge but not for the
                    // face again.
                    GenerateAllVisualsForShapes(((Face)shape).Edges
                                                    .Select(edge=>edge.Edge), true);
                }
            }
        }

        /// <summary>
        /// Rebuilds visuals for the design graph, never the result graph, in node, edge, face
        /// order; with featuresOnly only feature visuals are redone.
        /// </summary>
        public override void GenerateVisualsForGraph(bool featuresOnly = false)
        {
            Graph graph = Stage.Data;
        
            GenerateAllVisualsForShapes(graph.Nodes, featuresOnly);
            GenerateAllVisualsForShapes(graph.Edges, featuresOnly);
            GenerateAllVisualsForShapes(graph.Faces, featuresOnly);
        }
  
        /// <summary>
        /// For each shape, optionally replaces its main visual, then regenerates its feature
        /// visuals in DisplayOrder. Every item must be a SynevanShape or the foreach cast throws.
        /// Faces that are not regular are skipped entirely. onlyVisible limits feature work to
        /// features that already have visuals.
        /// </summary>
        public void GenerateAllVisualsForShapes(IEnumerable shapes, bool featuresOnly = false, bool onlyVisible = false)
        {
            foreach (SynevanShape shape in shapes)
            {
                if (!(shape is Face) || (shape as Face).Type == FaceType.regular)
                {
                    if (!featuresOnly)
                    {
                        // The old visual is detached before the new one is added, so a shape does
                        // not end up with two visuals in the panels.
                        WelviRelCanvas.RemoveChild(shape.GetVisual());
                        Shape visualShape = TheVisualGenerator.GenerateVisualShape(shape);
                        AddChild(visualShape, shape);
                    }

                    // Sorting by DisplayOrder fixes the draw order; entries whose value is not a
                    // SynevanFeature, such as the shape's own visual, are passed over.
                    foreach (KeyValuePair<Type ,object> feature in shape.Features.OrderBy((kvp) => DisplayOrder[kvp.Key]))
                    {
                        if (feature.Value is SynevanFeature)
                        {
                            var ft = feature.Value as SynevanFeature;
                            if (!onlyVisible || ft.RelatedVisuals != null)
                            {
                                UpdateFeatureVisual(ft);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Refreshes the host shape's stroke and fill, removes the feature's earlier sub-visuals
        /// from their panels, and appends freshly generated ones through AddChild, which routes
        /// them to the panel for the feature's kind. When the generator returns null, nothing new
        /// is added.
        /// </summary>
        public void UpdateFeatureVisual(SynevanFeature feature)
        {
            // Update visual color
            UpdateShapeStrokeFill(feature.RelatedShape);

            // Remove old subvisuals
            if (feature.RelatedVisuals != null)
            {
                foreach (var visual in feature.RelatedVisuals)
                {
                    RemoveChild((visual as Shape));
                    feature.RelatedVisuals = null;
                }
            }

            // Add new subvisuals
            var newVisuals = TheVisualGenerator.GenerateVisualFeature(feature);

            if (newVisuals != null)
            {
                foreach (var visual in newVisuals)
                {
                    AddChild(visual, feature);
                }
            }
        }

        /// <summary>
        /// Applies a GraphUpdate to the display: removed faces, edges and nodes lose all visuals,
        /// new nodes, edges and faces get full visuals, and surviving shapes whose features were
        /// replaced are fully rebuilt. Last, surviving edges that border a removed or new face get
        /// only their feature visuals refreshed, since they were neither deleted nor rebuilt.
        /// </summary>
        public void UpdateShapeVisuals(GraphUpdate update)
        {
            HashSet<Edge> edgeToUpdate = new HashSet<Edge>();

            // Collected before removal, while the old faces still list their edges; edges deleted
            // in the same update are left out.
            foreach (Face face in update.oldFaces.OfType<Face>())
            {
                var edges = face.Edges.Where(edge => !update.oldEdges.Contains(edge.Edge)).Select(edge => edge.Edge);
                edgeToUpdate.UnionWith(edges);
            }

            RemoveAllVisualsFromShapes(update.oldFaces, false);
            RemoveAllVisualsFromShapes(update.oldEdges, false);
            RemoveAllVisualsFromShapes(update.oldNodes, false);

            // Nodes first, then edges, then faces, so each kind is appended to its panel in that
            // order.
            GenerateAllVisualsForShapes(update.newNodes, false);
            GenerateAllVisualsForShapes(update.newEdges, false);
            GenerateAllVisualsForShapes(update.newFaces, false);

            var nonres = update.ReplaceFeatures.Keys.Where((s) => !update.oldEdges.Contains(s) &&
                                    !update.oldNodes.Contains(s) &&
                                    !update.oldFaces.Contains(s));

            GenerateAllVisualsForShapes(nonres, false);

            foreach (Face face in update.newFaces.OfType<Face>())
            {
                var edges = face.Edges.Select(edge => edge.Edge);
                edgeToUpdate.UnionWith(edges);
            }

            // Edges removed or freshly generated are excluded; the rest only need their feature
            // visuals redone.
            var edgestoUpd = edgeToUpdate.Where(edge => !update.oldEdges.Contains(edge) && !update.newEdges.Contains(edge));

            GenerateAllVisualsForShapes(edgestoUpd, true);
        }

        /// <summary>
        /// Detaches every visual a shape owns from its panel: the main Shape and any Adorner entry
        /// (unless featuresOnly), and each feature's sub-visuals, whose list is then cleared. The
        /// feature objects stay in the shape's Features.
        /// </summary>
        public static void RemoveAllVisualsFromShapes(IEnumerable shapes, bool featuresOnly)
        {
            foreach (var obj in shapes)
            {
                foreach (var obj2 in (obj as SynevanShape).Features)
                {
                    if (obj2.Key == typeof(  Shape  ) || obj2.Key == typeof(  Adorner  ) )
                    {
                        if (!featuresOnly)
                        {
                            RemoveChild(obj2.Value as FrameworkElement);
                        }
                    }
                    else if (obj2.Value is SynevanFeature)
                    {
                        SynevanFeature feature = obj2.Value as SynevanFeature;

                        if (feature.RelatedVisuals != null)
                        {
                            foreach (var visual in feature.RelatedVisuals)
                            {
                                RemoveChild(visual as Shape);
                            }

                            feature.RelatedVisuals = null;
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Attaches a new featureType feature to shape after removing every feature it displaces,
        /// then applies defaults, records an Add memento and re-validates dependants. Displaced
        /// are: one of the same type; ones sharing its Category unless featureType allows
        /// multiples; and conflicting pairs (Plate, Pile, Nail or GeoGrid with Support; ShearJoint
        /// with Support; WaterTable, seepage FlowBC or ResultSection with any Structural). Adding a
        /// Connector to a shape with any feature entry returns null unchanged.
        /// </summary>
        public SynevanFeature AddFeature(SynevanShape shape, Type featureType, object subType)
        {
            var replacedFeatures = new HashSet<SynevanFeature>();
            // allowMultiple is read from the new type only and governs the category replacement
            // below.
            var allowMultiple = featureType.FirstAttribute<AllowMultipleAttribute>();

            if( featureType == typeof( Connector ) && 
                shape.Features.Count > 0) return null;

            if (shape.ContainsFeature(featureType))
            {
                // Features is keyed by type, so at most one feature of featureType is replaced
                // here.
                replacedFeatures.Add(shape.Features[featureType] as SynevanFeature);
            }

            var catAttribute = featureType.FirstAttribute<CategoryAttribute>();
            string cat = catAttribute == null ? null : catAttribute.Category;


            foreach (var kvp in shape.Features)
            {
                if (kvp.Value is SynevanFeature)              
                {
                    if (cat != null)
                    {
                        catAttribute = kvp.Key.FirstAttribute<CategoryAttribute>();

                        // A same-category feature is displaced when the new type has no
                        // AllowMultiple attribute or its Allow is false; two types sharing a
                        // category and lacking the attribute cannot coexist on one shape.
                        if (catAttribute != null && 
                                cat == catAttribute.Category && 
                                (allowMultiple == null || !allowMultiple.Allow))
                        {
                            replacedFeatures.Add(kvp.Value as SynevanFeature);
                        }
                    }

                    // Condition checks
                    if ((featureType == typeof(Plate) || featureType == typeof(Pile) ||
                        featureType == typeof(Nail) || featureType == typeof(GeoGrid )) && kvp.Value is Support ||
                        (kvp.Value is Plate || kvp.Value is Pile ||
                         kvp.Value is Nail || kvp.Value is GeoGrid ) && featureType == typeof(Support))
                    {
                        // These conditions are symmetric: a structural element and a Support
                        // displace each other whichever is added second. && binds tighter than ||,
                        // which gives the two halves as laid out.
                        replacedFeatures.Add(kvp.Value as SynevanFeature);
                    }
                    if (featureType == typeof(ShearJoint ) && kvp.Value is Support ||
                        kvp.Value is ShearJoint && featureType == typeof(Support ))
                    {
                        replacedFeatures.Add(kvp.Value as SynevanFeature);
                    }
                    if (featureType == typeof(WaterTable) && kvp.Value is Structural ||
                        typeof(Structural).IsAssignableFrom(featureType) && kvp.Value is WaterTable)
                    {
                        replacedFeatures.Add(kvp.Value as SynevanFeature);
                    }
                    // Only a seepage FlowBC conflicts with structures: when adding a FlowBC,
                    // subType must equal EFlowBCType.seepage; when adding a structure, the
                    // existing FlowBC's Type is checked instead.
                    if (featureType == typeof(FlowBC) && EFlowBCType.seepage.Equals(subType) && kvp.Value is Structural ||
                        typeof(Structural).IsAssignableFrom(featureType) && kvp.Value is FlowBC && (kvp.Value as FlowBC).Type == EFlowBCType.seepage)
                    {
                        replacedFeatures.Add(kvp.Value as SynevanFeature);
                    }
                    if (featureType == typeof(ResultSection) && kvp.Value is Structural ||
                        typeof(Structural).IsAssignableFrom(featureType) && kvp.Value is ResultSection)
                    {
                        replacedFeatures.Add(kvp.Value as SynevanFeature);
                    }
                }
            }
            // The displaced set is handed to CreateFeature before those features are removed.
            var feature = SynevanFeature.CreateFeature<SynevanFeature>(featureType, shape, subType, replacedFeatures);

            // Each displaced feature goes through RemoveFeature, so each gets its own Remove
            // memento and post-processing before the new one is added.
            foreach (var feat in replacedFeatures)
            {
                RemoveFeature(shape, feat);
            }

            // Dictionary.Add throws on a duplicate key; a same-type feature was removed just
            // above, which frees the key.
            shape.Features.Add(featureType, feature);

            // Type-specific defaults: a result point gets the next free control number, a
            // structure the project's first material of its category (created if needed), and a
            // load or flow condition re-evaluates the stage's maxima for its type and rebuilds all
            // load or flow visuals.
            if (feature is ResultPoint)
            {
                (feature as ResultPoint).ControlNumber = this.Stage.Data.GetNextAvailableResultNumber();
            }
            else if( feature is Structural )
            {
                var mat = SynevanProject.Current.GetFirstOrNewMaterial(( feature as Structural ).MaterialCategory ); 
                ( feature as Structural ).Material = mat;
                
                // For a PileRSEpile material the feature is treated as a Pile and its
                // ElasticRadius is set from GetReqv.
                if( mat.Category == EMaterialCategory.PileRSEpile )
                {
                    ( feature as Pile ).ElasticRadius = ( feature as Pile ).GetReqv();
                }
            }
            else if( feature is Load || feature is FlowBC )
            {
                Stage.ReevaluateMaxLoads(feature.GetType());
                if( feature is Load )
                {
                    UpdateLoadVisuals();
                }
                else UpdateFlowBCVisuals();
            }
            
            
            // Optimistically fix faces
            if( feature is FlowBC && shape.ContainsFeature(typeof(Support)) &&
                (shape as Edge).GetFaces().Count == 1 )
            {
                ( feature as FlowBC).Side = (shape as Edge).GetLeftFace() == null
                    ? EEdgeSide.right
                    : EEdgeSide.left;
            }
            
            // The Add memento is pushed after every displaced feature's Remove memento and after
            // the defaults above; a FlowBC on a supported edge with one face also has its Side
            // pointed at that face first.
            var update = new FeatureUpdate(feature, FeatureUpdate.EOperation.Add);
            Stage.UndoEngine.PushMemento(feature, update);

            // Prunes features on the shape and its nodes that no longer fit, and redraws.
            PostProcessFeatureChange(shape, feature);

            SynevanProject.Tracer.Trace("Feature.Add",feature);

            return feature;
        }

        /// <summary>
        /// Detaches feature if the shape holds a feature of the same runtime type; otherwise
        /// nothing happens. Visual removal, the dictionary removal, the Remove memento and the
        /// stroke refresh run only when the stored feature is this exact instance, while load
        /// re-evaluation and post-processing run whenever the type is present. affectedFeatures is
        /// passed on to collect features removed as a consequence.
        /// </summary>
        public void RemoveFeature(SynevanShape shape, SynevanFeature feature, HashSet<SynevanFeature> affectedFeatures = null)
        {
            Type featType = feature.GetType();

            if (!shape.ContainsFeature(featType))
            {
                return;
            }

            if (shape.Features[featType] == feature)
            {
                if (feature.RelatedVisuals != null)
                {
                    foreach (var visual in feature.RelatedVisuals)
                    {
                        RemoveChild(visual as Shape);
                        feature.RelatedVisuals = null;
                    }
                }

                shape.Features.Remove(featType);

                var update = new FeatureUpdate(feature, FeatureUpdate.EOperation.Remove);
                Stage.UndoEngine.PushMemento(feature, update);

                UpdateShapeStrokeFill(shape);
            }

            // Removing a load or flow condition changes the stage maxima, so all load or flow
            // visuals are rebuilt.
            if (feature is Load || feature is FlowBC )
            {
                Stage.ReevaluateMaxLoads(feature.GetType());
                if( feature is Load )
                {
                    UpdateLoadVisuals();
                }
                else UpdateFlowBCVisuals();
            }

            PostProcessFeatureChange(shape, feature, affectedFeatures);

            SynevanProject.Tracer.Trace("Feature.Remove",feature);
        }

        /// <summary>
        /// Rebuilds feature visuals for every face, edge and node of the design graph that carries
        /// any Load; callers re-evaluate the maxima first.
        /// </summary>
        public void UpdateLoadVisuals()
        {
            List<SynevanShape> shapesToFix = new List<SynevanShape>();

            shapesToFix.AddRange(
                Stage.Data.Faces.Where(face => face.Features.Any(feature1 => feature1.Value is Load)));

            shapesToFix.AddRange(
                Stage.Data.Edges.Where(edge => edge.Features.Any(feature1 => feature1.Value is Load)));

            shapesToFix.AddRange(
                Stage.Data.Nodes.Where(node => node.Features.Any(feature1 => feature1.Value is Load)));

            GenerateAllVisualsForShapes(shapesToFix, true);
        }

        /// <summary>
        /// Same for every edge carrying a FlowBC; only edges are scanned.
        /// </summary>
        public void UpdateFlowBCVisuals()
        {
            IEnumerable<Edge> edges = Stage.Data.Edges.Where(
                (edge) => edge.Features.Any(feature1 => feature1.Value is FlowBC));

            GenerateAllVisualsForShapes(edges, true);
        }

        /// <summary>
        /// Re-validates features that depend on the changed shape, then redraws it. A node
        /// re-checks its own point conditions; an edge re-checks both end nodes and itself, and a
        /// WaterTable change also gives water material to adjacent faces that are not
        /// electric-fluid, hold no Solid and list this edge among their top edges. Redrawing needs
        /// a visual and a non-null feature, so ReevaluateShapes, passing null, only re-validates.
        /// </summary>
        public void PostProcessFeatureChange(SynevanShape affected, SynevanFeature feature, HashSet<SynevanFeature> affectedFeatures = null)
        {
            // Revalidate loads and BCs
            if (affected is Node)
            {
                ReevaluateNodeFeatures(affected as Node, affectedFeatures);
            }
            else if (affected is Edge)
            {
                ReevaluateNodeFeatures((affected as Edge).NodBgn, affectedFeatures);
                ReevaluateNodeFeatures((affected as Edge).NodEnd, affectedFeatures);
                ReevaluateEdgeFeatures(affected as Edge, affectedFeatures);

                // Reapply water material
                if( feature is WaterTable )
                {
                    Material waterMat = SynevanProject.Current.GetFirstOrNewMaterial(EMaterialCategory.water);

                    List<Face> WTfaces = (affected as Edge).GetFaces();
                    foreach( Face face in WTfaces )
                    {
                        if( face.Type != FaceType.electricFluid && 
                            !face.ContainsFeature(typeof(Solid)) &&
                            face.GetTopEdges().Any(e => e == affected))
                        {
                            this.ApplyMaterialToShape(face, waterMat);
                        }
                    }
                }
            }

            // Redraw affected shape visual
            if (affected.HasVisual() && feature != null)
            {
                // reassign the element visual with a new one so its contents are properly re-rendered
                GenerateAllVisualsForShapes(new [] { affected }, true);

                // Redraw connectivity visual too
                if (affected is Edge)
                {
                    // Node visuals at the edge's ends are fully rebuilt, not just their features.
                    GenerateAllVisualsForShapes((affected as Edge).GetNodes().Keys, false);
                }

                // Refresh adorners for some features, because the gap visual
                ShapeAdorner adorner = (Application.Current.MainWindow as MainWindow).ShapeAdorner;
                // Only distributed loads, plate conditions and concentrated loads make the shape
                // adorner redraw; the adorner may be null.
                if (adorner != null)
                {
                    if (feature is DistributedLoad || feature is PlateBC || feature is ConcentratedLoad)
                    {
                        adorner.InvalidateVisual();
                    }
                }
            }
        }

        /// <summary>
        /// Shows the visuals for update.Reverse() through the same path as a forward update; the
        /// graph itself is not touched here.
        /// </summary>
        public void RevertShapeVisuals(GraphUpdate update)
        {
            GraphUpdate reversed = update.Reverse();

            UpdateShapeVisuals(reversed);
        }

        /// <summary>
        /// Deletes shapes from the design graph via DeleteSpecial, refreshes visuals, re-validates
        /// point conditions on nodes left behind by deleted edges, records the graph change as one
        /// memento, and refreshes feature visuals of edges that bordered removed faces. Node
        /// re-evaluation runs before the graph memento is pushed, so any feature mementos it
        /// creates come first.
        /// </summary>
        public void DeleteShapes(IList<SynevanShape> shapes)
        {
            Stage stage = Stage;
            GraphUpdate update = this.DeleteSpecial( stage.Data, shapes );
            UpdateShapeVisuals(update);

            // Revalidate features affected by the deletion
            foreach (var edge in shapes.OfType<Edge>())
            foreach (Node node in edge.GetNodes().Keys)
            {
                // Nodes removed with the edge are skipped; a surviving node may lose point loads
                // or plate conditions once the plate edge beside it is gone.
                if (!update.oldNodes.Contains(node))
                {
                    ReevaluateNodeFeatures(node);
                    this.UpdateShapeStrokeFill(node);
                }
            }

            // The whole deletion is recorded as one graph memento.
            stage.UndoEngine.PushMemento(stage.Data, update);

            foreach (var face in update.oldFaces.OfType<Face>())
            {
                var edges = face.Edges
                    .Where(edge => !update.oldEdges.Contains(edge.Edge))
                    .Select(edge => edge.Edge);

                this.GenerateAllVisualsForShapes(edges, true);
            }

            // A trace entry is written only for a non-empty selection.
            if (shapes.Any())
            {
                SynevanProject.Tracer.Trace(String.Format("Delete shapes: {0} items", shapes.Count));
            }
        }

        /// <summary>
        /// Swaps each listed shape's features wholesale for the given ones. Old features go through
        /// RemoveFeature, which may remove dependent features elsewhere; those are gathered in
        /// affectedFeatures and restored at the end. New features are written straight into the
        /// dictionary, bypassing AddFeature's conflict checks and defaults, each with an Add
        /// memento. Only SynevanFeature values are removed or installed.
        /// </summary>
        public void ReplaceFeatures(Dictionary<SynevanShape, Dictionary<Type,object>> replaceList)
        {
            HashSet<SynevanFeature> affectedFeatures = new HashSet<SynevanFeature>();
            List<SynevanShape> shapesToAffect = new List<SynevanShape>();

            foreach (var shapeAndFeatures in replaceList)
            {
                var shape = shapeAndFeatures.Key;

                shapesToAffect.Add(shape);

                // ToArray snapshots the dictionary, because RemoveFeature deletes entries from it
                // during the loop.
                foreach (var feature in shape.Features.ToArray().Where((pair) => pair.Value is SynevanFeature))
                {
                    this.RemoveFeature(shape, feature.Value as SynevanFeature, affectedFeatures);
                }

                foreach (var feature in shapeAndFeatures.Value.ToArray().Where((pair) => pair.Value is SynevanFeature))
                {
                    SynevanFeature newFeature = (SynevanFeature)feature.Value;

                    shape.Features[feature.Key] = newFeature;

                    newFeature.RelatedShape = shape;

                    var update = new FeatureUpdate(newFeature, FeatureUpdate.EOperation.Add);
                    this.Stage.UndoEngine.PushMemento(newFeature, update);
                }
            }

            // Features removed as side effects are put back on their RelatedShape under their
            // runtime type, with Add mementos, and those shapes are refreshed as well.
            foreach (var feature in affectedFeatures)
            {
                SynevanShape shape = feature.RelatedShape;

                shape.Features[feature.GetType()] = feature;

                var update = new FeatureUpdate(feature, FeatureUpdate.EOperation.Add);
                this.Stage.UndoEngine.PushMemento(feature, update);

                shapesToAffect.Add(shape);
            }

            // A shape may appear more than once in shapesToAffect; it is simply refreshed again.
            this.GenerateAllVisualsForShapes(shapesToAffect, true);
        }

        /// <summary>
        /// Builds or extends a water table at the clicked point. What lies under the point (node,
        /// edge, face or nothing) decides up to three steps: extend along the model's left or right
        /// side (add_outside), add water outside the model (add_water), and fill regular faces
        /// (toFill). Each step re-collects existing water, runs one graph FormWaterTable method,
        /// re-validates new shapes, updates visuals, pushes a graph memento and then syncs water,
        /// support and flow features.
        /// </summary>
        public void FormWaterTable(Graph graph, Point point)
        {
            // update and updateS are filled by CollectWaterTable, and update.oldFaces then tells
            // existing water faces apart; updateF pairs flow updates with a head value.
            var update = new GraphUpdate();
            var updateS = new GraphUpdate();
            var updateF = new Dictionary<GraphUpdate, double>();

            // Bounds are recomputed before use. With Y pointing up, Bounds.Top is the smallest Y,
            // so a click below the model, or an empty graph, ends the method.
            graph.Bounds = graph.FindBounds(false, true, false);
        
            // If water table's under the rest of design or graph is empty => stop
            if (graph.IsEmpty || point.Y < graph.Bounds.Top) return;

            // X is clamped into the model's horizontal extent; e.g. a click at X = −5 on a model
            // from 0 to 20 is treated as X = 0.
            point.X = Math.Min(graph.Bounds.Right, Math.Max(graph.Bounds.Left, point.X));

            // If ContainsPoint finds nothing, none of the branches below applies and the final
            // rule sets add_water with toFill false.
            SynevanShape shape = graph.ContainsPoint(point, null, null);

            graph.CollectWaterTable(update, updateS);

            bool add_outside = false;
            bool add_water = false;
            bool toFill = false;
            bool containsEdges = false;

            // On a node, each non-connector edge is inspected and becomes the shape, so the last
            // one wins.
            if (shape is Node)
            {
                foreach (EdgeKey key in (shape as Node).Edges)
                {
                    Edge edge = key.Edge;

                    if (!edge.IsConnector)
                    {
                        containsEdges = true;
                        shape = edge;

                        // check if we are going past the limits of the model geometry
                        if ((edge.Type == EdgeType.line && (Math.Abs(edge.NodBgn.Position.X - graph.Bounds.Left) < 1e-8 && Math.Abs(edge.NodEnd.Position.X - graph.Bounds.Left) < 1e-8 )) ||
                                (Math.Abs(edge.NodBgn.Position.X - graph.Bounds.Right) < 1e-8 && Math.Abs(edge.NodEnd.Position.X - graph.Bounds.Right) < 1e-8 ) )
                        {
                            // An edge with both ends on the left bound (line edges only) or both
                            // on the right bound stops the scan with both flags cleared; the final
                            // rule later turns add_water back on, unless the side-extension step
                            // runs.
                            toFill = false;
                            add_water = false;
                            break;
                        }
                        else
                        {
                            Face leftFace = edge.GetLeftFace(), rightFace = edge.GetRightFace();

                            // A side counts as solid when its face exists, is regular and is not
                            // already a water face.
                            bool isLeft = leftFace != null &&
                                            leftFace.Type == FaceType.regular &&
                                            !update.oldFaces.Contains(leftFace);
                            bool isRight = rightFace != null &&
                                            rightFace.Type == FaceType.regular &&
                                            !update.oldFaces.Contains(rightFace);

                            // Any solid side means faces to fill, any missing side means water to
                            // add; e.g. solid on the left only sets both toFill and add_water.
                            toFill |= (isLeft || isRight);
                            add_water |= !isLeft || !isRight;
                        }
                    }
                }

                // water over a potential face?
                if( !containsEdges )
                {
                    // A node with no real edges may lie inside a regular face; the last face
                    // containing it, with tolerance 1e-10, becomes the shape.
                    foreach( var face in graph.Faces.Where( face=> face.Type == FaceType.regular ) )
                    {
                        if( face.ContainsPoint( point, true, 1e-10 ) )
                        {
                            shape = face;
                        }
                    }
                }
            }
            // Not an else: a node resolved to an edge above is handled here as well.
            if (shape is Edge)
            {
                Edge edge = shape as Edge;

                // A point on the left or right bound, which includes any click that was clamped,
                // switches to side extension when no existing water face contains it (tolerance
                // −1e-8).
                if( Math.Abs(point.X - graph.Bounds.Left) < 1e-8 || 
                    Math.Abs(point.X - graph.Bounds.Right) < 1e-8)
                {
                    add_outside = update.oldFaces.Cast<Face>().All(face => !face.ContainsPoint(point, true, -1e-8));
                }
                else if( !containsEdges )
                {
                    // Side tests for a directly clicked edge; skipped when the edge came from a
                    // node, which already ran them.
                    if( !edge.IsConnector )
                    {
                        Face leftFace = edge.GetLeftFace(), rightFace = edge.GetRightFace();

                        bool isLeft = leftFace != null &&
                                        leftFace.Type == FaceType.regular &&
                                        !update.oldFaces.Contains(leftFace);
                        bool isRight = rightFace != null &&
                                       rightFace.Type == FaceType.regular &&
                                       !update.oldFaces.Contains(rightFace);

                        toFill |= (isLeft || isRight);
                        add_water |= !isLeft || !isRight;
                    }
                }
            }
            // A face already holding water means water goes outside; any other face is filled.
            if (shape is Face)
            {
                // Over the water table or inside design?
                add_water = update.oldFaces.Contains((shape as Face));
                toFill = !add_water;
            }

            // Trigger for final condition
            add_water = add_water || !toFill;
            GraphUpdate graphUpdate;
            HashSet<Face> faces;
            
            // Steps run in this order: side extension, which cancels add_water; outside water;
            // then filling. add_water was forced on just above whenever toFill is false.
            if (add_outside)
            {
                // Water is re-collected in each step, because an earlier step may have changed the
                // graph.
                faces = graph.CollectWaterTable(update, updateS);

                graphUpdate = graph.FormWaterTableOnside(update, updateF, faces, point);

                // New nodes and edges are re-validated before their visuals are generated and
                // before the memento is pushed.
                ReevaluateShapes(graphUpdate);

                this.UpdateShapeVisuals(graphUpdate);

                Stage.UndoEngine.PushMemento(graph, graphUpdate);

                // Feature changes are made after the graph memento, so their own mementos follow
                // it.
                this.UpdateWaterFeatures(graph, graphUpdate, update, updateS, updateF);

                add_water = false;
            }

            if (add_water)
            {
                faces = graph.CollectWaterTable(update, updateS);

                graphUpdate = graph.FormWaterTableOutside(update, updateS, updateF, faces, point);

                ReevaluateShapes(graphUpdate);

                this.UpdateShapeVisuals(graphUpdate);

                Stage.UndoEngine.PushMemento(graph, graphUpdate);

                this.UpdateWaterFeatures(graph, graphUpdate, update, updateS, updateF);
            }

            if (toFill)
            {
                faces = graph.CollectWaterTable(update, updateS);

                graphUpdate = graph.FormWaterTableInside(update, updateF, faces, point);

                ReevaluateShapes(graphUpdate);

                this.UpdateShapeVisuals(graphUpdate);

                Stage.UndoEngine.PushMemento(graph, graphUpdate);

                this.UpdateWaterFeatures(graph, graphUpdate, update, updateS, updateF);

            }
        }

        /// <summary>
        /// Re-validates dependent features for every new node and new edge, and for end nodes of
        /// new non-circle edges that were not new themselves. feature is passed as null, so
        /// PostProcessFeatureChange does no redrawing; UpdateShapeVisuals does that afterwards.
        /// </summary>
        public void ReevaluateShapes(GraphUpdate update)
        {
            foreach (Node node in update.newNodes)
            {
                PostProcessFeatureChange(node, null);
            }

            foreach (Edge edge in update.newEdges)
            {
                if (!edge.IsCircle && !update.newNodes.Contains(edge.NodBgn))
                {
                    PostProcessFeatureChange(edge.NodBgn, null);
                }

                if (!edge.IsCircle && !update.newNodes.Contains(edge.NodEnd))
                {
                    PostProcessFeatureChange(edge.NodEnd, null);
                }

                PostProcessFeatureChange(edge, null);
            }
        }

        /// <summary>
        /// Raises element above siblings with a lower ZIndex by giving it a ZIndex equal to the
        /// child count; the parent must be a Canvas or canvas is null.
        /// </summary>
        public static void BringToFront(FrameworkElement element)
        {
            Canvas canvas = element.Parent as Canvas;

            Panel.SetZIndex(element, canvas.Children.Count);
        }

        /// <summary>
        /// Re-appends element at the end of its Canvas, so it draws last among equal ZIndex values;
        /// nothing happens when the parent is not a Canvas.
        /// </summary>
        public static void MoveToFront(FrameworkElement element)
        {
            Canvas canvas = element.Parent as Canvas;

            if (canvas != null)
            {
                canvas.Children.Remove(element);
                canvas.Children.Add(element);
            }
        }

        /// <summary>
        /// Replaces the clipboard preview with the given shapes' visuals; null just clears it.
        /// Visuals are regenerated, except for electric-fluid faces, then read back with GetVisual,
        /// so an electric-fluid face that already has a visual still shows. Faces are drawn at half
        /// opacity and inserted at index 0, beneath edges and nodes.
        /// </summary>
        public void SetClipboardShapes(IEnumerable<SynevanShape> shapes)
        {
            ClipboardCanvas.Children.Clear();

            if (shapes != null)
            foreach (SynevanShape shape in shapes)
            {
                if (!(shape is Face) || (shape as Face).Type != FaceType.electricFluid)
                {
                    // The returned element is not used here; the shape's visual is read back with
                    // GetVisual below.
                    TheVisualGenerator.GenerateVisualShape(shape);
                }

                if (shape.HasVisual())
                {
                    var visual = shape.GetVisual();

                    if (shape is Face)
                    {
                        visual.Opacity = 0.5;
                        ClipboardCanvas.Children.Insert(0, visual); // push faces behind everything
                    }
                    else
                    {
                        ClipboardCanvas.Children.Add(visual);
                    }
                }
            }
        }

        /// <summary>
        /// Removes element from its parent Canvas; null elements and other kinds of parent are
        /// ignored.
        /// </summary>
        public static void RemoveChild(FrameworkElement element)
        {
            if (element != null && element.Parent is Canvas)
            {
                (element.Parent as Canvas).Children.Remove(element);
            }
        }

        /// <summary>
        /// Hides drawing cues, guides and the water line; the two result snap cues are left as they
        /// are.
        /// </summary>
        public void HideAllCues()
        {
            OrthoCue.Visibility = Visibility.Hidden;
            OrthoLine.Visibility = Visibility.Hidden;
            BackOrthoLine.Visibility = Visibility.Hidden;
            OrthoLine1.Visibility = Visibility.Hidden;
            BackOrthoLine1.Visibility = Visibility.Hidden;
            WaterLine.Visibility = Visibility.Hidden;
            SnapToNodeCue.Visibility = Visibility.Hidden;
            SnapToEdgeCue.Visibility = Visibility.Hidden;
            SnapToGridCue.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// TheGrid is null only before the constructor assigns it.
        /// </summary>
        public override void UpdateGrid()
        {
            if (TheGrid != null)
            {
                TheGrid.InvalidateVisual();
            }
        }

        /// <summary>
        /// Previews a move by giving each shape's visual a render translation of vector (logical
        /// units × Scale); geometry is unchanged. One TranslateTransform instance is shared by all
        /// visuals and replaces any earlier render transform.
        /// </summary>
        public void OffsetChildren(IEnumerable<SynevanShape> shapes, Vector vector)
        {
            vector *= ScreenCoordinates.Scale;
            TranslateTransform translation = new TranslateTransform(vector.X, vector.Y);

            foreach (SynevanShape shape in shapes)
            {
                if (shape.HasVisual())
                {
                    shape.GetVisual().RenderTransform = translation;
                }
            }
        }

        /// <summary>
        /// Previews a scale about reference. Edges and other visuals get a ScaleTransform centred
        /// on the scaled reference, and edge strokes are divided by factor so they still look
        /// LineThickness wide. Nodes are only translated, keeping their glyph size: the shift is (d
        /// × factor − d) × Scale with d = position − reference, e.g. node (4, 0), reference (0, 0)
        /// and factor 1.5 give (2, 0) × Scale.
        /// </summary>
        public void ScaleChildren(IEnumerable<SynevanShape> shapes, Point reference, double factor)
        {
            ScaleTransform scale = new ScaleTransform(factor, factor, reference.X * ScreenCoordinates.Scale, reference.Y * ScreenCoordinates.Scale);

            foreach (SynevanShape shape in shapes)
            {
                if (shape.HasVisual())
                {
                    Shape visual = shape.GetVisual();

                    if (shape is Node)
                    {
                        Node node = shape as Node;
                        Vector difference = (node.Position - reference);
                        Vector scaled = ((difference * factor) - difference) * ScreenCoordinates.Scale;

                        visual.RenderTransform = new TranslateTransform(scaled.X, scaled.Y);
                    }
                    else if (shape is Edge)
                    {
                        visual.RenderTransform = scale;
                        visual.StrokeThickness = SynevanAppContext.Current.CurrentSettings.LineThickness.Value / (ScaledZoomFactor * factor);
                    }
                    else
                    {
                        visual.RenderTransform = scale;
                    }
                }
            }
        }

        /// <summary>
        /// Previews a rotation by angle degrees about reference. Non-node visuals get a
        /// RotateTransform; nodes get a translation to their rotated position so their glyphs do
        /// not turn. The node formula uses the same matrix as RotateTransform, e.g. node (1, 0)
        /// about (0, 0) by 90 moves to (0, 1), a shift of (−1, 1) × Scale.
        /// </summary>
        public void RotateChildren(IEnumerable<SynevanShape> shapes, Point reference, double angle)
        {
            RotateTransform rotation = new RotateTransform(angle, reference.X * ScreenCoordinates.Scale, reference.Y * ScreenCoordinates.Scale);
            // RotateTransform takes degrees; the node math below needs radians.
            angle = angle * Math.PI / 180;

            foreach (SynevanShape shape in shapes)
            {
                if (shape.HasVisual())
                {
                    if (shape is Node)
                    {
                        Node node = shape as Node;
                        Vector difference = node.Position - reference;
                        Vector scaled = new Vector(
                            Math.Cos(angle) * difference.X - Math.Sin(angle) * difference.Y + reference.X - node.Position.X,
                            Math.Sin(angle) * difference.X + Math.Cos(angle) * difference.Y + reference.Y - node.Position.Y) * ScreenCoordinates.Scale;

                        shape.GetVisual().RenderTransform = new TranslateTransform(scaled.X, scaled.Y);
                    }
                    else
                    {
                        shape.GetVisual().RenderTransform = rotation;
                    }
                }
            }
        }



        #region Draw Experimental Background Images

        /// <summary>
        /// Draws the configured background image when a path and positive width and height are set
        /// and UseCanvasImage is on. The bitmap is loaded on each call with OnLoad caching, so the
        /// file is read fully during EndInit; new Uri throws UriFormatException on a relative path.
        /// Under the pushed Y flip, the rectangle spanning −(height + originY) × Scale to −originY
        /// × Scale in Y maps to originY × Scale through (originY + height) × Scale.
        /// </summary>
        public static void DrawOptionalBackgroundImage(DrawingContext drawingContext)
        {
            var settings = SynevanAppContext.Current.AppSettings.ScreenSettings;

            if (settings.CanvasImage != null && settings.CanvasImageWidth > 0 && settings.CanvasImageHeight > 0) 
            {
                if (!settings.UseCanvasImage) return;
    
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(settings.CanvasImage);
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();

                Rect imageRect = new Rect(settings.CanvasImageOriginX * ScreenCoordinates.Scale,
                                          -settings.CanvasImageHeight * ScreenCoordinates.Scale -
                                          settings.CanvasImageOriginY * ScreenCoordinates.Scale,
                                          settings.CanvasImageWidth * ScreenCoordinates.Scale,
                                          settings.CanvasImageHeight * ScreenCoordinates.Scale);

                // Push and Pop are paired so the flip applies only to the image.
                drawingContext.PushTransform(new MatrixTransform(1, 0, 0, -1, 0, 0));
                drawingContext.DrawImage(bitmap, imageRect);
                drawingContext.Pop();
            }
        }
        
        #endregion
        
        /// <summary>
        /// Hands the result set and variable to both renderers and forces a redraw; the mesh
        /// renderer also receives the stage.
        /// </summary>
        public override void UpdateResultCanvas(ResultSet resultSet, ResultVariable variable)
        {
            this.MeshRenderer.SetData(this.Stage, resultSet, variable, true);
            this.ResultRenderer.ResultSet = resultSet;
            this.ResultRenderer.Variable = variable;
            this.ResultRenderer.InvalidateVisual();
        }

        public override void UpdateTexture(BitmapSource image)
        {
            this.MeshRenderer.UpdateTexture(image);
        }

        public override void SelectResultShape(SynevanShape shape)
        {
            ResultRenderer.SelectedShape = shape;
        }

        /// <summary>
        /// Refreshes only the layers that are asked for.
        /// </summary>
        public override void Refresh(bool mesh, bool result)
        {
            if( result )
            {
                ResultRenderer.InvalidateVisual();
            }

            if( mesh )
            {
                MeshRenderer.RefreshData();
            }
        }

        /// <summary>
        /// Applies newMaterial to each shape through ApplyMaterialToShape and counts shapes that
        /// yielded a feature, redrawing that feature's visual; shapes for which the material has no
        /// effect return null and are not counted.
        /// </summary>
        public override int ApplyMaterialToShapes(Material newMaterial, IEnumerable<SynevanShape> shapes)
        {
            int changes = 0;

            foreach (SynevanShape shape in shapes)
            {
                SynevanFeature feature = ApplyMaterialToShape(shape, newMaterial);

                if (feature != null)
                {
                    this.UpdateFeatureVisual(feature);
                    changes++;
                }
            }

            return changes;
        }

        /// <summary>
        /// Adds the reference's feature type to each shape whose exact runtime type is listed in
        /// that type's AssociatedShape attributes, declared on the type itself and not inherited.
        /// Connector-tool references are ignored and return 0, and connector edges are skipped. An
        /// undo session is started before any AddFeature call, and changes counts AddFeature calls
        /// whether or not they return a feature.
        /// </summary>
        public override int ApplyFeatureToShapes(FeatureReference reference, IEnumerable<SynevanShape> shapes)
        {
            if( ETool.Connector.Equals( reference.AssociatedTool) )
            {
                return 0;
            }

            var attributes = reference.TypeOfFeature.GetCustomAttributes(typeof(AssociatedShapeAttribute), false);

            var associatedShapes = new HashSet<Type>();
            foreach (AssociatedShapeAttribute attribute in attributes)
            {
                associatedShapes.Add(attribute.ShapeType);
            }

            this.Stage.UndoEngine.StartSession();
            int changes = 0;

            foreach (SynevanShape shape in shapes)
            {
                if (shape is Edge && shape.IsConnector())
                {
                    continue;
                }

                if (associatedShapes.Contains(shape.GetType()))
                {
                    this.AddFeature(shape, reference.TypeOfFeature, reference.SubType);
                    changes++;
                }
            }

            return changes;
        }

        /// <summary>
        /// Adds a Support to every external edge from GetExternalEdges: groups keyed "side" get
        /// ESupportType.x and all other groups ESupportType.xy. AddFeature replaces any existing
        /// Support and displaces plates, piles, nails, geogrids and shear joints on those edges.
        /// </summary>
        public override void ApplyStandardFixities()
        {
            var stage = this.Stage;
            this.Stage.UndoEngine.StartSession();
            foreach (var kvp in stage.Data.GetExternalEdges())
            {
                foreach (var edge in kvp.Value)
                {
                    this.AddFeature(edge, typeof(Support), kvp.Key == "side" ? ESupportType.x : ESupportType.xy);
                }
            }
        }

        private void Canvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateGrid();
        }

        /// <summary>
        /// The grid is redrawn on every arrange pass as well as on size changes.
        /// </summary>
        protected override Size ArrangeOverride(Size arrangeSize)
        {
            var res = base.ArrangeOverride(arrangeSize);
            this.UpdateGrid();
            return res;
        }

        /// <summary>
        /// Creates a panel the size of the canvas for one element kind and makes it the current
        /// target for that kind in LastCanvas, replacing any earlier entry. Panels are not
        /// hit-testable, do not clip, carry the kind as their DataContext, and show only while
        /// ShowDrawing is true. The caller adds the panel to Children.
        /// </summary>
        private Canvas CreateChildCanvas(Type type)
        {
            var canvas = new Canvas()
            {
                Width  = base.Width,
                Height = base.Height,
                IsHitTestVisible = false,
                ClipToBounds = false,
                DataContext = type,
                SnapsToDevicePixels = true
            };

            LastCanvas[type] = canvas;

            Binding bind = new Binding()
            {
                Mode   = BindingMode.OneWay,
                Source = Application.Current.MainWindow,
                Path   = new PropertyPath( MainWindow.ShowDrawingProperty ),
                Converter = new BooleanToVisibilityConverter()
            };

            canvas.SetBinding( Canvas.VisibilityProperty, 
                bind );

            return canvas;
        }

        /// <summary>
        /// Routes element into the current panel for nonVisual's kind: Connector and ResultPoint
        /// features to their own panels, other features to the feature panel, connector nodes to
        /// the Connector panel, connector edges to the feature panel, and plain nodes, edges and
        /// faces to theirs; anything else is dropped. A full panel gets a new one inserted directly
        /// above it in Children, keeping the stacking between kinds. A null element still triggers
        /// the overflow check but adds nothing.
        /// </summary>
        private void AddChild(FrameworkElement element, object nonVisual)
        {
            Type preferred;

            // Connector and ResultPoint must be tested before the general SynevanFeature case.
            if (nonVisual is Connector)
            {
                preferred = typeof(Connector);
            }
            else if (nonVisual is ResultPoint)
            {
                preferred = typeof(ResultPoint);
            }
            else if( nonVisual is SynevanFeature )
            {
                preferred = typeof(SynevanFeature);
            }
            else if( nonVisual is Node )
            {
                preferred = (nonVisual as Node).IsConnector ? typeof(Synevan.Data.Connector) : typeof(Node);
            }
            else if( nonVisual is Edge )
            {
                preferred = (nonVisual as Edge).IsConnector ? typeof(SynevanFeature) : typeof(Edge);
            }
            else if( nonVisual is Face )
            {
                preferred = typeof(Face);
            }
            else return;

            var panel = LastCanvas[preferred];

            if (panel.Children.Count >= MaxChildrenPerCanvas)
            {
                var other = CreateChildCanvas(preferred);
                base.Children.Insert(this.Children.IndexOf(panel) + 1, other);
                panel = other;
            }

            if( element != null )
            {
                panel.Children.Add(element);
            }
        }
        
        /// <summary>
        /// Keeps a node's PlateBC and concentrated loads valid. With no Plate, GeoGrid, Pile or
        /// Nail edge at the node and no connectors, each such feature is removed and recorded in
        /// affectedFeatures. Otherwise a global-coordinate feature with no related edge is switched
        /// to local with a Change memento, and any global-coordinate feature whose shape has a
        /// visual is redrawn. All three types are cast to IPointCondition.
        /// </summary>
        private void ReevaluateNodeFeatures(Node node, HashSet<SynevanFeature> affectedFeatures = null)
        {
            if( node == null ) return;

            bool hasPlates = node.Edges.Any(edge => edge.Edge.ContainsFeature(typeof(Plate)) || edge.Edge.ContainsFeature(typeof(GeoGrid)));
            bool hasPiles = node.Edges.Any(edge => edge.Edge.ContainsFeature(typeof(Pile)) || edge.Edge.ContainsFeature(typeof(Nail)));

            foreach(var type in new [] { typeof(PlateBC), typeof(FixedConcentratedLoad), typeof(MultiplierConcentratedLoad) } )
            {
                if (node.ContainsFeature(type))
                {
                    if (!hasPlates && !hasPiles && !node.HasConnectors())
                    {
                        if (affectedFeatures != null) affectedFeatures.Add(node.Features[type] as SynevanFeature);
                        RemoveFeature(node, node.Features[type] as SynevanFeature);
                    }
                    else
                    {
                        // Force local coordinates to loads and PlateBC with the condition
                        SynevanFeature feature = node.Features[type] as SynevanFeature;
                        IPointCondition ptCond = feature as IPointCondition;

                        if (ptCond.GetCS() == ECoordinateSystem.global)
                        {
                            if (ptCond.FindRelatedEdge() == null)
                            {
                                ptCond.SetCS(ECoordinateSystem.local);

                                var update = new FeatureUpdate(feature, FeatureUpdate.EOperation.Change,
                                                                "CoordinateSystem",
                                                                ECoordinateSystem.global,
                                                                ECoordinateSystem.local);

                                Stage.UndoEngine.PushMemento(feature, update);
                            }

                            if (feature.RelatedShape != null && feature.RelatedShape.HasVisual())
                            {
                                UpdateFeatureVisual(feature);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Enforces edge feature rules: Pile or Nail edges lose fixed and multiplier distributed
        /// loads; edges with neither Plate nor Pile lose body loads, Nail and GeoGrid edges
        /// included; removed features are added to affectedFeatures when a set is given.
        /// </summary>
        public void ReevaluateEdgeFeatures(Edge edge, HashSet<SynevanFeature> affectedFeatures = null)
        {
            if( edge == null ) return;

            if (edge.ContainsFeature(typeof(Pile)) || edge.ContainsFeature(typeof(Nail)))
            {
                if (edge.ContainsFeature(typeof(FixedDistributedLoad)))
                {
                    if (affectedFeatures != null) affectedFeatures.Add(edge.FeatureOfType<FixedDistributedLoad>());
                    RemoveFeature(edge, edge.FeatureOfType<FixedDistributedLoad>());
                }
                if (edge.ContainsFeature(typeof(MultiplierDistributedLoad)))
                {
                    if (affectedFeatures != null) affectedFeatures.Add(edge.FeatureOfType<MultiplierDistributedLoad>());
                    RemoveFeature(edge, edge.FeatureOfType<MultiplierDistributedLoad>());
                }
            }

            if( !edge.ContainsFeature( typeof( Plate ) ) &&
                !edge.ContainsFeature( typeof( Pile  ) ) )
            {
                if( edge.ContainsFeature( typeof( FixedBodyLoad ) ) )
                {
                    if( affectedFeatures != null ) affectedFeatures.Add( edge.FeatureOfType<FixedBodyLoad>() );
                    RemoveFeature(edge, edge.FeatureOfType<FixedBodyLoad>());
                }
                if( edge.ContainsFeature( typeof( MultiplierBodyLoad ) ) )
                {
                    if( affectedFeatures != null ) affectedFeatures.Add( edge.FeatureOfType<MultiplierBodyLoad>() );
                    RemoveFeature( edge, edge.FeatureOfType<MultiplierBodyLoad>() );
                }
            }

            // A pile's base at an end that is multi-pile or unsupported is reset; e.g.
            // BaseLocation bgn with IsBgnSupported no becomes none, while an end base is only
            // reset by the matching end-side test.
            if( edge.ContainsFeature( typeof( Pile ) ) )
            {
                var pile = edge.FeatureOfType<Pile>();
                if( pile.IsBgnMultiPile == EYesNo.yes || pile.IsBgnSupported == EYesNo.no )
                {
                    if( pile.BaseLocation == EPileBaseLocation.bgn )
                    {
                        pile.BaseLocation = EPileBaseLocation.none;
                    }
                }
                if( pile.IsEndMultiPile == EYesNo.yes || pile.IsEndSupported == EYesNo.no )
                {
                    if( pile.BaseLocation == EPileBaseLocation.end )
                    {
                        pile.BaseLocation = EPileBaseLocation.none;
                    }
                }
            }
        }

        /// <summary>
        /// Applies newMaterial to one shape and returns the feature that now holds it, or null.
        /// Faces accept only soil-and-rock or water materials and get a Solid. Edges and nodes map
        /// the material category to a structural feature type and either change an existing one or
        /// add it; nodes only take anchor materials, as FixedEndAnchor.
        /// </summary>
        private SynevanFeature ApplyMaterialToShape(SynevanShape shape, Material newMaterial)
        {
            SynevanFeature res = null;

            if (shape is Face)
            {
                if (newMaterial.Category == EMaterialCategory.soilAndRock || newMaterial.Category == EMaterialCategory.water)
                {
                    // The face's previous material is read before AddFeature replaces the Solid,
                    // so interfaces can be compared with it below.
                    Solid currentSolid = shape.ContainsFeature(typeof(Solid)) ? shape.FeatureOfType<Solid>() : null;
                    Material currentMat = currentSolid == null ? null : currentSolid.Material;
                    // AddFeature assigns a default material, which the requested one overrides on
                    // the next line.
                    res = AddFeature(shape, typeof(Solid), null);

                    (res as Solid).Material = newMaterial;

                    SynevanProject.Tracer.Trace("Solid.Material", newMaterial);

                    // A water material also marks the face's top edges with a WaterTable.
                    if (newMaterial.Category == EMaterialCategory.water)
                    {
                        foreach (Edge edge in (shape as Face).GetTopEdges())
                        {
                            AddFeature(edge, typeof(WaterTable), null);
                        }
                    }

                    foreach (Edge edge in (shape as Face).GetAllEdges(true).Select(kvp => kvp.Key))
                    {
                        // Electric-fluid faces are resolved to their parent face, so an edge
                        // bordering one still counts as bordering the real face.
                        Face leftFace = edge.FceLft == null ? null : edge.FceLft.Type != FaceType.electricFluid ? edge.FceLft : edge.FceLft.PrnFace;
                        Face rightFace = edge.FceRgt == null ? null : edge.FceRgt.Type != FaceType.electricFluid ? edge.FceRgt : edge.FceRgt.PrnFace;

                        if (edge.ContainsFeature(typeof(Plate)))
                        {
                            Plate plate = edge.FeatureOfType<Plate>();

                            // A plate interface on this face's side follows the face material when
                            // it was unset, equal to the old material, or the old material is
                            // named Rigid; a new material named Rigid clears it. E.g. old material
                            // A with InterfaceMinus A and new material B gives InterfaceMinus B;
                            // an InterfaceMinus of C stays C.
                            if (leftFace == shape)
                            {
                                if (currentMat == null || currentMat == plate.InterfaceMinus || currentMat.MaterialTypeName.Name == "Rigid")
                                {
                                    plate.InterfaceMinus = newMaterial.MaterialTypeName.Name != "Rigid" ? newMaterial : null;

                                    var update = new FeatureUpdate(plate, FeatureUpdate.EOperation.Change,
                                                                    "InterfaceMinus",
                                                                    currentMat,
                                                                    newMaterial);

                                    this.Stage.UndoEngine.PushMemento(plate, update);
                                }
                            }

                            if (rightFace == shape)
                            {
                                if (currentMat == null || currentMat == plate.InterfacePlus || currentMat.MaterialTypeName.Name == "Rigid")
                                {
                                    plate.InterfacePlus = newMaterial.MaterialTypeName.Name != "Rigid" ? newMaterial : null;

                                    var update = new FeatureUpdate(plate, FeatureUpdate.EOperation.Change,
                                                                    "InterfacePlus",
                                                                    currentMat,
                                                                    newMaterial);

                                    this.Stage.UndoEngine.PushMemento(plate, update);
                                }
                            }
                        }

                        // GeoGrid interfaces follow the same rule as plate interfaces.
                        if (edge.ContainsFeature(typeof(  GeoGrid   )))
                        {
                            GeoGrid grid = edge.FeatureOfType<GeoGrid >();

                            if (leftFace == shape)
                            {
                                if( currentMat == null || currentMat == grid.InterfaceMinus || currentMat.MaterialTypeName.Name == "Rigid")
                                {
                                    grid.InterfaceMinus = newMaterial.MaterialTypeName.Name != "Rigid" ? newMaterial : null;

                                    var update = new FeatureUpdate(grid, FeatureUpdate.EOperation.Change,
                                                                    "InterfaceMinus",
                                                                    currentMat,
                                                                    newMaterial);

                                    this.Stage.UndoEngine.PushMemento(grid, update);
                                }
                            }

                            if (rightFace == shape)
                            {
                                if( currentMat == null || currentMat == grid.InterfacePlus || currentMat.MaterialTypeName.Name == "Rigid")
                                {
                                    grid.InterfacePlus = newMaterial.MaterialTypeName.Name != "Rigid" ? newMaterial : null;

                                    var update = new FeatureUpdate(grid, FeatureUpdate.EOperation.Change,
                                                                    "InterfacePlus",
                                                                    currentMat,
                                                                    newMaterial);

                                    this.Stage.UndoEngine.PushMemento(grid, update);
                                }
                            }
                        }

                        if (edge.ContainsFeature(typeof(Pile)))
                        {
                            Pile pile = edge.FeatureOfType<Pile>();

                            // Cannot bring filled pile into fluid
                            if (newMaterial.Category == EMaterialCategory.water)
                            {
                                pile.BaseLocation = EPileBaseLocation.none;
                            }
                        }

                        // Edge feature visuals are refreshed so interface changes show.
                        GenerateAllVisualsForShapes(new[] { edge }, true);
                    }

                    // The face's fill binding is re-read so the new material shows.
                    if(shape.HasVisual())
                    {
                        shape.GetVisual().InvalidateVisual();
                        BindingExpression fill = shape.GetVisual().GetBindingExpression(Shape.FillProperty);
                        if (fill != null)
                        {
                            fill.UpdateTarget();
                        }
                        this.UpdateShapeStrokeFill( shape );
                    }                    
                }
            }

            if (shape is Edge || shape is Node)
            {
                Type preferred = null;

                // Category to feature type: soil/rock gives ShearJoint, plate elements Plate,
                // PileRSEpile Pile, Nail Nail, GeoGrid GeoGrid (all on edges only), and Anchor
                // gives Connector on edges or FixedEndAnchor on nodes. Other categories leave
                // preferred null and nothing happens.
                switch (newMaterial.Category)
                {
                case EMaterialCategory.soilAndRock:
                    preferred = shape is Edge ? typeof(ShearJoint) : null;
                    break;
                case EMaterialCategory.PlateElement:
                    preferred = shape is Edge ? typeof(Plate) : null;
                    break;
                case EMaterialCategory.PileRSEpile:
                    preferred = shape is Edge ? typeof(Pile  ) : null;
                    break;
                case EMaterialCategory.Nail:
                    preferred = shape is Edge ? typeof(Nail) : null;
                    break;
                case EMaterialCategory.GeoGrid:
                    preferred = shape is Edge ? typeof(GeoGrid) : null;
                    break;
                case EMaterialCategory.Anchor:
                    preferred = shape is Edge ? typeof(Connector) : typeof(FixedEndAnchor);
                    break;
                }

                if (preferred != null)
                {
                    Structural feature;
                    FeatureUpdate update;

                    // An existing feature keeps its identity; only its material changes.
                    if( shape.ContainsFeature( preferred ) )
                    {
                        feature = (Structural)shape.Features[preferred];
                        update = new FeatureUpdate( feature, FeatureUpdate.EOperation.Change, "Material", feature.Material, newMaterial );

                        var mc = newMaterial.Category;
                        if( mc == EMaterialCategory.PileRSEpile )
                        {
                            ( feature as Pile ).ElasticRadius = ( feature as Pile ).GetReqv();
                        }
                    }
                    else if (newMaterial.Category != EMaterialCategory.Anchor)
                    {
                        // Shear joints are never created by assigning a material; only existing
                        // ones are re-materialled.
                        if (preferred == typeof(Synevan.Data.ShearJoint)) return null;

                        feature = (Structural)AddFeature(shape, preferred, null);
                        update = new FeatureUpdate(feature, FeatureUpdate.EOperation.Add);
                    }
                    else // connector is anchor and its material is being changed
                    {
                        return null;
                    }
                    
                    // The memento is pushed before the assignment; a Change memento already
                    // captured the old material when it was built.
                    this.Stage.UndoEngine.PushMemento(feature, update);
                    feature.Material = newMaterial;

                    if (shape.HasVisual())
                    {
                        shape.GetVisual().InvalidateVisual();
                        this.UpdateFeatureVisual(feature);
                    }

                    res = feature;
                }
            }

            return res;
        }

        /// <summary>
        /// Deletes the selected shapes while keeping water tables consistent. A selected water edge
        /// with a face missing on one side, next to a water face, takes that face along with its
        /// edges that are water edges or on the model bounds; a water edge between faces with
        /// matching features is deleted, otherwise it only loses its WaterTable. Selected water
        /// faces are removed with their water or boundary edges. Three Delete calls follow, merged
        /// into one GraphUpdate.
        /// </summary>
        private GraphUpdate DeleteSpecial(Graph graph, IList<SynevanShape> shapes)
        {
            var waterEdgesToDelete = new HashSet<Edge>();
            var waterFacesToDelete = new HashSet<Face>();

            var dontDeleteExhaustive = new HashSet<SynevanShape>();
            var deletionMarked = new HashSet<SynevanShape>();
            var superDeleteMarked = new HashSet<SynevanShape>();

            // Bounds are recomputed for the boundary tests below.
            graph.Bounds = graph.FindBounds(false, true, false);

            foreach (var edge in graph.Edges)
            {
                if (edge.ContainsFeature(typeof(WaterTable)))
                {
                    waterEdgesToDelete.Add(edge);
                }
            }
            foreach (Face face in graph.Faces.Where( face => face.Type == FaceType.regular ) )
            {
                if (face.ContainsFeature(typeof(Solid)) && face.FeatureOfType<Solid>().Material.Category == EMaterialCategory.water)
                {
                    waterFacesToDelete.Add(face);
                }
            }

            foreach (var shape in shapes)
            {
                if (shape is Edge)
                {
                    var edge = shape as Edge;

                    if (waterEdgesToDelete.Contains(edge))
                    {
                        var fceLft  = edge.GetLeftFace();
                        var fceRgt  = edge.GetRightFace();
                        var fluidFce = waterFacesToDelete.Contains(edge.FceLft) ? edge.FceLft : waterFacesToDelete.Contains(edge.FceRgt) ? edge.FceRgt : null;

                        if( fceLft == null || fceRgt == null )
                        {
                            if( fluidFce != null && waterFacesToDelete.Contains( fluidFce ) )
                            {
                                deletionMarked.Add( edge );
                                
                                superDeleteMarked.Add( fluidFce );

                                foreach(var ed in fluidFce.Edges )
                                {
                                    if( ed.Edge == edge ) continue;

                                    if( !waterEdgesToDelete.Contains( ed.Edge ) )
                                    {
                                        // An edge counts as on the bounds when Par[0] is near zero
                                        // and its begin node lies on the left or right bound, or
                                        // Par[1] is near zero and its begin node lies on the top
                                        // bound.
                                        bool onBounds = ( Math.Abs( ed.Edge.Par[0] ) < 1e-6  &&
                                                          Math.Abs( ed.Edge.NodBgn.Position.X - graph.Bounds.Left ) < 1e-12 ) ||
                                                        ( Math.Abs( ed.Edge.Par[0] ) < 1e-6  &&
                                                          Math.Abs( ed.Edge.NodBgn.Position.X - graph.Bounds.Right ) < 1e-12 ) ||
                                                        ( Math.Abs( ed.Edge.Par[1] ) < 1e-6 &&
                                                          Math.Abs( ed.Edge.NodBgn.Position.Y - graph.Bounds.Top ) < 1e-12 );
                                        if( !onBounds ) continue;
                                    }

                                    if( !superDeleteMarked.Contains( edge ) )
                                    {
                                        deletionMarked.Add( ed.Edge );
                                    }
                                }
                            }
                        }
                        else if( fceLft.SameFeatures( fceRgt, false ) )
                        {
                            deletionMarked.Add( edge );
                        }
                        else
                        {
                            // The faces on the two sides differ, so the edge stays and only its
                            // WaterTable is removed.
                            RemoveFeature( edge, edge.FeatureOfType<WaterTable>() );
                        }
                    }
                }
                else if (shape is Face)
                {
                    var face = shape as Face;

                    if (waterFacesToDelete.Contains(face))
                    {
                        superDeleteMarked.Add( face );

                        foreach(var ed in face.Edges )
                        {
                            var edge = ed.Edge;

                            if( !waterEdgesToDelete.Contains( edge ) )
                            {
                                bool onBounds = ( Math.Abs( edge.Par[0]) < 1e-6 &&
                                                  Math.Abs( edge.NodBgn.Position.X - graph.Bounds.Left )  < 1e-12 ) ||
                                                ( Math.Abs( edge.Par[0]) < 1e-6 &&
                                                  Math.Abs( edge.NodBgn.Position.X - graph.Bounds.Right ) < 1e-12 ) ||
                                                ( Math.Abs( edge.Par[1]) < 1e-6 &&
                                                  Math.Abs( edge.NodBgn.Position.Y - graph.Bounds.Top ) < 1e-12 );
                                if( !onBounds ) continue;
                            }

                            if( !deletionMarked.Contains( edge ) ) {
                                superDeleteMarked.Add( edge );
                            }
                        }
                    }
                }

                // Every selected shape starts in the ordinary deletion set; those already marked
                // above are taken out again below, so nothing is deleted twice.
                dontDeleteExhaustive.Add(shape);
            }
            
            // Marked shapes are deleted first, then super-deleted ones, then the rest of the
            // selection, each with its own flags; results are accumulated with Add.
            var gu = graph.Delete( deletionMarked.ToList(), null, true, false );
            gu.Add( graph.Delete( superDeleteMarked.ToList(), null, false, true ));

            foreach( var sh in deletionMarked )
            {
                dontDeleteExhaustive.Remove(sh);
            }
            foreach( var sh in superDeleteMarked )
            {
                dontDeleteExhaustive.Remove(sh);
            }

            gu.Add(graph.Delete(dontDeleteExhaustive.ToList(), null, true, false));

            // Faces that were themselves selected are dropped from the update's new faces, and
            // their IDs removed from graph.FaceIDs.
            foreach(var shape in gu.newFaces.Where( shapes.Contains ).ToList() )
            {
                gu.newFaces.Remove( shape );
                graph.FaceIDs.Remove(shape.ID);
            }

            // Revalidate BCs and loads
            this.Stage.ReevaluateMaxLoads( null );

            return gu;
        }

        /// <summary>
        /// Brings features in line with a water-table graph change. Old water edges and nodes lose
        /// WaterTable, new water faces get the water material, new water nodes and edges get
        /// WaterTable, and new support edges get an x Support. For each flow update, stale FlowBCs
        /// are removed and each new fixed-head edge gets a fixedHead FlowBC with both heads set to
        /// the paired value. Lastly, fixed-head or infiltration edges bordering a new water face
        /// lose their FlowBC.
        /// </summary>
        private void UpdateWaterFeatures(Graph graph, GraphUpdate update, GraphUpdate updateWater, GraphUpdate updateSupport, Dictionary<GraphUpdate, double> updateFlow)
        {
            foreach (Edge edge in updateWater.oldEdges.OfType<Edge>())
            {
                this.RemoveFeature(edge, edge.FeatureOfType<WaterTable>());
            }

            foreach (Node node in updateWater.oldNodes.OfType<Node>())
            {
                this.RemoveFeature(node, node.FeatureOfType<WaterTable>());
            }

            if (updateWater.newFaces.Count > 0)
            {
                Material water = SynevanProject.Current.GetFirstOrNewMaterial(EMaterialCategory.water);

                // ApplyMaterialToShape already adds WaterTable to each water face's top edges;
                // AddFeature below replaces a same-type feature, so an edge reached twice ends
                // with one.
                foreach (Face face in updateWater.newFaces.OfType<Face>())
                {
                    this.ApplyMaterialToShape(face, water);
                }
            }

            foreach (Node node in updateWater.newNodes.OfType<Node>())
            {
                this.AddFeature(node, typeof(WaterTable), null);
            }

            foreach (Edge edge in updateWater.newEdges.OfType<Edge>())
            {
                this.AddFeature(edge, typeof(WaterTable), null);
            }

            foreach (Edge edge in updateSupport.newEdges.OfType<Edge>())
            {
                this.AddFeature(edge, typeof(Support), ESupportType.x);
            }


            foreach( var kvp in updateFlow )
            {
                var oldFxdHedEdges = kvp.Key.oldEdges;
                var newFxdHedEdges = kvp.Key.newEdges;
                var val = kvp.Value;

                // FlowBCs are removed only from old fixed-head edges that are still in the graph,
                // were not removed by the update, and are not in the new fixed-head set.
                if( oldFxdHedEdges != null )
                {
                    foreach (Edge edge in oldFxdHedEdges.OfType<Edge>().Where( edge => 
                                                                        graph.Edges.Contains( edge ) && 
                                                                        !update.oldEdges.Contains( edge ) &&
                                                                        !newFxdHedEdges.Contains( edge )))
                    {
                        if (edge.ContainsFeature(typeof(FlowBC)))
                        {
                            this.RemoveFeature(edge, edge.FeatureOfType<FlowBC>());
                        }
                    }
                }
               
                // Newly created edges outside the fixed-head set lose any FlowBC they carry.
                foreach (Edge edge in update.newEdges.OfType<Edge>().Where( edge =>
                                                    graph.Edges.Contains( edge ) &&
                                                    !newFxdHedEdges.Contains( edge )))
                {
                    if (edge.ContainsFeature(typeof(FlowBC)))
                    {
                        this.RemoveFeature(edge, edge.FeatureOfType<FlowBC>());
                    }
                }
               
                foreach( var edge in newFxdHedEdges.OfType<Edge>() )
                {
                    // A missing FlowBC is added as fixedHead; then type and both heads are set
                    // with a Change memento each, so a paired value of 12.5 gives BeginFH = EndFH
                    // = 12.5.
                    if( !edge.ContainsFeature( typeof( FlowBC ) ) )
                    {
                        AddFeature( edge, typeof( FlowBC ), EFlowBCType.fixedHead );
                    }

                    var fb = edge.FeatureOfType<FlowBC>();

                    var update1 = new FeatureUpdate( fb, FeatureUpdate.EOperation.Change, "Type", fb.Type, EFlowBCType.fixedHead );
                    this.Stage.UndoEngine.PushMemento( fb, update1 );
                    fb.Type = EFlowBCType.fixedHead;

                    update1 = new FeatureUpdate( fb, FeatureUpdate.EOperation.Change, "BeginFH", fb.BeginFH, val );
                    this.Stage.UndoEngine.PushMemento( fb, update1 );
                    fb.BeginFH = val;

                    update1 = new FeatureUpdate( fb, FeatureUpdate.EOperation.Change, "EndFH", fb.EndFH, val );
                    this.Stage.UndoEngine.PushMemento( fb, update1 );
                    fb.EndFH = val;

                    if( fb.RelatedShape != null && fb.RelatedShape.HasVisual())
                    {
                        UpdateFeatureVisual( fb );
                    }
                }
            }

            // A sweep over the whole graph once every flow update has been applied.
            foreach( var edge in graph.Edges.Where( edge => edge.ContainsFeature( typeof( FlowBC ) ) &&
                                                            ( edge.FeatureOfType<FlowBC>().Type == EFlowBCType.fixedHead ||
                                                            edge.FeatureOfType<FlowBC>().Type == EFlowBCType.infiltration ) ) )
            {
                var leftFace = edge.GetLeftFace();
                var rightFace = edge.GetRightFace();

                if( leftFace != null && updateWater.newFaces.Contains( leftFace ) )
                {
                    RemoveFeature( edge, edge.FeatureOfType<FlowBC>() );
                }
                else if( rightFace != null && updateWater.newFaces.Contains( rightFace ) )
                {
                    RemoveFeature( edge, edge.FeatureOfType<FlowBC>() );
                }
            }
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
        }
    }
}
