namespace Synevan.App
{
    /// <summary>
    /// Context of the running program.
    /// </summary>
    public partial class SynevanAppContext
    {
        /// <summary>Gets or sets the name of the running program; each program sets it at start-up.</summary>
        public static string AppName { get; set; }

        /// <summary>Gets the name of the program shown to the user.</summary>
        public static string AppDisplayName
        {
            // This is null until the program sets AppName.
            get { return AppName; }
        }
    }
}
