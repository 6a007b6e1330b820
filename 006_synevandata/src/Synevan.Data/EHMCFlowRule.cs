namespace Synevan.Data
{
    using Synevan.Localize;
    using Synevan.Shared.Attributes;

    /// <summary>
    /// Enmuration of possible fluid rule types to be used in HMC material.
    /// </summary>
    public enum EHMCFlowRule
    {
		/// <summary>Taylor plastic potential.</summary>
        [LocalizedDescription("Enm_Taylor")]
        Taylor = 1,

		/// <summary>Constant dilation rate plastic potential.</summary>
        [LocalizedDescription("Enm_ConstantDilation")]
        ConstantDilation,
        /// <summary>
        /// Linear, MCDilationCone and Cvasnickza take 3 to 5. ConstantDilation is 2 here but 3 in
        /// EGSKFlowRule.
        /// </summary>
        [Hidden] Linear,
        [Hidden] MCDilationCone,
        [Hidden] Cvasnickza
    }
}
