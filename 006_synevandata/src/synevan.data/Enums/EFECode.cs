namespace Synevan.Data
{
    using Synevan.Localize;

    /// <summary>
    /// Enumeration of FE codes.
    /// </summary>
    public enum EFECode
    {
        /// <summary>Lower bound mixed FE code formulation.</summary>
        [LocalizedDescription("Enm_Lower")]
        Lower = 0,
        /// <summary>Upper bound mixed FE code formulation.</summary>
        [LocalizedDescription("Enm_Upper")]
        Upper = 1,
        /// <summary>Lower-Upper bound mixed FE code formulation.</summary>
        [LocalizedDescription("Enm_Lower&Upper")]
        LowerUpper = 2,
        /// <summary>6 nodes Gaussian continuum-based FE code.</summary>
        [LocalizedDescription("Enm_6nodeGauss")]
        Mixed_FE = 3,
        /// <summary>15 nodes Gaussian continuum-based FE code.</summary>
        [LocalizedDescription("Enm_15nodeGauss")]
        FE_15node = 4,
        /// <summary>Hybrid mixed FE code formulation.</summary>
        [LocalizedDescription("Enm_Others")]
        Advanced = 5,
        Axisymmetric,
        PlaneStrain,
        AxiSymmetryPlaneStress,
        Cartesian,
        ConstStrain,
        Corrector,
        Default,
        Eight,
        Extended,
        FiniteElement,
        FiniteElementDisplacement,
        G2Nrm,
        Globe,
        GradientSmoothed,
        Linear,
        MPE,
        Nonlinear,
        Phi,
        Plane,
        PlaneStress,
        Predictor,
        Q12s,
        Q4,
        Q8,
        Q8s,
        Rotated_Standard,
        ST,
        Six,
        Standard,
        TetraFour,
        Triangular3,
        VerificationPHASE,
        AxiSymmetry = Axisymmetric,
        Axisymmetry = Axisymmetric,
        Axsy = Axisymmetric,
        Planar = Cartesian
    }
}
