namespace Synevan.Licensing
{
    /// <summary>
    /// Whether the licence is to be released when the project closes (then closing cannot be cancelled).
    /// </summary>
    public static class LicenseEjectScope
    {
        /// <summary>False unless set.</summary>
        public static bool On { get; set; }
    }
}
