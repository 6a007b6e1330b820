namespace Synevan.Data
{
    /// <summary>
    /// Enumeration of the changes of the stage list notified to listeners.
    /// </summary>
    public enum EStageChangedEvent
    {
        /// <summary>A stage was added.</summary>
        Added,

        /// <summary>A stage was removed.</summary>
        Removed,

        /// <summary>The current stage was switched from another stage.</summary>
        Switched
    }
}
