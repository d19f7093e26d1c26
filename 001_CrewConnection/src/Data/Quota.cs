/*
 * A carrier's user balance and amounts used from free and purchased quota.
 */
namespace CrewConnection.Data
{
    public class Quota
    {
        public float CarrierId { get; set; }
        public float UserBalance { get; set; }
        public float FreeQuotaUsed { get; set; }
        public float PurchasedUsed { get; set; }
    }
}
