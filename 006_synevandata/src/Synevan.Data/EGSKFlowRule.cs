namespace Synevan.Data
{
    using Synevan.Localize;
    using Synevan.Shared.Attributes;

    /// <summary>
    /// Enmuration of possible fluid rule types to be used in GSK material.
    /// </summary>
    public enum EGSKFlowRule
    {
		/// <summary>Associated plastic potential.</summary>
        [LocalizedDescription("Enm_Associated")]
        Associated = 1,

		/// <summary>GSK plastic potential.</summary>
        [LocalizedDescription("Enm_GSK")]
        GSK,

		/// <summary>Constant dilation rate plastic potential.</summary>
        [LocalizedDescription("Enm_ConstantDilation")]
        ConstantDilation,
        /// <summary>
        /// Alonso to Nonlinear take 4 to 7; Nonlinear is 4 in EBMFlowRule, so convert between
        /// flow-rule enums by name, not number.
        /// </summary>
        [Hidden] Alonso,
        [Hidden] Arrow,
        [Hidden] Cvasnickza,
        [Hidden] Nonlinear
    }
}
