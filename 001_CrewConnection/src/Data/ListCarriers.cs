/*
 * Carrier list together with a separately stated count that nothing checks against the array.
 */
namespace CrewConnection.Data
{
    public class ListCarriers
    {
        public int NumberOfCarriers { get; set; }
        public Carrier[] Carriers { get; set; }
    }
}
