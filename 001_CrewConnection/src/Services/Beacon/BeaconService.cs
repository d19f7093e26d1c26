/*
 * Finds, checks and stores the address of the server on the local network. GetBeaconAsync gets an
 * address from the platform IConnect service and then probes four ports in parallel.
 * EnterServerIpManually reads "address[:port]" from a prompt and probes only that port. Both paths
 * end in VerifyConnectionSuiteServer, which posts a version-info request and accepts the server
 * when the reply parses with a string Result. ServerIpAddress and Port are shared state read by
 * the URL builders, and IsVerified reports the outcome through VerifiedChanged. Failure dialogs
 * can restart the same flow recursively.
 */
using Acr.UserDialogs;
using CrewConnection.Exceptions;
using CrewConnection.Utils;
using CrewConnection.Helpers;
using CrewConnection.ResultClasses;
using CrewConnection.Services.Networking.Base;
using CrewConnection.Services.SingleInstanceHttpClient;
using Newtonsoft.Json;
using Plugin.DeviceInfo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xamarin.Forms;
using OperatingSystem = System.OperatingSystem;

namespace CrewConnection.Services.Beacon
{
    public class BeaconService : Base.IBeaconService
    {
        readonly IConnectivityService connectivityService;
        /// <summary>
        /// Shared HTTP client used for every verification POST.
        /// </summary>
        private readonly HttpClientService _httpClientService;

        private bool isVerified;
        public event EventHandler<bool> VerifiedChanged;
        /// <summary>
        /// Set by discovery, manual entry or the failure paths, and read by GetServerUrl and
        /// GetServerUrlWithPort. It can be null after a failed discovery or empty after a cancelled
        /// manual retry.
        /// </summary>
        public string ServerIpAddress { get; set; }
        /// <summary>
        /// Port the verified server answered on. A value of 80 is left out of built URLs.
        /// </summary>
        public int Port { get; set; }

        public bool IsVerified
        {
            get { return isVerified; }
            // The event fires on every assignment, even when the value does not change.
            set
            {
                isVerified = value;
                // is being observed somewhere, used for updating things where needed as they're seperate from the class itself
                VerifiedChanged?.Invoke(this, value);
            }
        }

        public BeaconService(IConnectivityService _connectivityService, HttpClientService httpClientService)
        {
            connectivityService = _connectivityService;
            _httpClientService = httpClientService;
        }

        /// <summary>
        /// Gets the latest server that is broadcasting and verifies it
        /// </summary>
        /// <returns></returns>
        public async Task GetBeaconAsync()
        {
            // Discovery is only tried on Wi-Fi. Otherwise the method shows an alert and returns,
            // and ServerIpAddress, Settings and IsVerified stay as they were.
            if (!connectivityService.IsConnectedToWifi())
            {
                await Application.Current.MainPage.DisplayAlert(Resx.Resources.ErrorText, Resx.Resources.ErrorNotConnectedToInternet, Resx.Resources.OkText);
                return;
            }
            // Discovery port handed to the IConnect implementation. It is separate from the HTTP
            // ports probed later.
            int port = 4539;

            UserDialogs.Instance.ShowLoading(Resx.Resources.InfoAttemptingToLocateServer);

            // The server in use before this search, put back when the found address fails the
            // version check.
            var previousServerIp = ServerIpAddress;

            try
            {
                ServerIpAddress = await DependencyService.Get<IConnect>().GetConnection(port);
                if (string.IsNullOrEmpty(ServerIpAddress))
                {
                    UserDialogs.Instance.HideLoading();
                    await Application.Current.MainPage.DisplayAlert(Resx.Resources.ErrorText, Resx.Resources.ErrorFailedToVerifyServer, Resx.Resources.OkText);
                    ServerIpAddress = null;
                    return;
                }
                UserDialogs.Instance.HideLoading();
            }
            catch (TimeoutException)
            {
                UserDialogs.Instance.HideLoading();
                ServerIpAddress = null;
                // When the user confirms, the search runs again recursively. These catch paths
                // leave ServerIpAddress null rather than putting back previousServerIp, and they
                // do not change IsVerified.
                if (await Application.Current.MainPage.DisplayAlert(Resx.Resources.ErrorText, Resx.Resources.ErrorTimeOutWhileBroadcasting, Resx.Resources.OkText, Resx.Resources.CancelText))
                {
                    await GetBeaconAsync();
                }
                return;
            }
            catch (SocketException)
            {
                UserDialogs.Instance.HideLoading();
                ServerIpAddress = null;
                if (await Application.Current.MainPage.DisplayAlert(Resx.Resources.ErrorText, Resx.Resources.ErrorLostConnectionWhileBroadcasting, Resx.Resources.OkText, Resx.Resources.CancelText))
                {
                    await GetBeaconAsync();
                }
                return;
            }
            catch (ObjectDisposedException)
            {
                UserDialogs.Instance.HideLoading();
                ServerIpAddress = null;
                if (await Application.Current.MainPage.DisplayAlert(Resx.Resources.ErrorText, Resx.Resources.ErrorLostConnectionWhileBroadcasting, Resx.Resources.OkText, Resx.Resources.CancelText))
                {
                    await GetBeaconAsync();
                }
                return;
            }

            UserDialogs.Instance.HideLoading();
            // The address is saved only once a port has answered the version check; when none
            // does, the previous server stays in memory and in settings.
            var result = await VerifyAndFindPortFromServerAsync();
            if (result)
                Settings.IPSetting = ServerIpAddress;
            else
                ServerIpAddress = previousServerIp;
            
            // verified *should* now be true if it was ok
            IsVerified = result;
        }

