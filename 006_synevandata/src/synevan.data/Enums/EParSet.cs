namespace Synevan.Data
{
    using Synevan.Localize;
    /// <summary>
    /// Enumeration used to identify material parameter sets.
    /// </summary>	
    public enum EParSet
    {
        /// <summary> Set of parabolic/hyperbolic parameters.</summary>
        A = 0,
        /// <summary> Set of triangular parameters.</summary>
        B = 1,
        /// <summary> Nonlinear type material - parameter A = 2, parameter B >1.</summary>
        [LocalizedDescription("Enm_Nonlinear")]
        Nonlinear = 2,
        /// <summary> Graham Houlsby constitutive theory.</summary>
        [LocalizedDescription("Enm_GrahamHoulsby")]
        GrahamHoulsby = 3,
        Anisotropic,
        Craig,
        Credo,
        Derived1,
        Directional,
        K_and_G,
        NonLinearElastic,
        Phase,
        Poisson,
        Primary,
        Resultant,
        Secondary,
        Shear,
        Standard,
        Stress,
        Y_and_N
    }
}
