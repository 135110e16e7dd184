/*
 * Describes a school and the classrooms the kiosk sends with it.
 */
using System.Collections.Generic;

namespace ZenroFen
{
    public class School
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public List<ClassRoom> ClassRoom { get; set; }
    }
}
