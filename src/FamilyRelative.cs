/*
 * Describes a family relative who picks a student up, with the relation to the student.
 */
namespace ZenroFen
{
    public class FamilyRelative
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Surname { get; set; }
        public string Type { get; set; }
    }
}
