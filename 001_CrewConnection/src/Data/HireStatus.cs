/*
 * Hire status as an integer code with a long-valued from and to date.
 */
namespace CrewConnection.Data
{
    public class HireStatus
    {
        public int Status { get; set; }
        public long FromDate { get; set; }
        public long ToDate { get; set; }
    }
}
