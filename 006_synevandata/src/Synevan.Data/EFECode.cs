namespace Synevan.Data
{
    using Synevan.Localize;
    using Synevan.Shared.Attributes;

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
        [LocalizedDescription("Enm_LowerUpper")]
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
        /// <summary>
        /// These continue after Advanced (5): Axisymmetric is 6, Cartesian 9, and the count runs to
        /// VerificationPHASE at 37. Inserting a name above shifts all later numbers. Lower (0) is
        /// the default value.
        /// </summary>
        [Hidden] Axisymmetric,
        [Hidden] PlaneStrain,
        [Hidden] AxiSymmetryPlaneStress,
        [Hidden] Cartesian,
        [Hidden] ConstStrain,
        [Hidden] Corrector,
        [Hidden] Default,
        [Hidden] Eight,
        [Hidden] Extended,
        [Hidden] FiniteElement,
        [Hidden] FiniteElementDisplacement,
        [Hidden] G2Nrm,
        [Hidden] Globe,
        [Hidden] GradientSmoothed,
        [Hidden] Linear,
        [Hidden] MPE,
        [Hidden] Nonlinear,
        [Hidden] Phi,
        [Hidden] Plane,
        [Hidden] PlaneStress,
        [Hidden] Predictor,
        [Hidden] Q12s,
        [Hidden] Q4,
        [Hidden] Q8,
        [Hidden] Q8s,
        [Hidden] Rotated_Standard,
        [Hidden] ST,
        [Hidden] Six,
        [Hidden] Standard,
        [Hidden] TetraFour,
        [Hidden] Triangular3,
        [Hidden] VerificationPHASE,
        /// <summary>
        /// AxiSymmetry, Axisymmetry and Axsy equal Axisymmetric (6) and Planar equals Cartesian
        /// (9); none shares a value with PlaneStrain (7) or Plane (24).
        /// </summary>
        [Hidden] AxiSymmetry = Axisymmetric,
        [Hidden] Axisymmetry = Axisymmetric,
        [Hidden] Axsy = Axisymmetric,
        [Hidden] Planar = Cartesian
    }
}