        public async Task<bool> EnterServerIpManually()
        {
            PromptConfig server = new PromptConfig()
            {
                CancelText = Resx.Resources.CancelText,
                IsCancellable = true,
                Message = Resx.Resources.IPAddressFormatText,
                OkText = Resx.Resources.Connect,
                Title = Resx.Resources.EnterIPText,
                Text = Settings.IPSetting,

            };
            // Text is pre-filled with the last saved address.
            var promptResult = await UserDialogs.Instance.PromptAsync(server);

            if (promptResult.Ok)
            {
                var input = promptResult.Text.Split(':');

                if (input.Length == 2)
                {
                    ServerIpAddress = input[0];
                    if (int.TryParse(input[1], out int portParsed))
                    {
                        Port = portParsed;
                    }
                    else
                    {
                        return await TryEnterManuallyIPAgain(Resx.Resources.ErrorInvalidPort);
                    }
                }
                else
                {
                    ServerIpAddress = promptResult.Text;
                    Port = 80;
                }

                // Both settings are written before any of the checks below run.
                Settings.IPSetting = ServerIpAddress;
                Settings.PortSetting = Port;

                var ip = new Regex("^(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)(\\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)){3}$");
                if (string.IsNullOrEmpty(ServerIpAddress))
                {
                    return await TryEnterManuallyIPAgain(Resx.Resources.ErrorInvalidIP);
                }
                if (string.Compare(ServerIpAddress, "0.0.0.0") == 0 || string.Compare(ServerIpAddress.ToLower(), "testserver") == 0)
                {
                    //test server
                    ServerIpAddress = "api.testserver.example";
                    Port = 80;
                    return await VerifySpecificServerAsync();
                }
                if (!ip.IsMatch(ServerIpAddress))
                {
                    return await TryEnterManuallyIPAgain(Resx.Resources.ErrorInvalidIP);
                }
                // Test user entered value to see if it is the crewconnection server
                try
                {
                    // Only the port already in Port is tried here, unlike the four-port scan used
                    // after discovery.
                    return await VerifySpecificServerAsync();
                }
                catch (Exception)
                {
                    return await TryEnterManuallyIPAgain(Resx.Resources.ErrorSomethingWentWrongWithServer);
                }
            }
            IsVerified = false;
            return false;
        }

