/*
 * Talks to a server's web API. Most calls build a form body of the shape Parameters=[...], a JSON
 * array that usually starts with the session token. They post it through PostToServerAsync, which
 * hands the retried HTTP POST to SendToServerAsync and turns transport failures into
 * PostToServerAsyncException, and then parse the JSON reply. LoginAsync has to run first, because
 * it stores the credentials and the session token that most later calls send. A separate login ID,
 * set by UseInternetAsync and the renew and login-status calls, is sent by GetCheckAsync. Replies
 * signal a server error with Status 1 and the error key in Exception.
 */
using CrewConnection.Data;
using CrewConnection.Exceptions;
using CrewConnection.Models;
using CrewConnection.Network;
using CrewConnection.ResultClasses;
using CrewConnection.Services.Beacon.Base;
using CrewConnection.Services.ConnectionSuiteAPI.Base;
using CrewConnection.Services.SingleInstanceHttpClient;
using Newtonsoft.Json;
using Polly;
using Polly.Retry;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;
using CrewConnection.Extra;
using CrewConnection.Helpers;
using CrewConnection.Utils;

namespace CrewConnection.Services.ConnectionSuiteAPI
{
    public class ConnectionSuiteAPIService : IConnectionSuiteAPIService
    {
        #region Variables
        /// <summary>
        /// Shared HTTP client taken from HttpClientService. SendToServerAsync swaps it for a new
        /// client whenever the server answers with a non-success status, so later calls use the
        /// replacement.
        /// </summary>
        private HttpClient _client;
        /// <summary>
        /// Handler captured once in the constructor. GetWebMailUrlAsync reads its cookie container
        /// after the webmail login post.
        /// </summary>
        private HttpClientHandler _handler;
        /// <summary>
        /// Session token that LoginAsync stores when the server returns a string result. Until then
        /// it is null, and concatenating null gives an empty string, so calls send Parameters=[""].
        /// </summary>
        private string token;
        /// <summary>
        /// Login ID written by UseInternetAsync, both RenewAsync overloads and IsLoggedInAsync.
        /// GetCheckAsync sends it as the second parameter after the token.
        /// </summary>
        private string loginID;

        /// <summary>
        /// Last credentials passed to LoginAsync. AttemptUpdateSessionTokenAsync replays them, and
        /// GetWebMailUrlAsync posts them to the webmail login form.
        /// </summary>
        private string username;
        private string password;

        private readonly IBeaconService beaconService;
        private readonly HttpClientService _httpClientService;

        #endregion

        #region Properties
        /// <summary>
        /// Set only by GetVersionInfoAsync, from a string result.
        /// </summary>
        public string ServerVersion { get; set; }
        /// <summary>
        /// Built once in the constructor and wrapped around every POST made by SendToServerAsync.
        /// </summary>
        private AsyncRetryPolicy RetryPolicy { get; set; }
        #endregion

