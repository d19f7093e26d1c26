/*
 * Webmail access reply with an access flag and an exception code.
 */
namespace CrewConnection.Models
{
    public class WebmailHasAccess
    {
        /// <summary>
        /// True for any other value, including null; false only for these five exact,
        /// case-sensitive codes.
        /// </summary>
        public bool CanGetAccess => Exception != "SYSTEM_INVALID_USER" && Exception != "NO_USERACCESS" && Exception != "VES_NO_IMAP" && Exception != "VUG_NO_IMAP" && Exception != "WRONG_SHIP";

        public string Exception { get; set; }
        public bool Access { get; set; }
    }
}
