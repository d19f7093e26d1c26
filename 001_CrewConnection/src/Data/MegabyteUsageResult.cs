/*
 * Megabyte usage for a carrier; CarrierId may be null.
 */
namespace CrewConnection.Data
{
    public class MegabyteUsageResult
    {
        public float? CarrierId { get; set; }

        public UsageInfo UsageInfo { get; set; }
    }
}
