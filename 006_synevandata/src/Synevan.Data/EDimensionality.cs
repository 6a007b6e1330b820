/*
 * Names the geometric setting of an analysis: plane strain 0, plane stress 1, axisymmetric 2 and
 * three-dimensional 3, each with a localization key. Fifteen unannotated members then take 4
 * through 18 in order. The many aliases after them map other spellings onto these values. Every
 * alias of 0 to 3 repeats its target's key, while the aliases of DIM0, DIM1 and DIM2 carry none.
 */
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
        ThreeDimensional = 3,
        /// <summary>
        /// DIM0 is 4, DIM1 is 5 and DIM2 is 6, so these numbers do not match the 0 to 3 above: the
        /// value 2 means AxiSymmetric, not a two-dimensional DIM member.
        /// </summary>
        DIM0,
        DIM1,
        DIM2,
        Dim2_5,
        B,
        Q,
        L,
        F2,
        FPS,
        TPS,
        SixD,
        Water3d,
        Axisymmetric_1D,
        ThreeDimStrain,
        Solid,
        [LocalizedDescription("Enm_PlaneStrain")]
        PlaneStrain = PlainStrain,
        [LocalizedDescription("Enm_PlaneStrain")]
        Plane_Strain = PlainStrain,
        [LocalizedDescription("Enm_PlaneStrain")]
        Planestrain = PlainStrain,
        [LocalizedDescription("Enm_PlaneStrain")]
        PlSn = PlainStrain,
        [LocalizedDescription("Enm_PlaneStrain")]
        Planar_εz = PlainStrain,
        [LocalizedDescription("Enm_PlaneStrain")]
        Planar = PlainStrain,
        [LocalizedDescription("Enm_PlaneStrain")]
        Plane = PlainStrain,
        [LocalizedDescription("Enm_PlaneStress")]
        PlaneStress = PlainStress,
        [LocalizedDescription("Enm_PlaneStress")]
        Plane_Stress = PlainStress,
        [LocalizedDescription("Enm_PlaneStress")]
        PlSt = PlainStress,
        [LocalizedDescription("Enm_PlaneStress")]
        PoS = PlainStress,
        [LocalizedDescription("Enm_Axisymmetric")]
        Axisymmetric = AxiSymmetric,
        [LocalizedDescription("Enm_Axisymmetric")]
        AXI = AxiSymmetric,
        [LocalizedDescription("Enm_Axisymmetric")]
        Axisym = AxiSymmetric,
        [LocalizedDescription("Enm_Axisymmetric")]
        Axi = AxiSymmetric,
        [LocalizedDescription("Enm_Axisymmetric")]
        Axi2D = AxiSymmetric,
        [LocalizedDescription("Enm_Axisymmetric")]
        AxiSymmetry = AxiSymmetric,
        [LocalizedDescription("Enm_Axisymmetric")]
        Axisymmetry = AxiSymmetric,
        [LocalizedDescription("Enm_Axisymmetric")]
        Axsy = AxiSymmetric,
        [LocalizedDescription("Enm_Axisymmetric")]
        Axial = AxiSymmetric,
        [LocalizedDescription("Enm_Axisymmetric")]
        Axial2D = AxiSymmetric,
        /// <summary>
        /// Two resolves to AxiSymmetric (2), whereas TwoD and D2 further down resolve to DIM2 (6),
        /// so parsing uses the name, not the number in it.
        /// </summary>
        [LocalizedDescription("Enm_Axisymmetric")]
        Two = AxiSymmetric,
        [LocalizedDescription("Enm_3D")]
        _3D = ThreeDimensional,
        [LocalizedDescription("Enm_3D")]
        D3 = ThreeDimensional,
        [LocalizedDescription("Enm_3D")]
        ThreeD = ThreeDimensional,
        [LocalizedDescription("Enm_3D")]
        Three = ThreeDimensional,
        [LocalizedDescription("Enm_3D")]
        ThreeDim = ThreeDimensional,
        [LocalizedDescription("Enm_3D")]
        Threedim = ThreeDimensional,
        [LocalizedDescription("Enm_3D")]
        TriDimensional = ThreeDimensional,
        [LocalizedDescription("Enm_3D")]
        Volume = ThreeDimensional,
        /// <summary>
        /// DIM3 and Dim3 resolve to ThreeDimensional (3) and carry its key, unlike DIM0 to DIM2,
        /// which are separate members.
        /// </summary>
        [LocalizedDescription("Enm_3D")]
        DIM3 = ThreeDimensional,
        [LocalizedDescription("Enm_3D")]
        Dim3 = ThreeDimensional,
        /// <summary>
        /// These aliases have no LocalizedDescription, so a text lookup for values 4 to 6 finds
        /// none whichever name is used; Dim_0 = 4, and Dim1 = Dim_1 = OneD = Oned = 5.
        /// </summary>
        Dim_0 = DIM0,
        Dim1 = DIM1,
        Dim_1 = DIM1,
        OneD = DIM1,
        Oned = DIM1,
        Dim2 = DIM2,
        Dim_2 = DIM2,
        TwoD = DIM2,
        D2 = DIM2,
        [LocalizedDescription("Enm_3D")]
        Spatial = ThreeDimensional
    }
}
