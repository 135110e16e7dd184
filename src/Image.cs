/*
 * Names the picture file stored with an attendance entry.
 */
namespace ZenroFen
{
    public class Image
    {
        public long Id { get; set; }
        public string Path { get; set; }
    }
}