        #region Constructor
        public ConnectionSuiteAPIService(IBeaconService _beaconService, HttpClientService httpClientService)
        {
            // Each keep-connection message triggers one IsSomeoneLoggedInAsync call. The result is
            // discarded; the call itself is the keep-alive.
            MessagingCenter.Subscribe<object>(this, 
                Constants.KEEP_CONNECTION_TO_THE_SERVER, 
                async (sender) => 
                { 
                    // A keep-alive that fails is simply sent again next time; nothing waits for it.
                    try
                    {
                        await IsSomeoneLoggedInAsync(); 
                    }
                    catch (Exception e)
                    {
                        // Errors are only tracked here, because an exception escaping an async
                        // lambda that no caller awaits would go unobserved.
                        AnalyticService.TrackError(e);
                    }
                });

            //Unsubscribe if we should stop logging in
            MessagingCenter.Subscribe<object>(this, Constants.LOG_OUT, (sender) =>
            {
                // Removing both subscriptions means that after the first log-out message this
                // instance sends no more keep-alives and ignores further log-out messages.
                MessagingCenter.Unsubscribe<object>(this, Constants.KEEP_CONNECTION_TO_THE_SERVER);
                MessagingCenter.Unsubscribe<object>(this, Constants.LOG_OUT);
            });
            // The policy is created before any request can be sent, since SendToServerAsync calls
            // it without a null check.
            RetryPolicy = InitializeRetryPolicy();
            beaconService = _beaconService;
            _httpClientService = httpClientService;
            _client = httpClientService.Client;
            _handler = httpClientService.Handler;

        }
        #endregion
        #region Setup Methods
        /// <summary>
        /// Retries three times after the first try, waiting 2^attempt seconds: 2 s, then 4 s, then
        /// 8 s. That is up to four POSTs and 14 seconds of waiting before the last exception
        /// reaches SendToServerAsync. Only the listed transport exceptions are retried. A reply
        /// with an error status is not an exception at this point, so it is not retried.
        /// </summary>
        public AsyncRetryPolicy InitializeRetryPolicy()
        {
            return Policy
                .Handle<TimeoutException>()
                .Or<HttpRequestException>()
                .Or<TaskCanceledException>()
                .Or<WebException>()
                .Or<OperationCanceledException>()
                .WaitAndRetryAsync(3,
                retryAttempt => TimeSpan.FromSeconds(Math.Pow(2, retryAttempt)));
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Sends one form-encoded POST to the resolved server URL and returns the body text. It
        /// accepts only a reply that succeeded, is non-empty and starts with '{'. Transport
        /// failures left over after the retries are rethrown with user-facing messages for
        /// PostToServerAsync to wrap.
        /// </summary>
        private async Task<String> SendToServerAsync(string parameters, string postUrl)
        {
            // The path is joined to the server address held by the beacon service. If that returns
            // null, string.Format throws ArgumentNullException, which PostToServerAsync reports as
            // not verified or not connected.
            var url = beaconService.GetServerUrl("/" + postUrl);
            // Formatting with an empty argument drops any {0} placeholder in the URL. A result
            // that still does not parse as a URI raises UriFormatException.
            Uri uri = new Uri(string.Format(url, string.Empty));

            // The body is sent exactly as given, e.g. Parameters=["abc"], with a form content
            // type; nothing here escapes it.
            StringContent content = new StringContent(parameters, Encoding.UTF8, "application/x-www-form-urlencoded");
            HttpResponseMessage response = null;

            try
            {
                // The same content object is handed to every retry attempt, and the response is
                // kept from whichever attempt finishes without one of the handled exceptions.
                response = await RetryPolicy.ExecuteAsync(async () =>
                    await _client.PostAsync(uri, content));
                
                if(!response.IsSuccessStatusCode)
                {
                    // A fresh client replaces the shared one before failing, so the next call does
                    // not reuse the one that just received the error status.
                    _client = _httpClientService.CreateNewHttpClient();
                    throw new PostToServerAsyncException("The server returned an error");
                }

            }
            catch (TaskCanceledException)
            {
                // This is reached only after the retry policy has used up its attempts. The new
                // message names the server address in use.
                throw new TaskCanceledException("The server: " + beaconService.ServerIpAddress + " is taking too long to respond");
            }
            catch (WebException)
            {
                throw new WebException("Not connected to the server.");
            }
            catch (HttpRequestException)
            {
                // HttpRequestException and SocketException are both reported as WebException, so
                // PostToServerAsync treats them as "not connected".
                throw new WebException("Lost internet connection");
            }
            catch (SocketException) 
            {
                throw new WebException("Lost internet connection");
            }

            string webPageData = await response.Content.ReadAsStringAsync();
            
            // An empty body becomes a ServerException keyed by a message name. PostToServerAsync
            // sends that through the general exception handler.
            if (webPageData.Length <= 0)
            {
                throw new ServerException("SOMETHING_WENT_WRONG_WITH_THE_SERVER");
            }

            //First check if user is using VPN. Getting HTML response because user is not using VPN
            if (webPageData[0] != '{')
            {
                // Clearing the stored address makes later URL lookups fail, which pushes the next
                // call through the beacon rescan in PostToServerAsync. Example: a body beginning
                // "<html" fails this check because '<' is not '{'.
                beaconService.ServerIpAddress = null;
                throw new ServerException("CONNECTED_TO_THE_WRONG_SERVER");
            }

            return webPageData;
        }

        #endregion
        #region API Calls
        public async Task<bool> LoginAsync(string email, string password)
        {
            //To be able to call AttemptUpdateSessionTokenAsync
            username = email;
            this.password = password;

            var list = new List<string>() { email, password };
            string listStr = Newtonsoft.Json.JsonConvert.SerializeObject(list);

            var parameters = "Parameters=" + listStr;

            // PostToServerAsync has already rejected empty or non-JSON bodies, so a failure to
            // deserialize here means the shape is unexpected.
            var webPageData = await PostToServerAsync(parameters, "Ship/Services/API/index.php?handler=User/Session&action=RegisterMe");

            Response response;
            try
            {
                response = JsonConvert.DeserializeObject<Response>(webPageData);
            }
            catch (Exception)
            {
                throw new ApiException();
            }

            if (response.Status == 1)
            {
                // Only this error key is mapped to a dedicated exception, so callers can send the
                // user to create a new password. Every other key is carried inside
                // ServerException.
                if(response.Exception == "SYSTEM_SESSION_FIRST_TIME")
                {
                    throw new UserMustCreateNewPasswordException();
                }
                else
                {
                    throw new ServerException(response.Exception);
                }
            }
            // The bool branch leaves the stored token unchanged.
            if (response.Result is bool check)
            {
                return check;
            }
            else if (response.Result is String newGUID)
            {
                token = newGUID;
                return true;
            }

            throw new ApiException();
        }

        /// <summary>
        /// Sends the token and returns the server's bool verdict. Status 1 becomes ServerException,
        /// and a result of any other type becomes ApiException.
        /// </summary>
        public async Task<bool> IsEveryThingOkAsync()
        {
            var parameters = "Parameters=[\"" + token + "\"]";

            var webPageData = await PostToServerAsync(parameters, "Ship/Services/API/index.php?handler=Internet/Quota&action=IsEverythingOk");

            Response response;
            try
            {
                response = JsonConvert.DeserializeObject<Response>(webPageData);
            }
            catch (Exception)
            {
                throw new ApiException();
            }

            if (response.Status == 1)
            {
                throw new ServerException(response.Exception);
            }

            if (response.Result is bool check)
            {
                return check;
            }

            throw new ApiException();
        }

        /// <summary>
        /// Sends no parameters, so it does not depend on the token; this is why the keep-alive can
        /// call it before login. It returns the parsed status object, or null when the result is a
        /// bool.
        /// </summary>
        public async Task<IsSomeoneLoggedIn> IsSomeoneLoggedInAsync()
        {
            var parameters = "";

            var webPageData = await PostToServerAsync(parameters, "Ship/Services/API/index.php?handler=Internet/Login&action=IsSomeoneLoggedIn");

            
            try
            {
                // A plain bool result cannot be converted to IsSomeoneLoggedIn, and that
                // JsonSerializationException is what leads into the fallback parse below.
                var response = JsonConvert.DeserializeObject<ResponseResult<IsSomeoneLoggedIn>>(webPageData);
                return response.Result;
            }
            catch (JsonSerializationException)
            {

                // The second parse reads Result as an untyped object, so its runtime type can tell
                // a bool answer apart from an error reply.
                ResponseResult<Object> responseList = JsonConvert.DeserializeObject<ResponseResult<Object>>(webPageData);

                //this api is getting converted to a bool byte because when the api is loggedOut the result is = false
                if (responseList.Result is bool result)
                {
                    // The bool test comes before the Status test, so a bool result returns null
                    // even if Status is 1.
                    return null;
                }

                if (responseList.Status == 1)
                {
                    throw new ServerException(responseList.Exception);
                }
                else
                {
                    throw new ApiException();
                }

            }
        }

        /// <summary>
        /// Sends the token and stores a string result as loginID for GetCheckAsync. The string test
        /// runs before the Status test, so a string result wins even when Status is 1.
        /// </summary>
        public async Task UseInternetAsync()
        {
            var parameters = "Parameters=[\"" + token + "\"]";

            var webPageData = await PostToServerAsync(parameters, "Ship/Services/API/index.php?handler=Internet/Login&action=Login");

            Response response;
            try
            {
                response = JsonConvert.DeserializeObject<Response>(webPageData);
            }
            catch (Exception)
            {
                throw new ApiException();
            }

            if (response.Result is string loginIDNew)
            {
                loginID = loginIDNew;
            }
            else if(response.Status == 1)
            {
                throw new ServerException(response.Exception);
            }
            else
            {
                throw new ApiException();
            }
        }

        /// <summary>
        /// Follows the shared pattern. It parses straight into the typed result. When that throws
        /// JsonSerializationException, it reparses as an untyped reply and throws ServerException
        /// for Status 1, or ApiException otherwise.
        /// </summary>
        public async Task<Time> GetRemainingTimeAsync()
        {
            var parameters = "Parameters=[\"" + token + "\"]";

            var webPageData = await PostToServerAsync(parameters, "Ship/Services/API/index.php?handler=Internet/Traffic&action=Time");

            try
            {
                var response = JsonConvert.DeserializeObject<ResponseResult<Time>>(webPageData);
                return response.Result;
            }
            catch (JsonSerializationException)
            {
                // Only a type mismatch reaches this branch. Malformed JSON throws a different
                // Newtonsoft exception, which is not caught here.
                ResponseResult<Object> responseList = JsonConvert.DeserializeObject<ResponseResult<Object>>(webPageData);

                if (responseList.Status == 1)
                {
                    throw new ServerException(responseList.Exception);
                }
                else
                {
                    throw new ApiException();
                }

            }
        }

        /// <summary>
        /// Parses the result as a list wrapper and returns its CheckResult array of active logins
        /// for the token.
        /// </summary>
        public async Task<CheckResult[]> GetActiveLoginsAsync()
        {
            var parameters = "Parameters=[\"" + token + "\"]";

            var webPageData = await PostToServerAsync(parameters, "Ship/Services/API/index.php?handler=Internet/Login&action=ActiveLogins");

            try
            {
                var responseList = JsonConvert.DeserializeObject<ResponseResultList<CheckResult>>(webPageData);
                return responseList.Result;
            }
            catch (JsonSerializationException)
            {
                ResponseResult<Object> responseList = JsonConvert.DeserializeObject<ResponseResult<Object>>(webPageData);

                if (responseList.Status == 1)
                {
                    throw new ServerException(responseList.Exception);
                }
                else
                {
                    throw new ApiException();
                }

            }
        }

        /// <summary>
        /// Same parse-then-fallback pattern as GetRemainingTimeAsync, for megabyte usage.
        /// </summary>
        public async Task<MegabyteUsageResult> GetMegabyteUsageAsync()
        {
            var parameters = "Parameters=[\"" + token + "\"]";

            var webPageData = await PostToServerAsync(parameters, "Ship/Services/API/index.php?handler=Internet/Traffic&action=MegaByte");

            try
            {
                var response = JsonConvert.DeserializeObject<ResponseResult<MegabyteUsageResult>>(webPageData);
                return response.Result;
            }
            catch (JsonSerializationException)
            {
                ResponseResult<Object> response = JsonConvert.DeserializeObject<ResponseResult<Object>>(webPageData);

                if (response.Status == 1)
                {
                    throw new ServerException(response.Exception);
                }
                else
                {
                    throw new ApiException();
                }

            }
        }

        /// <summary>
        /// A false result means no quota and returns null. A true result does not return; it falls
        /// through to the Status test and ends in ApiException unless Status is 1.
        /// </summary>
        public async Task<Quota> GetQuotaUsageAsync()
        {
            var parameters = "Parameters=[\"" + token + "\"]";

            var webPageData = await PostToServerAsync(parameters, "Ship/Services/API/index.php?handler=Internet/Traffic&action=Quota");

            try
            {
                 var response = JsonConvert.DeserializeObject<ResponseResult<Quota>>(webPageData);
                  return response.Result;
            }
            catch (JsonSerializationException)
            {
                ResponseResult<Object> response = JsonConvert.DeserializeObject<ResponseResult<Object>>(webPageData);

                if (response.Result is bool check)
                {
                    if (!check)
                    {
                        return null;
                    }
                }

                if (response.Status == 1)
                {
                    throw new ServerException(response.Exception);
                }
                else
                {
                    throw new ApiException();
                }

            }
        }

        /// <summary>
        /// Follows the same false-means-null rule as GetQuotaUsageAsync, for the carrier attached
        /// to the token's quota.
        /// </summary>
        public async Task<QuotaCarrier> GetCarrierAsync()
        {
            var parameters = "Parameters=[\"" + token + "\"]";

            var webPageData = await PostToServerAsync(parameters, "Ship/Services/API/index.php?handler=Internet/Quota&action=Carrier");
            try
            {
                var response = JsonConvert.DeserializeObject<ResponseResult<QuotaCarrier>>(webPageData);
                return response.Result;
            }
            catch (JsonSerializationException)
            {
                ResponseResult<Object> response = JsonConvert.DeserializeObject<ResponseResult<Object>>(webPageData);

                if (response.Result is bool check)
                {
                    if (!check)
                    {
                        return null;
                    }
                }

                if (response.Status == 1)
                {
                    throw new ServerException(response.Exception);
                }
                else
                {
                    throw new ApiException();
                }

            }
        }

        /// <summary>
        /// Replays the last LoginAsync credentials to refresh the token. Any failure, including a
        /// first-time-password or server error, collapses to false, so callers cannot tell why it
        /// failed.
        /// </summary>
        public async Task<bool> AttemptUpdateSessionTokenAsync()
        {
            // Attempts to login again with the last used credentials
            try
            {
                return await LoginAsync(username, password);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Needs no token and returns the result's text form, e.g. a numeric result of 3 comes back
        /// as "3". A Status 1 ServerException thrown inside the try is not caught here and reaches
        /// the caller unchanged.
        /// </summary>
        public async Task<string> GetCurrentCarrierIDAsync()
        {
            var parameters = "Parameters=[]";

            var webPageData = await PostToServerAsync(parameters, "Ship/Services/API/index.php?handler=Internet&action=CurrentCarrier");

            try
            {
                var response = JsonConvert.DeserializeObject<ResponseResult<Object>>(webPageData);

                if (response.Status == 1)
                {
                    throw new ServerException(response.Exception);
                }

                return response.Result.ToString();
            }
            catch (JsonSerializationException)
            {
                ResponseResult<Object> response = JsonConvert.DeserializeObject<ResponseResult<Object>>(webPageData);

                if (response.Status == 1)
                {
                    throw new ServerException(response.Exception);
                }
                else
                {
                    throw new ApiException();
                }

            }
        }

        /// <summary>
        /// Needs no token and parses the whole carrier list from the untyped Parameters=[] call.
        /// </summary>
        public async Task<ListCarriers> ListCarriersAsync()
        {
            var parameters = "Parameters=[]";

            var webPageData = await PostToServerAsync(parameters, "Ship/Services/API/index.php?handler=Internet&action=ListCarriers");

            try
            {
                var response = JsonConvert.DeserializeObject<ResponseResult<ListCarriers>>(webPageData);
                return response.Result;
            }
            catch (JsonSerializationException)
            {
                ResponseResult<Object> response = JsonConvert.DeserializeObject<ResponseResult<Object>>(webPageData);

                if (response.Status == 1)
                {
                    throw new ServerException(response.Exception);
                }
                else
                {
                    throw new ApiException();
                }

            }
        }

        /// <summary>
        /// Same parse-then-fallback pattern, returning the quota overview for the current token.
        /// </summary>
        public async Task<Overview> GetOverviewAsync()
        {
            var parameters = "Parameters=[\"" + token + "\"]";

            var webPageData = await PostToServerAsync(parameters, "Ship/Services/API/index.php?handler=Internet/Quota&action=Overview");

            try
            {
                var response = JsonConvert.DeserializeObject<ResponseResult<Overview>>(webPageData);
                return response.Result;
            }
            catch (JsonSerializationException)
            {
                ResponseResult<Object> response = JsonConvert.DeserializeObject<ResponseResult<Object>>(webPageData);

                if (response.Status == 1)
                {
                    throw new ServerException(response.Exception);
                }
                else
                {
                    throw new ApiException();
                }

            }
        }

        /// <summary>
        /// Sends the token and the login ID, e.g. Parameters=["tok","id"]. If UseInternetAsync or a
        /// renew has not set the ID yet, the second element is empty. The caller-name parameter is
        /// filled by the compiler and is not used in the request.
        /// </summary>
        public async Task<CheckResult> GetCheckAsync([CallerMemberName] string callerName = "")
        {
            var parameters = "Parameters=[\"" + token + "\",\"" + loginID + "\"]";

            var webPageData = await PostToServerAsync(parameters, "Ship/Services/API/index.php?handler=Internet/Login&action=Check");

            try
            {
                var response = JsonConvert.DeserializeObject<ResponseResult<CheckResult>>(webPageData);
                return response.Result;
            }
            catch (JsonSerializationException)
            {
                ResponseResult<Object> response = JsonConvert.DeserializeObject<ResponseResult<Object>>(webPageData);

                if (response.Status == 1)
                {
                    throw new ServerException(response.Exception);
                }
                else
                {
                    throw new ApiException();
                }

            }
        }
        public async Task<bool> LogoutAsync(string deviceIP = null)
        {
            var parameters = "";
            if(deviceIP != null)
            {
                parameters = "Parameters=[\"" + token + "\",\"" + deviceIP + "\"]";
            }
            else
            {
                parameters = "Parameters=[\"" + token + "\"]";
            }

            var webPageData = await PostToServerAsync(parameters, "Ship/Services/API/index.php?handler=Internet/Login&action=Logout");

            try
            {
                var response = JsonConvert.DeserializeObject<ResponseResult<Boolean>>(webPageData);

                return response.Result;
            }
            catch (Exception e)
            {
                if(e is JsonReaderException || e is JsonSerializationException)
                {
                    ResponseResult<Object> response = JsonConvert.DeserializeObject<ResponseResult<Object>>(webPageData);

                    if (response.Status == 1)
                    {
                        throw new ServerException(response.Exception);
                    }
                }

                throw new ApiException();
            }
        }
        /// <summary>
        /// Same structure as LogoutAsync with only the token, asking the server to drop the
        /// session.
        /// </summary>
        public async Task<bool> ForgetMeAsync()
        {
            var parameters = "Parameters=[\"" + token + "\"]";

            var webPageData = await PostToServerAsync(parameters, "Ship/Services/API/index.php?handler=User/Session&action=ForgetMe");

            try
            {
                var response = JsonConvert.DeserializeObject<ResponseResult<Boolean>>(webPageData);

                return response.Result;
            }
            catch (Exception e)
            {
                if (e is JsonReaderException || e is JsonSerializationException)
                {
                    ResponseResult<Object> response = JsonConvert.DeserializeObject<ResponseResult<Object>>(webPageData);

                    if (response.Status == 1)
                    {
                        throw new ServerException(response.Exception);
                    }
                }

                throw new ApiException();
            }
        }

        /// <summary>
        /// Sends three plain strings with no token, so it can run before a session exists. JSON
        /// serialization quotes and escapes each value inside the array.
        /// </summary>
        public async Task<bool> ChangePasswordAsync(string username, string oldPassword, string newPassword)
        {
            var list = new List<string>() { username, oldPassword, newPassword };
            string listStr = Newtonsoft.Json.JsonConvert.SerializeObject(list);

            var parameters = "Parameters=" + listStr;

            var webPageData = await PostToServerAsync(parameters, "Ship/Services/API/index.php?handler=User&action=ChangePassword");

            try
            {
                var response = JsonConvert.DeserializeObject<ResponseResult<Boolean>>(webPageData);

                return response.Result;
            }
            catch(Exception e)
            {
                if(e is JsonReaderException || e is JsonSerializationException)
                {
                    ResponseResult<Object> response = JsonConvert.DeserializeObject<ResponseResult<Object>>(webPageData);

                    // Status 1 carries the server's error key to the caller. Any other failed
                    // parse ends in ApiException below.
                    if(response.Status == 1)
                    {
                        throw new ServerException(response.Exception);
                    }
                }

                throw new ApiException();
            }
        }

        /// <summary>
        /// Sends the partial email as a one-element JSON array and returns the matches. Status is
        /// checked before the bool test here, so an error reply throws and a bool result yields
        /// null.
        /// </summary>
        public async Task<AutoCompleteInfo[]> AutoCompleteAsync(string emailPart)
        {
            var list = new List<string>() { emailPart };
            string listStr = Newtonsoft.Json.JsonConvert.SerializeObject(list);

            var parameters = "Parameters=" + listStr;

            var webPageData = await PostToServerAsync(parameters, "Ship/Services/API/index.php?handler=User&action=AutoComplete");

            try
            {
                var response = JsonConvert.DeserializeObject<ResponseResult<AutoCompleteInfo[]>>(webPageData);

                return response.Result;
            }
            catch (JsonSerializationException)
            {
                ResponseResult<Object> response = JsonConvert.DeserializeObject<ResponseResult<Object>>(webPageData);

                if (response.Status == 1)
                {
                    throw new ServerException(response.Exception);
                }
                if(response.Result is bool result)
                {
                    return null;
                }
                else
                {
                    throw new ApiException();
                }
            }
        }

        /// <summary>
        /// Sends the token. A string result replaces loginID and returns true, and a bool result is
        /// returned as is. The deserialize is not wrapped, so malformed JSON surfaces as a
        /// Newtonsoft exception instead of ApiException.
        /// </summary>
        public async Task<bool> RenewAsync()
        {
            var parameters = "Parameters=[\"" + token + "\"]";

            var webPageData = await PostToServerAsync(parameters, "Ship/Services/API/index.php?handler=Internet/Login&action=Renew");

            var response = JsonConvert.DeserializeObject<Response>(webPageData);

            if (response.Status == 1)
            {
                throw new ServerException(response.Exception);
            }

            if (response.Result is bool check)
            {
                return check;
            }
            else if (response.Result is string loginIDNew)
            {
                loginID = loginIDNew;
                return true;
            }

            throw new ApiException();
        }

        /// <summary>
        /// Same as the parameterless RenewAsync, but adds the device address as a second element
        /// after the token.
        /// </summary>
        public async Task<bool> RenewAsync(string deviceIP)
        {
            var parameters = "Parameters=[\"" + token + "\",\"" + deviceIP + "\"]";

            var webPageData = await PostToServerAsync(parameters, "Ship/Services/API/index.php?handler=Internet/Login&action=Renew");

            var response = JsonConvert.DeserializeObject<Response>(webPageData);

            if (response.Status == 1)
            {
                throw new ServerException(response.Exception);
            }

            if (response.Result is bool check)
            {
                return check;
            }
            else if (response.Result is string loginIDNew)
            {
                loginID = loginIDNew;
                return true;
            }

            throw new ApiException();
        }

        /// <summary>
        /// Unlike its neighbours, it maps Status 1 to false instead of throwing. A string result is
        /// still stored as loginID and counts as logged in.
        /// </summary>
        public async Task<bool> IsLoggedInAsync()
        {
            var parameters = "Parameters=[\"" + token + "\"]";

            var webPageData = await PostToServerAsync(parameters, "Ship/Services/API/index.php?handler=Internet/Login&action=IsLoggedIn");

            var response = JsonConvert.DeserializeObject<Response>(webPageData);

            if (response.Status == 1)
            {
                return false;
            }

            if (response.Result is bool check)
            {
                return check;
            }
            else if (response.Result is string loginIDNew)
            {
                loginID = loginIDNew;
                return true;
            }

            throw new ApiException();
        }

        /// <summary>
        /// Both timestamps are sent as quoted strings, e.g. fromDate 100 and toDate 200 give
        /// Parameters=["tok","100","200"].
        /// </summary>
        public async Task<HireStatus> CreateHireAsync(long fromDate, long toDate)
        {
            var parameters = "Parameters=[\"" + token + "\",\"" + fromDate.ToString() + "\",\"" + toDate.ToString() + "\"]";

            var webPageData = await PostToServerAsync(parameters, "Ship/Services/API/index.php?handler=User/Hire&action=Create");

            try
            {
                var response = JsonConvert.DeserializeObject<ResponseResult<HireStatus>>(webPageData);

                return response.Result;
            }
            catch (JsonSerializationException)
            {
                var response = JsonConvert.DeserializeObject<ResponseResult<object>>(webPageData);

                if (response.Status == 1)
                {
                    throw new ServerException(response.Exception);
                }
                else
                {
                    throw new ApiException();
                }

            }
        }

        /// <summary>
        /// The Status test comes before the bool test: an error throws, while any bool result means
        /// no hire status and returns null.
        /// </summary>
        public async Task<HireStatus> GetHireStatusAsync()
        {
            var parameters = "Parameters=[\"" + token + "\"]";

            var webPageData = await PostToServerAsync(parameters, "Ship/Services/API/index.php?handler=User/Hire&action=Status");

            try
            {
                var response = JsonConvert.DeserializeObject<ResponseResult<HireStatus>>(webPageData);

                return response.Result;
            }
            catch (JsonSerializationException)
            {
                var response = JsonConvert.DeserializeObject<ResponseResult<object>>(webPageData);

                if (response.Status == 1)
                {
                    throw new ServerException(response.Exception);
                }
                if(response.Result is bool result)
                {
                    return null;
                }
                else
                {
                    throw new ApiException();
                }

            }
        }

        /// <summary>
        /// Same parse-then-fallback pattern, returning the user info for the current token.
        /// </summary>
        public async Task<UserInfo> GetUserInfoAsync()
        {
            var parameters = "Parameters=[\"" + token + "\"]";

            var webPageData = await PostToServerAsync(parameters, "Ship/Services/API/index.php?handler=User/Session&action=UserInfo");

            try
            {
                var response = JsonConvert.DeserializeObject<ResponseResult<UserInfo>>(webPageData);

                return response.Result;
            }
            catch (JsonSerializationException)
            {
                var response = JsonConvert.DeserializeObject<ResponseResult<object>>(webPageData);

                if (response.Status == 1)
                {
                    throw new ServerException(response.Exception);
                }
                else
                {
                    throw new ApiException();
                }

            }
        }

        /// <summary>
        /// Needs no token. A string result is cached in ServerVersion before it is returned. Any
        /// other result type raises ApiException.
        /// </summary>
        public async Task<String> GetVersionInfoAsync()
        {
            var parameters = "Parameters=[]";

            var webPageData = await PostToServerAsync(parameters, "Ship/Services/API/index.php?handler=Vessel/Info&action=VersionInfo");

            Response response = JsonConvert.DeserializeObject<Response>(webPageData);

            if (response.Status == 1)
            {
                throw new ServerException(response.Exception);
            }

            if (response.Result is string versionInfo)
            {
                ServerVersion = versionInfo;
                return versionInfo;
            }

            throw new ApiException();
        }

        /// <summary>
        /// The untyped Result is turned back into text and parsed a second time as
        /// WebmailHasAccess. There is no Status fallback around that second parse.
        /// </summary>
        public async Task<WebmailHasAccess> GetWebmailHasAccess()
        {
            var parameters = "Parameters=[\"" + token + "\"]";

            var webPageData = await PostToServerAsync(parameters, "Ship/Services/API/index.php?handler=User/Webmail&action=HasAccess");

            Response response = JsonConvert.DeserializeObject<Response>(webPageData);

            if (response.Status == 1)
            {
                throw new ServerException(response.Exception);
            }

            return JsonConvert.DeserializeObject<WebmailHasAccess>(response.Result.ToString());
        }

        /// <summary>
        /// Logs in to the webmail form directly on the shared client, bypassing the retry policy
        /// and the '{' body check in SendToServerAsync. It returns the raw response body.
        /// </summary>
        public async Task<String> GetWebMailUrlAsync()
        {
            var url = beaconService.GetServerUrl("/Ship/Services/Webmail/index.php");

            // Hashes a fixed prefix joined to the stored username, and posts the hash as the form
            // token field.
            var md5 = MD5.GetMd5String("DUALOGWEB" + username);

            FormUrlEncodedContent content = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("_token", md5),
                new KeyValuePair<string, string>("_action", "login"),
                new KeyValuePair<string, string>("_task", "login"),
                new KeyValuePair<string, string>("_user", username),
                new KeyValuePair<string, string>("_pass", password),
                new KeyValuePair<string, string>("_timezone", "_default_")
            });

            // Removing the header first keeps just one User-Agent value. The change stays on the
            // shared client's default headers for every later request.
            _client.DefaultRequestHeaders.Remove("User-Agent");
            _client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", DependencyService.Get<INativeAppSettings>()?.GetUserAgentString());


            HttpResponseMessage response = null;
            try
            {
                HttpRequestMessage httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = content
                };

                response = await _client.SendAsync(httpRequestMessage);         
            }
            catch(WebException)
            {
                // Only WebException is translated. Other send failures reach the caller unchanged.
                throw new TaskCanceledException();
            }

            var webmailCookie = await response.Content.ReadAsStringAsync();
            
            // The handler's cookie container, which now holds any cookies set by the login reply,
            // is published through UserCookieContainer.
            UserCookieContainer.CookieContainer = _handler.CookieContainer;

            return webmailCookie;
        }

