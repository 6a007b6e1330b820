namespace Synevan.Data
{
    using Synevan.Localize;
    /// <summary>
    /// Enumeration used for strength anisotropy.
    /// </summary>	
    public enum EStrengthAnisotropy
    {
        /// <summary>Anisotropic Cassagrande curve material property.</summary>
        [LocalizedDescription("Enm_Cassagrande")]
        Cassagrande = 0,
        /// <summary> Anisotropic linear type of material.</summary>
        [LocalizedDescription("Enm_Linear")]
        Linear = 1,
        /// <summary>Anisotropic user-defined material property.</summary>
        [LocalizedDescription("Enm_User")]
        User = 2
    }
}
