using System.Collections.Generic;

namespace Synevan.App
{
    /// <summary>
    /// The application's settings kept per user: the recent files and the screen (drawing) settings.
    /// </summary>
    public interface ISynevanAppSettings
    {
        IList<string> RecentFiles { get; }
        SynevanCustomSettings ScreenSettings { get; }
        /// <summary>
        /// Stores the recent files and screen settings for the next run.
        /// </summary>
        void Save();
    }
}
