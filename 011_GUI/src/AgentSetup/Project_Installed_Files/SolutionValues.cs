namespace Sp.Agent
{
    /// <summary>
    /// Contains values that are set by End User Agent Build Workbench in the Product Settings
    /// </summary>
    static class SpProduct
    {
        /// <summary>
        /// The vendor (aka product supplier) name
        /// </summary>
        public const string Vendor =
            "synevanCE";

        /// <summary>
        /// The name of the product shown to the user
        /// </summary>
        public const string Name =
            "WelviRel";

        /// <summary>
        /// The release version of the product is used to perform upgrades
        /// </summary>
        public const string Version =
            "1.0";
    }
}
