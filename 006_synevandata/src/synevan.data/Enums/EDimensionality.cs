namespace Synevan.Data
{
    using Synevan.Localize;

    /// <summary>
    /// Enumeration used to identify dimensionality analysis issue.
    /// </summary>
    public enum EDimensionality
    {
		/// <summary>Plane strain conditions.</summary>
        [LocalizedDescription("Enm_PlaneStrain")]
        PlainStrain = 0,

		/// <summary>Plane stress conditions.</summary>
        [LocalizedDescription("Enm_PlaneStress")]
        PlainStress = 1,

		/// <summary>Axisymmatric geometry.</summary>
        [LocalizedDescription("Enm_Axisymmetric")]
        AxiSymmetric = 2,

		/// <summary>Three dimensional geometry.</summary>
        [LocalizedDescription("Enm_3D")]
        ThreeDimensional = 3
    }
}
