/*
 * Update-mode enumeration with three described choices starting at 1, followed by hidden members.
 */
using Synevan.Localize;
using Synevan.Shared.Attributes;

namespace Synevan.Data
{
    public enum EUpdateOption
	{
        [LocalizedDescription("Enm_Default", "")]
        Default = 1,
        [LocalizedDescription("Enm_Auto", "")]
        Auto = 2,
        [LocalizedDescription("Enm_User", "")]
        User = 3,
        /// <summary>
        /// These take 4, 5 and 6 by continuing after User = 3.
        /// </summary>
        [Hidden] UpdateFlow,
        [Hidden] UpdateStress,
        [Hidden] WriteAgain
    }
}
