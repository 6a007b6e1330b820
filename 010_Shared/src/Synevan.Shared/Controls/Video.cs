using Newtonsoft.Json;

namespace Synevan.Shared.Controls
{
    /// <summary>
    /// A video of the welcome feed; Key is the title that the welcome window lists.
    /// </summary>
    public class Video
    {
        public string Key { get; set; }
        public string YoutubeId { get; set; }
        public bool Primary { get; set; }
        public string Thumbnail_Primary { get; set; }
        public string Thumbnail_Secondary { get; set; }

        /// <summary>The loaded thumbnails (image sources of the welcome window), not part of the feed.</summary>
        [JsonIgnore]
        public object ImagePrimary { get; set; }
        [JsonIgnore]
        public object ImageSecondary { get; set; }
    }
}
