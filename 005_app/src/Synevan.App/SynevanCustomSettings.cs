/*
 * Holds the canvases' drawing settings as public settable properties with defaults: sizes, brushes
 * and the placement of the background image. The application settings read and write every public
 * property by its name through its type converter, so renaming or retyping one changes what a
 * saved file can restore. The Category attribute names the group that a property editor reading
 * CategoryAttribute lists each one under.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace Synevan.App
{
    /// <summary>
    /// The drawing settings of the canvases: colours, line and point sizes, and the background image.
    /// The customize tab edits them; they are saved with the application's settings.
    /// </summary>
    public class SynevanCustomSettings
    {
        /// <summary>
        /// The sizes are nullable, so null is accepted, but a null size is not saved and therefore
        /// reloads as its default given here.
        /// </summary>
        [Category("Sizes")] public double? LineThickness { get; set; } = 2;
        [Category("Sizes")] public double? MeshThickness { get; set; } = 1;
        [Category("Sizes")] public double? PointRadius { get; set; } = 4;

        /// <summary>
        /// The defaults are the shared, frozen brushes from Brushes, so a colour is changed by
        /// assigning another brush, not by modifying the brush held.
        /// </summary>
        [Category("Colours")] public Brush CanvasBackground { get; set; } = Brushes.White;
        [Category("Colours")] public Brush ResultText { get; set; } = Brushes.Black;
        [Category("Colours")] public Brush NotSelectedBrush { get; set; } = Brushes.Black;
        [Category("Colours")] public Brush SelectedBrush { get; set; } = Brushes.Red;
        [Category("Colours")] public Brush Mesh { get; set; } = Brushes.DimGray;
        [Category("Colours")] public Brush DimmedMesh { get; set; } = Brushes.LightGray;
        [Category("Colours")] public Brush NodeNumber { get; set; } = Brushes.DarkBlue;
        [Category("Colours")] public Brush WaterTable { get; set; } = Brushes.Blue;
        [Category("Colours")] public Brush LoadFixed { get; set; } = Brushes.DarkRed;
        [Category("Colours")] public Brush LoadMultiplier { get; set; } = Brushes.OrangeRed;
        [Category("Colours")] public Brush ConnectorFill { get; set; } = Brushes.Goldenrod;
        [Category("Colours")] public Brush Pile { get; set; } = Brushes.SaddleBrown;
        [Category("Colours")] public Brush Prestress { get; set; } = Brushes.Purple;
        [Category("Colours")] public Brush ResultSection { get; set; } = Brushes.DarkGreen;
        [Category("Colours")] public Brush FixedExcessPressure { get; set; } = Brushes.SteelBlue;
        [Category("Colours")] public Brush FlowBCFixedHead { get; set; } = Brushes.DodgerBlue;
        [Category("Colours")] public Brush FlowBCFixedPressure { get; set; } = Brushes.DeepSkyBlue;
        [Category("Colours")] public Brush GravityOrigin { get; set; } = Brushes.Gray;
        [Category("Colours")] public Brush Tensor1 { get; set; } = Brushes.Red;
        [Category("Colours")] public Brush Tensor2 { get; set; } = Brushes.Blue;
        [Category("Colours")] public Brush Vectors { get; set; } = Brushes.Black;
        [Category("Colours")] public Brush SnapCue { get; set; } = Brushes.Green;
        [Category("Colours")] public Brush ResultSnapCue { get; set; } = Brushes.DarkOrange;
        [Category("Colours")] public Brush OrthoLine { get; set; } = Brushes.Gray;

        /// <summary>
        /// The image settings default to off, with no file and a zero origin and size; CanvasImage
        /// stays out of the saved file while it is null.
        /// </summary>
        [Category("Background image")] public bool UseCanvasImage { get; set; }
        [Category("Background image")] public string CanvasImage { get; set; }
        [Category("Background image")] public double CanvasImageOriginX { get; set; }
        [Category("Background image")] public double CanvasImageOriginY { get; set; }
        [Category("Background image")] public double CanvasImageWidth { get; set; }
        [Category("Background image")] public double CanvasImageHeight { get; set; }
    }
}
