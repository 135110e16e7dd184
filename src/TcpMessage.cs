/*
 * One message from the kiosk: its kind, this computer's access, the latest card scan and the
 * day's attendance, the school with its classrooms, and the picture and sound bytes of the scan.
 */
using System.Collections.Generic;

namespace ZenroFen
{
    public class TcpMessage
    {
        public string Message { get; set; }
        public ComputerAccess Access { get; set; }
        public AbsencesStudent LastAbsences { get; set; }
        public List<AbsencesStudent> AllAbsences { get; set; }
        public List<PersonnelAttendance> AllPersonnel { get; set; }
        public School School { get; set; }
        public byte[] StudentImage { get; set; }
        public byte[] ParentImage { get; set; }
        public byte[] CameraImage { get; set; }
        public byte[] NameSound { get; set; }
        public byte[] SurnameSound { get; set; }
    }
}
