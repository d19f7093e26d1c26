/*
 * Quota terms per carrier: free allowance, period name, top-up price, and whether top-ups are
 * allowed.
 */
namespace CrewConnection.Data
{
    public class QuotaCarrier
    {
        public float CarrierId { get; set; }
        public float FreeQuota { get; set; }
        public string PeriodName { get; set; }
        public float TopUpPrice { get; set; }
        public bool TopUpAllowed { get; set; }
    }
}
