namespace Synevan.Data
{
    using Synevan.Localize;
    using Synevan.Shared.Attributes;

    /// <summary>
    /// Lists the Terzaghi and Bishop options for interpretation of constitutive stress in definition of soil material.
    /// </summary>
    public enum EEffectiveStress
    {
		/// <summary>Terzaghi definition.</summary>
        [LocalizedDescription("Enm_Terzaghi")]
        Terzaghi = 1,

		/// <summary>Bishop definition.</summary>
        [LocalizedDescription("Enm_Bishop")]
        Bishop,
        /// <summary>
        /// AverageAlphaDensity and DensitySaturation take 3 and 4; no member is 0, the default
        /// value.
        /// </summary>
        [Hidden] AverageAlphaDensity,
        [Hidden] DensitySaturation
    }
}
