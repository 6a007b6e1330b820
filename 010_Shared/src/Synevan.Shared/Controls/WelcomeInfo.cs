namespace Synevan.Shared.Controls
{
    /// <summary>
    /// The welcome feed as it was last read, with the Last-Modified time the server gave.
    /// </summary>
    public class WelcomeInfo
    {
        public Video[] Videos { get; set; }
        public string LastModified { get; set; }
    }
}
