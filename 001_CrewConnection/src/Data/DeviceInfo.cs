/*
 * Shapes a device's login record with a nested set of status flags. DeviceInfo carries the
 * identifiers and timings, and StatusValues holds independent booleans, so nothing stops several
 * flags being true at once.
 */
namespace CrewConnection.Data
{
    public class DeviceInfo
    {
        public int id { get; set; }
        public string ipAdress { get; set; }
        public int logonTime { get; set; }
        public int remainingTimeSec { get; set; }
        public int LoggedOutTime { get; set; }
        public StatusValues status { get; set; }
    }
    public class StatusValues
    {
        public bool loggedOn { get; set; }
        public bool manualLogout { get; set; }
        public bool mbQuotaExceeded { get; set; }
        public bool mbQuotaExceededTime { get; set; }
        public bool remoteLogout { get; set; }
        public bool loggedOff { get; set; }
    }
}
