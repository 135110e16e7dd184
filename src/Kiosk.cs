/*
 * Describes the kiosk that recorded an attendance entry.
 */
namespace ZenroFen
{
    public class Kiosk
    {
        public long Id { get; set; }
        public string Name { get; set; }
    }
}
