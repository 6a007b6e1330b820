namespace Synevan.Shared
{
    /// <summary>
    /// The captions of the message boxes' buttons, in the language of the user interface.
    /// </summary>
    public static class MessageBoxManager
    {
        public static string OK { get; set; } = "OK";
        public static string Cancel { get; set; } = "Cancel";
    }
}
