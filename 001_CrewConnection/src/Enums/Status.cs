namespace CrewConnection.Enums
{
    /// <summary>A device login's state, as the flags in DeviceInfo.StatusValues name them.</summary>
    public enum Status
    {
        LoggedOn,
        ManualLogout,
        MBQuotaExceeded,
        MBQuotaExceededTime,
        RemoteLogout,
        LoggedOff
    }
}
