/*
 * Describes a classroom with its school, name and two personnel ids. The Students list is not
 * mapped to the database and stays null unless it is set.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZenroFen
{
    public class ClassRoom
    {
        [Key]              // <-- PRIMARY KEY
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)] // <-- Auto-Increment
        public long LocalId { get; set; }
        /// <summary>
        /// Id is a separate field from the generated LocalId key.
        /// </summary>
        public long Id { get; set; }
        public School School { get; set; }
        public string Name { get; set; }
        public long PersonelId1 { get; set; }

        public long PersonelId2 { get; set; }

        [NotMapped]
        public List<Student> Students { get; set; }
    }
}
