namespace Synevan.Data
{
    /// <summary>
    /// Enumeration of result types.
    /// </summary>
    public enum EResType
    {
        /// <summary>Node results.</summary>
        [AssociatedShape(typeof(Synevan.Shapes.Node))]
        Nodes = 0,

        /// <summary>Structural element results.</summary>
        [AssociatedShape(typeof(Synevan.Shapes.Edge))]
        Structs = 1,

        /// <summary>Solid element results.</summary>
        [AssociatedShape(typeof(Synevan.Shapes.Face))]
        Solids = 2,

        /// <summary>Section results.</summary>
        [AssociatedShape(typeof(Synevan.Shapes.SynevanShape))]
        Sections = 3,

        /// <summary>XY plot results.</summary>
        [AssociatedShape(typeof(Synevan.Shapes.SynevanShape))]
        XYplots = 4,

        /// <summary>Adaptivity results.</summary>
        [AssociatedShape(typeof(Synevan.Shapes.SynevanShape))]
        Adaptivity = 5,

        /// <summary>Sub type results.</summary>
        [AssociatedShape(typeof(Synevan.Shapes.SynevanShape))]
        SubType = 6,

        /// <summary>No results.</summary>
        [AssociatedShape(typeof(Synevan.Shapes.SynevanShape))]
        None = 7
    }
}
