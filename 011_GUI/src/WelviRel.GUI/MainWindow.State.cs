using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Ribbon;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AvalonDock;
using Synevan.Data;
using Synevan.Shapes;
using WelviRel.Analysis;
using WelviRel.Data;
using WpfAnimatedGif;

namespace WelviRel.GUI
{
    /// <summary>
    /// The main window's state that its other pieces use: the view properties, the stage canvases and their tabs,
    /// the undo, redo and batch run buttons, and the shape adorner.
    /// </summary>
    public sealed partial class MainWindow
    {
        public static readonly DependencyProperty ShowDrawingProperty = DependencyProperty.Register("ShowDrawing", typeof(bool), typeof(MainWindow), new PropertyMetadata(true));
        public static readonly DependencyProperty ShowResultsProperty = DependencyProperty.Register("ShowResults", typeof(bool), typeof(MainWindow), new PropertyMetadata(false));
        public static readonly DependencyProperty CollectiveDeformationProperty = DependencyProperty.Register("CollectiveDeformation", typeof(double), typeof(MainWindow), new PropertyMetadata(1.0));
        public static readonly DependencyProperty IsRibbonEnabledProperty = DependencyProperty.Register("IsRibbonEnabled", typeof(bool), typeof(MainWindow), new PropertyMetadata(false));

        /// <summary>The properties of loads and flow conditions that change their size on the drawing.</summary>
        private static readonly HashSet<string> LoadMagnitudes = new HashSet<string> { "X", "Y", "M", "BeginX", "BeginY", "EndX", "EndY", "Xa", "Ya", "Xf", "Yf" };
        private static readonly HashSet<string> FlowBCMagnitudes = new HashSet<string> { "BeginFH", "EndFH", "BeginFP", "EndFP" };

        /// <summary>Raised on the focused element when the mouse goes down elsewhere, so that an edit being typed is committed.</summary>
        private static readonly RoutedEventArgs LostFocusArgs = new RoutedEventArgs(LostFocusEvent);

        /// <summary>The progress of the analyses of the project.</summary>
        public AnalysisProgressState ProgressState { get; private set; }

        /// <summary>The canvas of a stage, in the container its document tab shows.</summary>
        private ContentControl CreateNewCanvas(Stage stage, double width, double height)
        {
            // The canvas is sized in canvas units, which are model units times the Scale.
            var canvas = new WelviRelCanvas(width * ScreenCoordinates.Scale, height * ScreenCoordinates.Scale)
            {
                DataContext = stage,
                ContextMenu = TheContextMenu,
                AllowDrop = true
            };
            // The transparent background makes the empty area hit-testable, so the mouse handlers
            // get it. ClipToBounds keeps a panned canvas inside its tab.
            return new ContentControl { Content = canvas, ClipToBounds = true, Background = Brushes.Transparent, AllowDrop = true };
        }

        /// <summary>Puts a stage's document tab in the document pane: first (-2), last (-1) or after the given index; selects it if asked.</summary>
        private void InitializeStageTab(DocumentContent tab, bool select, int insertAfter)
        {
            // With 5 tabs, insertAfter 2 gives index 3, and insertAfter 9 is clamped to 5, the
            // end.
            int index = insertAfter == -2 ? 0 : insertAfter == -1 ? TheDocumentPane.Items.Count : System.Math.Min(insertAfter + 1, TheDocumentPane.Items.Count);
            TheDocumentPane.Items.Insert(index, tab);
            if (select)
                TheDocumentPane.SelectedItem = tab;
        }

        private void UpdateUndoRedoButtons()
        {
            // With no current canvas, both buttons are disabled.
            var engine = CurrentCanvas?.Stage.UndoEngine;
            GeometryTab.UndoButton.IsEnabled = engine != null && engine.CanUndo;
            GeometryTab.RedoButton.IsEnabled = engine != null && engine.CanRedo;
        }

        /// <summary>Shows the batch run button while a batch runs (animated) or its log can be read.</summary>
        private void UpdateBatchRunIcon(bool running, bool runningStateHasChanged = false)
        {
            // The button stays visible after a run while the scheduler still holds a state.
            BatchRunProgressButton.Visibility = running || BatchScheduler.State != null ? Visibility.Visible : Visibility.Hidden;
            ((Image)BatchRunProgressButton.Content).SetValue(ImageBehavior.AutoStartProperty, running);
            // The log dialog opens only when a run has just stopped.
            if (runningStateHasChanged && !running)
                ShowBatchLogDialog();
        }

        /// <summary>Shows the dimensions and names of the one selected shape over it.</summary>
        private void UpdateShapeAdorner(WelviRelCanvas canvas)
        {
            if (ShapeAdorner != null)
                AdornerLayer.GetAdornerLayer(canvas)?.Remove(ShapeAdorner);
            ShapeAdorner = null;
            // The adorner is shown only when exactly one shape is selected.
            var shape = SelectedObjects.Count == 1 ? SelectedObjects.First() : null;
            if (shape == null || !shape.HasVisual())
                return;
            ShapeAdorner = new ShapeAdorner(shape.GetVisual(), shape, canvas);
            AdornerLayer.GetAdornerLayer(canvas)?.Add(ShapeAdorner);
        }

        /// <summary>The centre of the document pane on the screen, where dialogs are shown.</summary>
        private Point CalculateDialogPosition()
        {
            return TheDocumentPane.PointToScreen(new Point(TheDocumentPane.ActualWidth / 2, TheDocumentPane.ActualHeight / 2));
        }

        private static BitmapSource ResizeBitmap(BitmapSource bitmap, int height)
        {
            // One factor for both axes keeps the aspect ratio. A bitmap 64 pixels high resized to
            // 32 gets a scale of 0.5.
            double scale = (double)height / bitmap.PixelHeight;
            var resized = new TransformedBitmap(bitmap, new ScaleTransform(scale, scale));
            // A frozen bitmap is immutable and can be used from other threads.
            resized.Freeze();
            return resized;
        }
    }
}
