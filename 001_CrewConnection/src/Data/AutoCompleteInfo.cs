/*
 * Data holder pairing an email with a name; its string form is the email.
 */
namespace CrewConnection.Data
{
    public class AutoCompleteInfo
    {
        public string Email { get; set; }
        public string Name { get; set; }

        public override string ToString() => Email;
    }
}
