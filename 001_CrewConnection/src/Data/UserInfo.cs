/*
 * Holds a user's display name and email, as GetUserInfoAsync returns them.
 */
namespace CrewConnection.Data
{
    public class UserInfo
    {
        public string DisplayName { get; set; }
        public string Email { get; set; }
    }
}
