namespace Synevan.Data
{
    using Synevan.Localize;

    /// <summary>
    /// Enumeration used in Design Approach.
    /// </summary>
    public enum EDAType
    {        
		/// <summary>The analysis step is based on load management, SLS or ULS.</summary>
        [LocalizedDescription("Enm_Load")]
        Load = 0,

        /// <summary>The analysis step is based on material management. SLS only.</summary>
        [LocalizedDescription("Enm_Material")]
        Material = 1,

        /// <summary>The analysis step is based on weight management. SLS only.</summary>
        [LocalizedDescription("Enm_Weight")]
        Weight = 2,
        /// <summary>
        /// I, Nodal, Surcharge and Wall take 3 to 6 and carry no description.
        /// </summary>
        I,
        Nodal,
        Surcharge,
        Wall,
        /// <summary>
        /// Aliases reuse 0, 1 or 2 and repeat the target's description; Constant, Conditional and
        /// StrReduc all equal Material (1).
        /// </summary>
        [LocalizedDescription("Enm_Load")]
        P = Load,
        [LocalizedDescription("Enm_Material")]
        M = Material,
        [LocalizedDescription("Enm_Weight")]
        Body = Weight,
        [LocalizedDescription("Enm_Material")]
        Constant = Material,
        [LocalizedDescription("Enm_Material")]
        Conditional = Material,
        [LocalizedDescription("Enm_Material")]
        StrReduc = Material
    }
}
