/*
 * Defines an abstract WPF Canvas whose subclasses implement the result, texture, selection,
 * refresh, grid, zoom and shape-assignment operations declared below, while the base supplies only
 * the Stage and ResultView properties.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using Synevan.Data;
using System.Collections.Generic;
using Synevan.Shapes;
using System.Windows.Controls;

namespace ZalmeRel
{
    /// <summary>
    /// Stage casts DataContext with as, so it is null until a Stage object is bound as the canvas's
    /// DataContext.
    /// </summary>
    public abstract class SynevanCanvasBase : Canvas
    {
        public abstract void UpdateResultCanvas(ResultSet resultSet, ResultVariable variable);
        public abstract void UpdateTexture(BitmapSource image);
        public abstract void SelectResultShape(SynevanShape shape);
        public abstract void Refresh(bool mesh, bool result);
        public abstract void RecomputeStrokeWidths();
        public abstract void GenerateVisualsForGraph(bool featuresOnly = false);
        public abstract void UpdateGrid();
        public abstract void ZoomToFit(bool showResults);
        public abstract int ApplyFeatureToShapes(FeatureReference reference, IEnumerable<SynevanShape> shapes);
        public abstract int ApplyMaterialToShapes(Material material, IEnumerable<SynevanShape> shapes);
        public abstract void ApplyStandardFixities();
        // Properties
        public Stage Stage => DataContext as Stage;
        // Nested Enumerations
        public enum EResultView { None, Mesh, Geometry, Variable, Reactions2D, Vector, Solids, Original, Material, Damage, Static = Variable, Gray = Variable }
        /// <summary>
        /// Static and Gray share Variable's underlying value, so assigning either reads back as
        /// Variable and the three cannot be told apart.
        /// </summary>
        public EResultView ResultView { get; set; }
    }
}
