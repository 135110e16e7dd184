/*
 * Records one personnel member's attendance entry, with its time and an Action flag.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZenroFen
{
    public sealed class PersonnelAttendance
    {
        public long Id { get; set; }
        public long PersonnelId { get; set; }
        public string Name { get; set; }
        public string Surname { get; set; }
        public DateTime CreatedDate { get; set; }
        public bool Action { get; set; }

        /// <summary>
        /// Starts empty here, unlike the "Synchronized" default in AbsencesStudent.
        /// </summary>
        public string SyncStatus { get; set; } = "";
    }
}
