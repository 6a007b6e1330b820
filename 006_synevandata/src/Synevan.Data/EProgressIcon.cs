namespace Synevan.Data
{
    /// <summary>
    /// Device status report options.
    /// </summary>
    public enum EProgressIcon
    {
        /// <summary>As last option.</summary>
        Verbose = 0,

        /// <summary>As first option.</summary>
        Information = 1,

        /// <summary>As second option.</summary>
        Warning = 2,

        /// <summary>As third option.</summary>
        Error = 3,
        /// <summary>
        /// FatalError is 4; Invalid equals Error (3) and None equals Verbose (0).
        /// </summary>
        FatalError,
        Invalid = Error,
        None = Verbose
    }
}
