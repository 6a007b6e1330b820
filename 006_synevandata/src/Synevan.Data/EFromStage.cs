namespace Synevan.Data
{
    /// <summary>
    /// Enumeration used to mark whether the attribute is initialized when a stage is created.
    /// </summary>
    public enum EFromStage
    {
        /// <summary>None init.</summary>
        None = 0,

        /// <summary>Init from Source when created.</summary>
        Source = 1,

        /// <summary>Init from User when created.</summary>
        User = 2,

        /// <summary>Init from Source and User when created.</summary>
        Both = 3
    }
}
