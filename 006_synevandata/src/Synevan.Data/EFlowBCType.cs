/*
 * Lists the flow boundary-condition kinds. The four visible ones, NoFlow = 0 to FixedHead = 3,
 * each carry a color key with a number and a localization key with a second string. Hidden members
 * follow from Flux = 4 to SinkCircle = 15 without those attributes. The hidden aliases of the four
 * visible values repeat their target's exact attribute arguments, so whichever name a value
 * resolves to gives the same color and text.
 */
namespace Synevan.Data
{
    using Synevan.Localize;
    using Synevan.Shared.Attributes;

    /// <summary>
    /// Enumerations of FlowBC sub types.
    /// </summary>
    /// <remarks>
    /// AssociatedColorAttribute is used for coloring of each sub type.
    /// </remarks>
    public enum EFlowBCType 
    {
        /// <summary>No flow boundary condition.</summary>
        [AssociatedColor("FlowBCNoFlow", 1.0)]
        [LocalizedDescription("Enm_NoFlow", "82~")]
        NoFlow,

        /// <summary>Seepage face boundary condition.</summary>
        [AssociatedColor("FlowBCSeepageFace", 0.8)]
        [LocalizedDescription("Enm_SeepageFace", "83~")]
        SeepageFace,

        /// <summary>Fixed pressure boundary condition.</summary>
        [AssociatedColor("FlowBCFixedPressure", 0.5)]
        [LocalizedDescription("Enm_FixedPressure", "95~")]
        FixedPressure,

        /// <summary>Fixed hydraulic head boundary condition.</summary>
        [AssociatedColor("FlowBCFixedHead", 0.5)]
        [LocalizedDescription("Enm_FixedHead", "96~")]
        FixedHead,
        /// <summary>
        /// Flux is 4 because it follows FixedHead = 3; Q and infiltration below alias it and, like
        /// it, carry no color or description.
        /// </summary>
        [Hidden] Flux,
        [Hidden] Vertical_HG,
        [Hidden] FluxSource,
        [Hidden] StaticHead,
        [Hidden] ZeroExcessHead,
        [Hidden] Wetted,
        [Hidden] ChargeBC,
        [Hidden] FluidFlow,
        [Hidden] ResidualFluidFlow,
        [Hidden] ResidualStructureFlux,
        [Hidden] Min,
        [Hidden] SinkCircle,
        [Hidden] Q = Flux,
        [Hidden] infiltration = Flux,
        /// <summary>
        /// Head, fixedHead and Piezometric all resolve to FixedHead (3); since Enum.Parse is
        /// case-sensitive unless told to ignore case, the text fixedHead parses only through its
        /// own alias.
        /// </summary>
        [AssociatedColor("FlowBCFixedHead", 0.5)]
        [LocalizedDescription("Enm_FixedHead", "96~")]
        [Hidden] Head = FixedHead,
        [AssociatedColor("FlowBCFixedHead", 0.5)]
        [LocalizedDescription("Enm_FixedHead", "96~")]
        [Hidden] fixedHead = FixedHead,
        [AssociatedColor("FlowBCFixedHead", 0.5)]
        [LocalizedDescription("Enm_FixedHead", "96~")]
        [Hidden] Piezometric = FixedHead,
        [AssociatedColor("FlowBCFixedPressure", 0.5)]
        [LocalizedDescription("Enm_FixedPressure", "95~")]
        [Hidden] Pressure = FixedPressure,
        [AssociatedColor("FlowBCNoFlow", 1.0)]
        [LocalizedDescription("Enm_NoFlow", "82~")]
        [Hidden] Impermeable = NoFlow,
        [AssociatedColor("FlowBCNoFlow", 1.0)]
        [LocalizedDescription("Enm_NoFlow", "82~")]
        [Hidden] Impervious = NoFlow,
        [AssociatedColor("FlowBCSeepageFace", 0.8)]
        [LocalizedDescription("Enm_SeepageFace", "83~")]
        [Hidden] SeepageFaceBC = SeepageFace,
        [AssociatedColor("FlowBCSeepageFace", 0.8)]
        [LocalizedDescription("Enm_SeepageFace", "83~")]
        [Hidden] seepage = SeepageFace
    }
}
