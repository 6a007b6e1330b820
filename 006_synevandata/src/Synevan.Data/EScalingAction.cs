namespace Synevan.Data
{
    using Synevan.Localize;

    /// <summary>
    /// Enumeration of possibilities of scaling actions.
    /// </summary>
    public enum EScalingAction
    {
		/// <summary>Scaling to be applied.</summary>
        [LocalizedDescription("Enm_Scale")]
        Scale = 0,

		/// <summary>Unscaling to be applied.</summary>
        [LocalizedDescription("Enm_Unscale")]
        Unscale = 1,
        /// <summary>
        /// StoreUnscaled takes value 2 and has no description.
        /// </summary>
        StoreUnscaled,
        /// <summary>
        /// Descale shares 1 with Unscale, and Multiply and ToAnalysisModel share 0 with Scale.
        /// </summary>
        [LocalizedDescription("Enm_Unscale")]
        Descale = Unscale,
        [LocalizedDescription("Enm_Scale")]
        Multiply = Scale,
        [LocalizedDescription("Enm_Scale")]
        ToAnalysisModel = Scale
    }
}
