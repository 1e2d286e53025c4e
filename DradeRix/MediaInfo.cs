/*
 * Mutable holder for a track's artist, title and album strings.
 */
namespace DradeRix
{
    public class MediaInfo
    {
        public string Artist { get; set; }
        public string Title { get; set; }
        public string Album { get; set; }
    }
}
