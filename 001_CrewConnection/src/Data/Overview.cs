/*
 * Account-wide settings covering quota currency and purchase limit, logout on browser close, which
 * quota kinds are enabled, and the device limit.
 */
namespace CrewConnection.Data
{
    public class Overview
    {
        public string QuotaCurrency { get; set; }

        public string MaxQuotaPurchase { get; set; }

        public bool LogoutOnBrowserWindowClose { get; set; }

        public bool MBQuotaEnabled { get; set; }

        public bool TimeQuotaEnabled { get; set; }

        public int MaxNumberOfDevices { get; set; }
    }
}
