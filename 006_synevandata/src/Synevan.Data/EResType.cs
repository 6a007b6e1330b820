/*
 * Lists result kinds and ties each to a shape class through AssociatedShape: Nodes (0) to Node,
 * Structs (1) to Edge, Solids (2) to Face. Every other base member, Sections through Vector, maps
 * to the general SynevanShape. Values run 0 to 7 for the documented members and 8 to 27 for BC
 * through Vector. Aliases repeat their target's shape, so a name that resolves to Nodes, Structs
 * or Solids still yields Node, Edge or Face. EMaterialCategory refers to Solids, Structs and None
 * here.
 */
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
        None = 7,
        /// <summary>
        /// BC is 8 because it follows None = 7, and each member down to Vector adds one, so Vector
        /// is 27; inserting a member shifts every one after it.
        /// </summary>
        [AssociatedShape(typeof(Synevan.Shapes.SynevanShape))]
        BC,
        [AssociatedShape(typeof(Synevan.Shapes.SynevanShape))]
        Displacement,
        [AssociatedShape(typeof(Synevan.Shapes.SynevanShape))]
        Element,
        [AssociatedShape(typeof(Synevan.Shapes.SynevanShape))]
        ElementCenter,
        [AssociatedShape(typeof(Synevan.Shapes.SynevanShape))]
        FEM,
        [AssociatedShape(typeof(Synevan.Shapes.SynevanShape))]
        Final,
        [AssociatedShape(typeof(Synevan.Shapes.SynevanShape))]
        Joint,
        [AssociatedShape(typeof(Synevan.Shapes.SynevanShape))]
        Load,
        [AssociatedShape(typeof(Synevan.Shapes.SynevanShape))]
        Multipliers,
        [AssociatedShape(typeof(Synevan.Shapes.SynevanShape))]
        Output,
        [AssociatedShape(typeof(Synevan.Shapes.SynevanShape))]
        Profile,
        [AssociatedShape(typeof(Synevan.Shapes.SynevanShape))]
        RV,
        [AssociatedShape(typeof(Synevan.Shapes.SynevanShape))]
        SR,
        [AssociatedShape(typeof(Synevan.Shapes.SynevanShape))]
        SS,
        [AssociatedShape(typeof(Synevan.Shapes.SynevanShape))]
        Scalar,
        [AssociatedShape(typeof(Synevan.Shapes.SynevanShape))]
        Shape,
        [AssociatedShape(typeof(Synevan.Shapes.SynevanShape))]
        Soil,
        [AssociatedShape(typeof(Synevan.Shapes.SynevanShape))]
        Stochastic,
        [AssociatedShape(typeof(Synevan.Shapes.SynevanShape))]
        Structural,
        [AssociatedShape(typeof(Synevan.Shapes.SynevanShape))]
        Vector,
        /// <summary>
        /// Nodal and the Cell through vs aliases below let a name for a node or face result parse
        /// to Nodes (0) or Solids (2) with the matching shape.
        /// </summary>
        [AssociatedShape(typeof(Synevan.Shapes.Node))]
        Nodal = Nodes,
        [AssociatedShape(typeof(Synevan.Shapes.Face))]
        Cell = Solids,
        [AssociatedShape(typeof(Synevan.Shapes.Face))]
        Triangle = Solids,
        [AssociatedShape(typeof(Synevan.Shapes.Face))]
        Interior = Solids,
        [AssociatedShape(typeof(Synevan.Shapes.Face))]
        Deformed = Solids,
        /// <summary>Results at the vertices of the mesh, read at a point inside a face (PointResults2D).</summary>
        [AssociatedShape(typeof(Synevan.Shapes.Face))]
        Vertex = Solids,
        /// <summary>The blocks that a click in the results view reads (ShowPointResultData): the solids' results.</summary>
        [AssociatedShape(typeof(Synevan.Shapes.Face))]
        tRes = Solids,
        [AssociatedShape(typeof(Synevan.Shapes.Face))]
        Qs = Solids,
        [AssociatedShape(typeof(Synevan.Shapes.Face))]
        vs = Solids,
        /// <summary>
        /// Edge and Boundary resolve to Structs (1) and keep the Edge shape.
        /// </summary>
        [AssociatedShape(typeof(Synevan.Shapes.Edge))]
        Edge = Structs,
        [AssociatedShape(typeof(Synevan.Shapes.Edge))]
        Boundary = Structs,
        [AssociatedShape(typeof(Synevan.Shapes.SynevanShape))]
        SectionalForces = Sections,
        /// <summary>
        /// qs aliases Qs, which is Solids, so qs is 2. It has no AssociatedShape, so a shape lookup
        /// made through the name qs finds none, while one made through the value 2 depends on which
        /// name is resolved.
        /// </summary>
        qs = Qs
    }
}
