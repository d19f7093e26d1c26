using System.Net;
using System.Net.Http;

namespace CrewConnection.Services.SingleInstanceHttpClient
{
    /// <summary>
    /// One handler, with one cookie container, for every request the app sends; the webmail
    /// session cookies are copied from it.
    /// </summary>
    public class HttpClientService
    {
        public HttpClientHandler Handler { get; } = new HttpClientHandler { CookieContainer = new CookieContainer(), UseCookies = true };

        public HttpClient Client { get; private set; }

        public HttpClientService()
        {
            CreateNewHttpClient();
        }

        /// <summary>A fresh client on the same handler, so the cookies are kept.</summary>
        public HttpClient CreateNewHttpClient()
        {
            Client = new HttpClient(Handler, false);
            return Client;
        }
    }
}
