namespace Synevan.Data
{
    /// <summary>
    /// Enumeration of the XML data resources a program loads at start-up.
    /// </summary>
    public enum EXmlResource
    {
        /// <summary>Design approach parameter descriptors.</summary>
        Designapproach,

        /// <summary>Default design approaches (scenarios).</summary>
        Scenario,

        /// <summary>Project parameter descriptors.</summary>
        ProjectSettings,

        /// <summary>Stage parameter descriptors per analysis type.</summary>
        StageSettings,

        /// <summary>Material types with their parameter descriptors.</summary>
        MaterialTypes,

        /// <summary>Default material library.</summary>
        Materials
    }
}
