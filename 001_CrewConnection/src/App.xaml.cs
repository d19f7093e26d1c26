/*
 * Sets up the application: registers view model dependencies, shows the login page, starts App
 * Center crash and analytics reporting, and watches connectivity changes so the user is warned
 * when WiFi is lost. The static WiFi flag is seeded from the connectivity service at startup and
 * then kept current by the change handler, which compares each new state with the previous one.
 */
using CrewConnection.ViewModels.Base;
using CrewConnection.Views;
using CrewConnection.Services.Networking;
using CrewConnection.Services.Networking.Base;
using Xamarin.Forms;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Xamarin.Forms.Xaml;

namespace CrewConnection
{
    public partial class App : Application
    {
        public static string AppName => "GarratoApp";

        // OBS: Property used to set connectivity over WiFi
        public static bool IsConnectedToWiFi = false;

        // OBS: Property used to monitor WiFi connectivity
        protected readonly IConnectivityService NetworkService;

        public App()
        {
            InitializeComponent();
            ViewModelLocator.RegisterDependencies(false);
            MainPage = new LoginPageView();

            InitAppCenter();

            // Seeds the static flag from the current connection state, so the first change event
            // can tell whether WiFi was there before.
            if (NetworkService == null)
            {
              NetworkService = new ConnectivityService();
              IsConnectedToWiFi = NetworkService.IsConnectedToWifi();
            }

            Plugin.Connectivity.CrossConnectivity.Current.ConnectivityTypeChanged += OnNetworkChanged;
        }

        private async void OnNetworkChanged(object sender, Plugin.Connectivity.Abstractions.ConnectivityTypeChangedEventArgs args)
        {
            if (Helpers.Settings.TestServerSetting)
            {
              // If we are using our local development servers
              // the following monitoring is bypassed.
              return;
            }

            bool wifiEnabled = false;
            // WiFi counts as present if any reported connection type is WiFi; for example,
            // Cellular plus WiFi sets it, while Cellular alone leaves it false.
            foreach (Plugin.Connectivity.Abstractions.ConnectionType c in args.ConnectionTypes)
            {
                if (c == Plugin.Connectivity.Abstractions.ConnectionType.WiFi)
                {
                    wifiEnabled = true;
                    break;
                }
            }

            if (!wifiEnabled)
            {
                // The alert shows only on a change from WiFi to no WiFi. The flag is cleared
                // before the alert is awaited, so events arriving while it is open already see
                // WiFi as lost and do not alert again.
                if (IsConnectedToWiFi)
                {
                    // It looked like we had WiFi before, but we do not
                    // anymore. Display a warning.
                    IsConnectedToWiFi = wifiEnabled;

                    await App.Current.MainPage.DisplayAlert(Resx.Resources.ErrorLostConnectionToWiFi,
                                                      Resx.Resources.ErrorLostConnectionMightStillBeConnected,
                                                      Resx.Resources.OkText);
                }
            }

            // Update our property
            IsConnectedToWiFi = wifiEnabled;
        }

        private void InitAppCenter()
        {
            string appCenterKey = "ios={ios-app-secret};android={android-app-secret}";
            System.Type[] services = { typeof(Crashes), typeof(Analytics) };
            AppCenter.Start(appCenterKey, services);
        }
    }
}
