/*
 * Describes a student linked to an attendance entry.
 */
namespace ZenroFen
{
    public class Student
    {
        public long Id { get; set; }
        public long ClassroomId { get; set; }
        public string Name { get; set; }
        public string Surname { get; set; }
    }
}
