/*
 * Describes a parent linked to an attendance entry.
 */
namespace ZenroFen
{
    public class Parent
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Surname { get; set; }
    }
}
