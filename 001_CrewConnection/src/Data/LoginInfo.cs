/*
 * Login details with timing fields kept as strings and a Status enum value.
 */
using CrewConnection.Enums;

namespace CrewConnection.Data
{
    public class LoginInfo
    {
        public string Id { get; set; }
        public string LogonTime { get; set; }
        public string LoggedOutTime { get; set; }
        public string RemainingTimeSec { get; set; }
        public Status Status { get; set; }
    }
}
