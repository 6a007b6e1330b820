/*
 * Lists the analysis kinds as an int-backed enum whose values follow declaration order from Mesh =
 * 0. Only the first ten members, Mesh through Feasibility, carry attributes. Each of them has a
 * display text, which is a localization key for nine of them and a fixed Description string for
 * Feasibility. Each also has an EFromStage value that says how the setting is seeded when a stage
 * is created, plus the application names it belongs to, and seven of them have a HasSafety marker.
 * Members from Seepage onward carry no attributes, and the last five names are aliases that share
 * an earlier member's value.
 */
namespace Synevan.Data
{
    using Synevan.Localize;
    using Synevan.Shared;
    using Synevan.Shared.Attributes;

    /// <summary>
    /// Enumeration of all possible analysis types.
    /// </summary>
    public enum EAnalysisType
    {
		/// <summary>Input analysis.</summary>
        [LocalizedDescription("Enm_Mesh")]
        [FromStage(EFromStage.Source)]
        [Application("WelviRel", "SynevanG3")]
        Mesh,

		/// <summary>Groundwater flow analysis.</summary>
        [LocalizedDescription("Enm_Seepage")]
        [FromStage(EFromStage.User)]
        [Application("WelviRel")]
        Flow,

		/// <summary>Initial stress analysis.</summary>
        [LocalizedDescription("Enm_InitialStress")]
        [FromStage(EFromStage.Source)]
        [HasSafety]
        [Application("WelviRel", "SynevanG3")]
        K0,

		/// <summary>Elastic analysis.</summary>
        [LocalizedDescription("Enm_Elastic")]
        [FromStage(EFromStage.Both)]
        [Application("WelviRel", "SynevanG3")]
        Elastic,

		/// <summary>Limit analysis.</summary>
        [LocalizedDescription("Enm_LimitAnalysis")]
        [FromStage(EFromStage.User)]
        [HasSafety]
        [Application("WelviRel", "SynevanG3")]
        LimitAnalysis,

		/// <summary>Strength reduction analysis.</summary>
        [LocalizedDescription("Enm_StrengthReduction")]
        [FromStage(EFromStage.User)]
        [HasSafety]
        [Application("WelviRel", "SynevanG3")]
        StrengthReduction,

		/// <summary>Elastic-plastic analysis.</summary>
        [LocalizedDescription("Enm_Elastoplastic")]
        [FromStage(EFromStage.Both)]
        [Application("WelviRel", "SynevanG3")]
        [HasSafety]
        Elastoplastic,

		/// <summary>Follow-up elastic-plastic analysis.</summary>
        [LocalizedDescription("Enm_MultiplierElastoplastic")]
        [FromStage(EFromStage.User)]
        [Application("WelviRel")]
        [HasSafety]
        MultiplierElastoplastic,

		/// <summary>Consolidation analysis.</summary>
        [LocalizedDescription("Enm_Consolidation")]
        [FromStage(EFromStage.Both)]
        [Application("WelviRel")]
        [HasSafety]
        Consolidation,

		/// <summary>Feasibility analysis.</summary>
        [System.ComponentModel.Description("Feasibility")]
        [FromStage(EFromStage.User)]
        [Application("SynevanG3")]
        [HasSafety]
        Feasibility,
        /// <summary>
        /// Seepage is 10 because it follows Feasibility = 9 with no explicit number, and each later
        /// member adds one. Inserting or removing a member above therefore shifts every value after
        /// it, which matters wherever these values are stored as numbers. With no attributes, code
        /// that reads the display text, stage mode, application list or safety marker finds none
        /// for this member or any below it.
        /// </summary>
        Seepage,
        Degradation,
        Displacement,
        Dynamic,
        Static,
        /// <summary>
        /// ConsolidationAnalysis has its own value (15), separate from Consolidation (8), so the
        /// two names are not interchangeable.
        /// </summary>
        ConsolidationAnalysis,
        Deformation,
        LimitEquilibrium,
        ArcLength,
        ArcLengthTimeDependent,
        Biot,
        BiotSimplified,
        BurnOutSolid,
        CAVL,
        Capacity,
        ChiToC,
        ConsolidationAcceleration,
        ConsolidationSolid,
        ConsolidationVelocity,
        ConstMesh,
        Coupled,
        Creep,
        Drained,
        DynamicAnalysis,
        DynamicAnalysis2D,
        DynamicFlow,
        ElastoplasticPore,
        ElastoplasticPoreBlocked,
        EquilibriumSolid,
        Explicit,
        FEBeamConsolidation,
        FEConsolidation,
        FEFlow,
        FEK0CoupledConsolidation,
        FEStressBeam,
        FEStressConsolidation,
        FEStressDeformation,
        FEStressElastic,
        FiniteDifference,
        Footing,
        FourPointLoad,
        FullFlowPore,
        GPPOpt,
        GPPOptD,
        GenStressWaveEquation,
        GenericAnalysis,
        GradedMesh,
        Gravity,
        GravityGeostatic,
        GravityK0,
        GroundwaterHeatTransfer,
        IWP,
        Inilt4,
        Initial,
        InitialStress,
        K0Procedure,
        Kinematic,
        KrylovSubspaceIteration,
        Limit,
        LoadStepping,
        LowerBound,
        MEP,
        MohrCoulombMST,
        MultiplierAnalysis2D,
        NoAnalysis,
        None,
        P1234,
        P12345,
        PMP,
        PMPErosion,
        Phased,
        PlasticCollapse,
        PlasticTimeDependent,
        PoreInitialization,
        PoreWaterSolid,
        Quick,
        RHSLHS,
        ResourceProduction,
        SRF,
        SRM,
        SRM2D,
        SRM3D,
        SRSM,
        Safety,
        ScooperC_LW1,
        ScooperC_LW1_LoadingAtEdge,
        ScooperC_LW2,
        ScooperCutAndCarryAtTool,
        ScooperS1_LW2,
        SeepageVisualization,
        SetActive,
        SetActiveElas,
        SetActiveNoConv,
        ShearReduction,
        SinglePhaseSeepage,
        SlopeStability,
        Staged,
        StagedConsolidation,
        StagedStrengthReductionAS,
        StartFromCycStage,
        StartFromPrevious,
        StartFromZero,
        StrengthReductionAP,
        StressRedistribution,
        Structural,
        SubMesh,
        ThirdOrder,
        ThreePointLoad,
        Uncoupled,
        Undefined,
        Undrained,
        UndrainedStrengthSolid,
        UpperBound,
        Water,
        WaveEquationDynamics,
        WaveEquationLatticeBoltzman,
        /// <summary>
        /// Each alias here takes the value of its target, e.g. Dynamics = Dynamic = 13 and Staging
        /// = Staged = 106. Enum.Parse on an alias name gives the base value, but Enum.ToString on
        /// that value may return either name, because .NET does not say which of several names it
        /// picks.
        /// </summary>
        Dynamics = Dynamic,
        SeepageAnalysis = Seepage,
        SlopeStabilityAnalysis = SlopeStability,
        StagedAnalysis = Staged,
        Staging = Staged
    }
}
