namespace Synevan.Data
{
    using Synevan.Localize;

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
        Flux,
        Vertical_HG,
        FluxSource,
        StaticHead,
        ZeroExcessHead,
        Wetted,
        ChargeBC,
        FluidFlow,
        ResidualFluidFlow,
        ResidualStructureFlux,
        Min,
        SinkCircle,
        Q = Flux,
        infiltration = Flux,
        [AssociatedColor("FlowBCFixedHead", 0.5)]
        [LocalizedDescription("Enm_FixedHead", "96~")]
        Head = FixedHead,
        [AssociatedColor("FlowBCFixedHead", 0.5)]
        [LocalizedDescription("Enm_FixedHead", "96~")]
        fixedHead = FixedHead,
        [AssociatedColor("FlowBCFixedHead", 0.5)]
        [LocalizedDescription("Enm_FixedHead", "96~")]
        Piezometric = FixedHead,
        [AssociatedColor("FlowBCFixedPressure", 0.5)]
        [LocalizedDescription("Enm_FixedPressure", "95~")]
        Pressure = FixedPressure,
        [AssociatedColor("FlowBCNoFlow", 1.0)]
        [LocalizedDescription("Enm_NoFlow", "82~")]
        Impermeable = NoFlow,
        [AssociatedColor("FlowBCNoFlow", 1.0)]
        [LocalizedDescription("Enm_NoFlow", "82~")]
        Impervious = NoFlow,
        [AssociatedColor("FlowBCSeepageFace", 0.8)]
        [LocalizedDescription("Enm_SeepageFace", "83~")]
        SeepageFaceBC = SeepageFace,
        [AssociatedColor("FlowBCSeepageFace", 0.8)]
        [LocalizedDescription("Enm_SeepageFace", "83~")]
        seepage = SeepageFace
    }
}
