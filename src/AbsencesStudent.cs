/*
 * Describes one student attendance entry, with the parent involved and an Action flag. Properties
 * marked NotMapped, such as the linked Student, Parent, Kiosk and Image objects, are left out of
 * database mapping.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZenroFen
{
    public class AbsencesStudent
    {
        /// <summary>
        /// LocalId is the primary key, kept apart from Id.
        /// </summary>
        [Key]
        public long LocalId { get; set; }
        public long Id { get; set; }
        public DateTime CreatedDate { get; set; }

        [NotMapped]
        public long SchoolId { get; set; }
        public long StudentId { get; set; }
        public long ClassroomId { get; set; }
        public string Name { get; set; }
        public string Surname { get; set; }

        [NotMapped]
        public Student Student { get; set; }

        public long ParentId { get; set; }
        public string ParentName { get; set; }
        public string ParentSurname { get; set; }
        public string ParentType { get; set; }
        public bool Action { get; set; }
        public string Explanation { get; set; }

        [NotMapped]
        public Parent Parent { get; set; }

        [NotMapped]
        public FamilyRelative FamilyRelative { get; set; }

        [NotMapped]
        public Kiosk Kiosk { get; set; }

        [NotMapped]
        public Image Image { get; set; }

        /// <summary>
        /// Not stored, so every loaded or new instance starts as "Synchronized".
        /// </summary>
        [NotMapped]
        public string SyncStatus { get; set; } = "Synchronized";
    }
}
