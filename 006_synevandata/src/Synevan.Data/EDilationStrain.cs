namespace Synevan.Data
{
    using Synevan.Localize;

    /// <summary>
    /// Enumeration of mechanisms used for computing dilation.
    /// </summary>
    public enum EDilationStrain
    {
		/// <summary>Total strains.</summary>
        [LocalizedDescription("Enm_Total")]
        Total = 1,

		/// <summary>Plastic strains.</summary>
        [LocalizedDescription("Enm_Plastic")]
        Plastic
    }
}
