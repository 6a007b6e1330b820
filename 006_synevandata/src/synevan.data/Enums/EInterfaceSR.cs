namespace Synevan.Data
{
    using Synevan.Localize;

    /// <summary>
    /// Enumeration of possible strenght properties of interface elements to be reduced.
    /// </summary>
    public enum EInterfaceSR
    {
		/// <summary>Cohesion and friction.</summary>
        [LocalizedDescription("Enm_c_Phi")]
        Phi = 0,

		/// <summary>Cohesion and tangent of friction.</summary>
        [LocalizedDescription("Enm_c_tanPhi")]
        TanPhi,
        Strength,
        ConstantProportion = Phi,
        ConstantTangent = TanPhi
    }
}
