namespace CrewConnection.Data
{
    /// <summary>Time quota in seconds; TotalTimeSec -1 means no limit.</summary>
    public class Time
    {
        public int TotalTimeSec { get; set; }
        public float SpentTimeSec { get; set; }
    }
}
