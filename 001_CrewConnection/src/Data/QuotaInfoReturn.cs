namespace CrewConnection.Data
{
    /// <summary>The carrier's quota settings with the free quota used, for the connection page.</summary>
    public class QuotaInfoReturn
    {
        public QuotaCarrier QuotaRem { get; set; }
        public string Freequota { get; set; }
        public float QuotaUsage { get; set; }
    }
}
