namespace CrewConnection.Data
{
    /// <summary>Megabytes used, as the server reports them.</summary>
    public class UsageInfo
    {
        public float Used { get; set; }
        public float Total { get; set; }
    }
}
