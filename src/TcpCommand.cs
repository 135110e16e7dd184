/*
 * One command from this computer to the kiosk, such as a rename with the revision it is based on.
 */
namespace ZenroFen
{
    public class TcpCommand
    {
        public string Message { get; set; }
        public string DisplayName { get; set; }
        public long Revision { get; set; }
    }
}
