namespace Synevan.Data
{
    using Synevan.Localize;

    /// <summary>
    /// Enumeration used to identify load type.
    /// </summary>
    public enum ELoadType
    {
		/// <summary>Point load.</summary>
        [LocalizedDescription("Enm_Concentrated")]
        Concentrated = 0,

		/// <summary>Line load acting on boundaries.</summary>
        [LocalizedDescription("Enm_Line")]
        Line = 1,

		/// <summary>Distributed load acting on boundaries.</summary>
        [LocalizedDescription("Enm_Distributed")]
        Distributed = 2,

        /// <summary>Body load acting on solid elements.</summary>
        [LocalizedDescription("Enm_Body")]
        Body = 3,

		/// <summary>Self-weight of elements in the used geometry.</summary>
        [LocalizedDescription("Enm_Gravity")]
        Gravity = 4,

		/// <summary>Hydraulic effect in terms of pore pressures.</summary>
        [LocalizedDescription("Enm_Flow")]
        Flow = 5,

		/// <summary>Prescribed displacements.</summary>
        [LocalizedDescription("Enm_Displacement")]
        Displacement = 6,
        /// <summary>
        /// These take 7 through 11. _Distributed is 11, a value of its own, distinct from
        /// Distributed and DistributedLoad, which are both 2.
        /// </summary>
        FixedExcessPressure,
        Prestress,
        SolidLoad,
        Support,
        _Distributed,
        /// <summary>
        /// ConcentratedLoad is 0 and DistributedLoad is 2. They are aliases of Concentrated and
        /// Distributed and carry the same description.
        /// </summary>
        [LocalizedDescription("Enm_Concentrated")]
        ConcentratedLoad = Concentrated,
        [LocalizedDescription("Enm_Distributed")]
        DistributedLoad = Distributed
    }
}