        /// <summary>
        /// Builds "&lt;failed text&gt;(&lt;err&gt;)\n&lt;try again text&gt;?" for the alert.
        /// Accepting reopens the prompt recursively. Cancelling clears the address to an empty
        /// string and reports unverified.
        /// </summary>
        async Task<bool> TryEnterManuallyIPAgain(string err = "-")
        {
            var res = String.Format("{0}({1})\n{2}?", Resx.Resources.ErrorFailedToVerifyServer, err, Resx.Resources.TryAgainText);
            var tryAgain = await Application.Current.MainPage.DisplayAlert(Resx.Resources.ErrorText, res, Resx.Resources.OkText, Resx.Resources.CancelText);
            if (tryAgain)
            {
                return await EnterServerIpManually();
            }
            else
            {
                IsVerified = false;
                ServerIpAddress = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Verify a specific server IP supplied
        /// </summary>
        /// <returns></returns>
        public async Task<bool> VerifySpecificServerAsync()
        {
            UserDialogs.Instance.ShowLoading(Resx.Resources.InfoVerifyingServer);

            try
            {
                (bool isVerify, int port) = await VerifyConnectionSuiteServer(Port);
                if (!isVerify)
                {
                    UserDialogs.Instance.HideLoading();
                    return await TryEnterManuallyIPAgain(Resx.Resources.ErrorInvalidIP);
                }

                IsVerified = true;
            }
            catch (UriFormatException)
            {
                UserDialogs.Instance.HideLoading();
                return await TryEnterManuallyIPAgain(Resx.Resources.ErrorInvalidIP);
            }
            UserDialogs.Instance.HideLoading();
            // The test-server flag is recalculated on each successful manual verification, so
            // verifying a normal address clears it.
            Settings.TestServerSetting = (ServerIpAddress == "api.testserver.example");
            return true;
        }


        /// <summary>
        /// Verify and find correct port from specific ip
        /// </summary>
        /// <returns></returns>
        public async Task<bool> VerifyAndFindPortFromServerAsync()
        {
            // Backups put back when no port answers, so a failed scan leaves the earlier Port in
            // place.
            var backUpOldPort = Port;
            var backupOldIP = ServerIpAddress;

            UserDialogs.Instance.ShowLoading(Resx.Resources.InfoVerifyingServer);

            int[] ports = { 80, 81, 8080, 8081 };
            List<Task<(bool, int)>> tasks = new List<Task<(bool, int port)>>();

            foreach (var p in ports)
            {
                // All four probes run at once, each wrapped in WithTimeout with 10,000. The await
                // below waits for all of them.
                tasks.Add(VerifyConnectionSuiteServer(p).WithTimeout(10_000));
            }

            (bool isVerify, int port)[] results = await Task.WhenAll(tasks.ToArray());

            // Where clause keeps the array order of ports. If both 81 and 8080 answer,
            // FirstOrDefault picks 81.
            var validResults = results.Where(x => x.isVerify);

            UserDialogs.Instance.HideLoading();

            if (!validResults.Any())
            {
                ServerIpAddress = backupOldIP;
                Port = backUpOldPort;
                return false;
            }

            var port = validResults.FirstOrDefault().port;
            Port = port;
            // Only the port is saved here. GetBeaconAsync saves the address and sets IsVerified
            // from the returned value.
            Settings.PortSetting = port;

            return true;
        }

        /// <summary>
        /// Gets the base URL for the connected server
        /// </summary>
        /// <returns></returns>
        public string GetServerUrl(string path = null)
        {
            if (ServerIpAddress == null)
            {
                throw new ServerUrlNullException("Invalid server URL - cannot be null");
            }

            return GetServerUrlWithPort(Port, path);
        }

        /// <summary>
        /// Gets the base url for the server - with the option to use a different port than the default.
        /// </summary>
        /// <param name="port"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        string GetServerUrlWithPort(int port, string path = null)
        {
            if (port == 80)
            {
                return $"http://{ServerIpAddress}{path}";
            }
            else
            {
                return $"http://{ServerIpAddress}:{port}{path}";
            }
        }


        async Task<(bool, int)> VerifyConnectionSuiteServer(int port)
        {
            // Version-info endpoint. A reply to it is what marks a host as the expected server.
            string url = GetServerUrlWithPort(port, "/Ship/Services/API/index.php?handler=Vessel/Info&action=VersionInfo");

            // Form-encoded body with an empty parameter list, sent as the POST content.
            var stringContent = new StringContent("Parameters=[]", Encoding.UTF8, "application/x-www-form-urlencoded");

            HttpResponseMessage response;
            
            try
            {
                response = await _httpClientService.Client.PostAsync(url, stringContent);
                string json = await response.Content.ReadAsStringAsync();
                
                //if it can't be deserialized it's not a valid server.
                var result = JsonConvert.DeserializeObject<Response>(json);

                // The server counts as valid only when the parsed Result is a string. A null parse
                // result makes this line throw, and the general catch turns that into false.
                return (result.Result is string, port);
            }
            catch (UriFormatException)
            {
                //Invalid IP-address
                throw;
            }
            catch (Exception)
            {
                // Any other failure, such as a network error, bad JSON or a non-matching reply,
                // counts as "not this server" for this port, so the callers move on.
                return (false, port);
            }
        }
    }
}
