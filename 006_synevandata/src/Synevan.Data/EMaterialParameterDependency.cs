namespace Synevan.Data
{
    using Synevan.Localize;

    /// <summary>
    /// Enumeration of interpolation types of material model parameters.
    /// </summary>
    public enum EMaterialParameterDependency
    {
        /// <summary>Space dimension denpendent parameter.</summary>
        [LocalizedDescription("Enm_Space")]
        Space = 0,

        /// <summary>Time dimension depenedent parameter.</summary>
        [LocalizedDescription("Enm_Time")]
        Time = 1,

        /// <summary>Pressure depenedent parameter.</summary>
        [LocalizedDescription("Enm_Pressure")]
        Pressure = 2,

        /// <summary>Random material parameter.</summary>
		[LocalizedDescription("Enm_Random")]
        Random = 3,
        /// <summary>
        /// Value through None are all 0, equal to Space, and have no description attribute of their
        /// own.
        /// </summary>
        Value = Space,
        Constant = Space,
        Depth = Space,
        EDT = Space,
        Global = Space,
        Null = Space,
        None = Space,
        /// <summary>
        /// Intensity, Project and RandomLocation are all 3, equal to Random.
        /// </summary>
        Intensity = Random,
        Project = Random,
        RandomLocation = Random
    }
}
