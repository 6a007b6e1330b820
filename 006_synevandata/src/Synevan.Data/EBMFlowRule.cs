namespace Synevan.Data
{
    using Synevan.Localize;
    using Synevan.Shared.Attributes;

    /// <summary>
    /// Enmuration of possible fluid rule types to be used in Blatz and Monroy material.
    /// </summary>
    public enum EBMFlowRule
    {
		/// <summary>Associated plastic potential.</summary>
        [LocalizedDescription("Enm_Associated")]
        Associated = 1,

		/// <summary>Bolton plastic potential.</summary>
        [LocalizedDescription("Enm_Bolton")]
        Bolton,

		/// <summary>Constant dilation rate plastic potential.</summary>
        [LocalizedDescription("Enm_ConstantDilation")]
        ConstantDilation,
        /// <summary>
        /// These continue the count: Nonlinear 4, Fast_Eddy 5, Cvasnickza 6. Inserting a member
        /// above shifts every later number.
        /// </summary>
        [Hidden] Nonlinear,
        [Hidden] Fast_Eddy,
        [Hidden] Cvasnickza
    }
}
