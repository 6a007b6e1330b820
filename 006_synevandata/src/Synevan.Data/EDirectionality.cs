namespace Synevan.Data
{
    using Synevan.Localize;

    /// <summary>
    /// Enumeration used to identify mechanical behavior of material as Isotropic or Anisotropic.
    /// </summary>
    public enum EDirectionality
    {
        /// <summary>Isotropic material properties.</summary>
        [LocalizedDescription("Enm_Isotropic")]
        Isotropic = 0,
        /// <summary>Anisotropic material properties.</summary>
        [LocalizedDescription("Enm_Anisotropic")]
        Anisotropic = 1
    }
}
