/*
 * One static cookie store shared by every user of this field.
 */
using System.Net;

namespace CrewConnection.Network
{
    public class UserCookieContainer
    {
        public static CookieContainer CookieContainer = new CookieContainer();
    }
}