        /// <summary>
        /// This method will post parameters and URL to the server.
        /// </summary>
        /// <param name="parameters">The parameters to send to the server.</param>
        /// <param name="postUrl">The URL to Post params to.</param>
        /// <returns>A String containing the complete webpage's source</returns>
        public async Task<String> PostToServerAsync(string parameters, string postURL)
        {

            // Wraps SendToServerAsync and converts each low-level failure into
            // PostToServerAsyncException with a user-facing message. It rescans for a server when
            // the URL is missing and sends server errors through the general handler.
            string responseData = null;

            try
            {
                responseData = await SendToServerAsync(parameters, postURL);

            }
            catch (UriFormatException e)
            {
                throw new PostToServerAsyncException("Invalid server URL", e);
            }
            catch (ArgumentNullException)
            {
                // A null URL before the beacon service has verified a server is reported
                // differently from one that appears after verification.
                if (!beaconService.IsVerified)
                {
                    throw new PostToServerAsyncException("Server has yet to be verified", new WebException("Server has yet to be verified"));
                }

                throw new PostToServerAsyncException("Not connected to the server", new WebException("Server has yet to be verified"));
            }
            catch (WebException e)
            {

                // This includes the WebExceptions that SendToServerAsync creates for
                // HttpRequestException and SocketException, so those arrive here with messages it
                // has already set.
                throw new PostToServerAsyncException("Not connected to the server", e);
            }
            catch (TaskCanceledException e)
            {
                throw new PostToServerAsyncException("The server: " + beaconService.ServerIpAddress + " is taking too long to respond", e);
            }
            catch (TimeoutException e)
            {
                throw new PostToServerAsyncException(e.Message, e);
            }
            catch (HttpRequestException e)
            {
                throw new PostToServerAsyncException(e.Message, e);
            }
            catch (SocketException e)
            {
                throw new PostToServerAsyncException("Lost internet connection", e);
            }
            catch (ServerUrlNullException e)
            {
                //If the server URL is null we will scan for a new beacon asynchronously.
                await beaconService.GetBeaconAsync();
                // The retry calls this method again, so if the URL is still missing after a
                // verified scan, the same path runs once more.
                if (beaconService.IsVerified)
                {
                    //Try again
                    responseData = await PostToServerAsync(parameters, postURL);
                    return responseData;
                }


                // Reached when the beacon scan ends without a verified server.
                throw new PostToServerAsyncException("No connection to the server", e);
            }
            catch (ServerException ex)
            {
                //We get here when our catch handlers handles the exception and still wants the current one to throw.
                throw new ServerException(await GeneralExceptionHandler.HandleExceptionAsync(ex, this), ex);

            }




            // Only a body that passed every check in SendToServerAsync gets here: non-empty,
            // starting with '{'.
            return responseData;


        }
        #endregion

    }
}
