/*
 * Describes one carrier by ID, name, type name and an integer rank.
 */
namespace CrewConnection.Data
{
    public class Carrier
    {
        public long CarrierID { get; set; }
        public string CarrierName { get; set; }
        public string TypeName { get; set; }
        public int Rank { get; set; }
    }
}
