/*
 * Pairs the user's details with their current login details.
 */
namespace CrewConnection.Data
{
    public class IsSomeoneLoggedIn
    {
        public UserInfo UserInfo { get; set; }
        public LoginInfo LoginInfo { get; set; }
    }
}
