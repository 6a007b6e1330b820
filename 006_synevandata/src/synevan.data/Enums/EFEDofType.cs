namespace Synevan.Data
{
    /// <summary>Types of FE degree of freedom.</summary>
    public enum EFEDofType
    {
        /// <summary>Velocities degrees of freedom.</summary>
        Velocity = 1,

        /// <summary>Rotation degrees of freedom.</summary>
        Rotation,

        /// <summary>Stress degrees of freedom.</summary>
        Stress,

        /// <summary>Geometry degrees of freedom.</summary>
        Geometry,

        /// <summary>Head degrees of freedom.</summary>
        Head,

        /// <summary>Flux degrees of freedom.</summary>
        Flux,

        /// <summary>Force degrees of freedom.</summary>
        Force,

        /// <summary>Boundary conditions degrees of freedom.</summary>
        Fixed,

        /// <summary>Multiplies degrees of freedom.</summary>
        Mult,

        /// <summary>Quadratic static degrees of freedom.</summary>
        QuadSts,

        /// <summary>Quadratic flux degrees of freedom.</summary>
        QuadFlx,

        /// <summary>Objective function degrees of freedom.</summary>
        Obj
    }
}
