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
        Obj,
        /// <summary>
        /// Members without a value continue after Obj (12): Displacement is 13, Pore 15, Heat 42, u
        /// 91, PoreStress 95. No member is 0, which is what an unset field holds.
        /// </summary>
        Displacement,
        DisplacementGradient,
        Pore,
        Pressure,
        MultipleFlux,
        MultipleStress,
        P,
        PositiveScalars,
        SaturatedFlow,
        Nodal,
        Point,
        Q,
        Structural,
        Active,
        AnchorForce1,
        Any,
        Cartesian,
        Cohesive,
        Coordinates,
        Coupled,
        DOFA,
        DiscontinuityProcessZone,
        DisplacementRotation,
        DisplacementX,
        DsgPnt,
        Edg1,
        FPWP,
        FluidPressure,
        GenPlast,
        Heat,
        Hydraulic,
        INP,
        Joint,
        Lambda,
        Le,
        Line,
        Link,
        Load,
        Membrane,
        Nod,
        Node,
        OutOfPlane,
        PRS,
        Pl,
        PlasticInternalUnknown,
        Plate,
        Po,
        PoreNode,
        Porosity,
        Pot,
        Primary,
        Pw,
        R,
        RBB,
        RROT,
        Reaction,
        Real,
        Ro,
        S,
        Seep,
        SeepagePress,
        Set,
        Solid,
        Static,
        Strain,
        StressGlobal,
        StressLocal,
        Tension,
        Time,
        Trn,
        UXY,
        Uw,
        VINT,
        VRT,
        Ve,
        Wat,
        X,
        e,
        u,
        w,
        wu,
        Φ,
        PoreStress,
        /// <summary>
        /// Aliases share their target's number: FLUX and Flx are 6, Disp and DISP 13, Sig and Str
        /// 3, Temp is Heat (42), U is u (91). ToString may return any of a shared value's names.
        /// </summary>
        FLUX = Flux,
        Disp = Displacement,
        DISP = Displacement,
        ObjectiveFunction = Obj,
        FixedEssential = Fixed,
        Temp = Heat,
        Sig = Stress,
        Str = Stress,
        PoreP = Pore,
        U = u,
        Flx = Flux,
        Rotation1 = Rotation,
        RotationZ = Rotation
    }
}
