/*
 * Drives a connection screen. It loads overview flags, the active carrier, quota usage and
 * remaining time from the API service into bindable properties, and turns internet access on or
 * off through a toggle command. InitializeAsync is the load path; RefreshAsync reruns it, then
 * posts a timer notification and asks for active devices through MessagingCenter. Switching on
 * runs ActivateInternetAsync, which logs in, checks an optional custom logout time, schedules
 * local notifications and starts the one-second countdown in StartTimer. The fields autologout,
 * remainingtimeCalculated and customAutoLogoutTimeSpan are shared by the load, the activation, the
 * notifications and the timer.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Input;
using CrewConnection.Data;
using CrewConnection.Exceptions;
using CrewConnection.Helpers;
using CrewConnection.Resx;
using CrewConnection.Services.ConnectionSuiteAPI.Base;
using CrewConnection.Services.Networking;
using CrewConnection.Services.Networking.Base;
using CrewConnection.Utils;
using CrewConnection.ViewModels.Base;
using Newtonsoft.Json;
using Polly;
using Microsoft.AppCenter.Analytics;
using Acr.UserDialogs;
using System.Linq;
using CrewConnection.Services.ConnectionSuiteAPIHelpers;
using Xamarin.Forms;
using Plugin.LocalNotifications;
using Xamarin.Essentials;
using Plugin.Settings;
using Plugin.Settings.Abstractions;

namespace CrewConnection.ViewModels
{
    /// <summary>
    /// Every public property below stores its value through SetProperty from ViewModelBase. The
    /// base constructor receives null.
    /// </summary>
    public class ConnectionPageViewModel : ViewModelBase
    {
        #region Private Variables
        /// <summary>
        /// All server calls in this class go through this service. It is also used to renew the
        /// session token and is passed to GeneralExceptionHandler when a server error is handed
        /// off.
        /// </summary>
        private IConnectionSuiteAPIService connectionSuiteAPIService;
        private readonly IConnectivityService _connectivityService;
        /// <summary>
        /// Provides the RefreshEvent that the constructor subscribes to, and RegisterHireAsync,
        /// which runs when activation answers USER_HIRE_REQUIRED.
        /// </summary>
        private readonly ConnectionSuiteAPIHelpers _connectionSuiteAPIHelpers;
        #endregion

        #region ICommand
        /// <summary>
        /// Created on first read of UseInternetToggledCommand and reused after that.
        /// </summary>
        private Command _UseInternetToggledCommand;
        #endregion

        #region Public Properties
        #region Integer
        /// <summary>
        /// Seconds until the server logs the session out, taken from RemainingTimeSec of
        /// GetCheckAsync (0 when that is null). StartTimer counts it down, CheckCustomLogoutTime
        /// uses it as the upper bound for a custom time, and both notification paths receive it.
        /// </summary>
        private int autologout;
        /// <summary>
        /// Copied from the overview in InitializeAsync. It decides whether the free and purchased
        /// MB rows are filled, and it is passed on to the login timer notification.
        /// </summary>
        bool isMBQuotaEnabled;
        /// <summary>
        /// Raw balance from the quota usage. It is only used to decide whether the balance row is
        /// shown.
        /// </summary>
        private double userBalanceValue;
        /// <summary>
        /// Copied from the overview. When it is false, InitializeAsync sets remainingtimeCalculated
        /// to -1, and StartTimer does not count that field down.
        /// </summary>
        private bool isTimeQuotaEnabled;
        /// <summary>
        /// Ratio of used free MB to the free quota. NaN becomes 0 and positive infinity becomes 1.
        /// Any finite ratio is kept as computed.
        /// </summary>
        private double freeQuotaPercent;
        /// <summary>
        /// Seconds of time quota left, where -1 means no time restriction. Set by InitRemTimeAsync,
        /// or forced to -1 when time quota is off. StartTimer decrements it, and
        /// SetLogoutNotifications uses it to choose the notification branch.
        /// </summary>
        private float remainingtimeCalculated;
        /// <summary>
        /// Ratio of used purchased MB to total purchasable MB, with NaN and infinity handled the
        /// same way as freeQuotaPercent.
        /// </summary>
        private double purchasedQuotaPercent;
        /// <summary>
        /// Custom logout duration parsed from CustomAutoLogout. Zero means no custom logout.
        /// CheckCustomLogoutTime sets it and StartTimer counts it down when it started above zero.
        /// </summary>
        private TimeSpan customAutoLogoutTimeSpan;
        /// <summary>
        /// Number of StartTimer callbacks still alive. When a second timer starts, the first tick
        /// that sees a count above one stops its own timer and decrements the count, so one timer
        /// survives to drive the shared counters.
        /// </summary>
        private int numTimersRunning;
        #endregion

        #region Strings
        private string activeCarrier;
        private string userBalance;
        private string quotaCurrency;
        private string quotaStatus;
        private string freeQuotaPercentageText;
        private string purchasedQuotaPercentageText;
        private string quotaUpdateText;
        private string freeQuotaText;
        private string purchasedQuotaText;
        /// <summary>
        /// Starts empty so CheckCustomLogoutTime can read its Length before the user types
        /// anything. An empty entry means no custom logout.
        /// </summary>
        private string customAutoLogout = "";
        private string remainingTime;
        private string autoLogoutText;
        #endregion

        #region Boolean
        private bool freeQuotaItemIsVisible;
        private bool quotaUpdateIsVisible;
        private bool purchasedQuotaItemIsVisible;
        private bool remainingTimeIsVisible;
        private bool autologoutIsVisible;
        private bool userBalanceIsVisible;
        /// <summary>
        /// The custom logout entry can be edited while logged out. ActivateInternetAsync locks it,
        /// and DeactivateInternetAsync unlocks it.
        /// </summary>
        private bool customAutoLogoutIsEnabled = true;
        /// <summary>
        /// Hidden by CheckCustomLogoutTime when the entry is empty, and shown again on
        /// deactivation.
        /// </summary>
        private bool customAutoLogoutEntryIsVisible = true;
        #endregion

        #region Double
        private double purchasedQuotaProgress;
        private double freeQuotaProgress;
        #endregion

        #region Backgroundcolors
        /// <summary>
        /// Backs the internet switch. The 10-second login poll and the StartTimer countdown stop on
        /// their next tick once this is false.
        /// </summary>
        private bool useInternetIsToggled;
        /// <summary>
        /// Set to Red when logging out fails, and to Transparent after a refresh or a completed
        /// activation.
        /// </summary>
        private Color useInternetSwitchBackgroundColor;
        #endregion

        #region Variables
        /// <summary>
        /// Set to false by every failed activation step, by Logout and by the countdown when a
        /// limit expires. This is what ends the running timers.
        /// </summary>
        public bool UseInternetIsToggled
        {
            get => useInternetIsToggled;
            set => SetProperty(ref useInternetIsToggled, value);
        }

        public Color UseInternetSwitchBackgroundColor
        {
            get => useInternetSwitchBackgroundColor;
            set => SetProperty(ref useInternetSwitchBackgroundColor, value);
        }

        /// <summary>
        /// Holds what InitCarrierAsync returns: "name (type)", the bare carrier ID when no listed
        /// carrier matches, or the NetworkControlDisabled text.
        /// </summary>
        public string ActiveCarrier
        {
            get => activeCarrier;
            set => SetProperty(ref activeCarrier, value);
        }

        /// <summary>
        /// Balance rounded up to a whole number, followed by the quota currency.
        /// </summary>
        public string UserBalance
        {
            get => userBalance;
            set => SetProperty(ref userBalance, value);
        }

        /// <summary>
        /// Either the periodic free quota label, a purchasing price text, or NoRestrictionText when
        /// MB quota is off.
        /// </summary>
        public string QuotaStatus
        {
            get => quotaStatus;
            set => SetProperty(ref quotaStatus, value);
        }

        /// <summary>
        /// Set by InitPurchasedQuota to the clamped ratio of used to purchasable MB. It is also
        /// passed to the login timer notification.
        /// </summary>
        public double PurchasedQuotaProgress { get => purchasedQuotaProgress; set => SetProperty(ref purchasedQuotaProgress, value); }
        /// <summary>
        /// Set by InitFreeQuotaAsync. It is also passed to the login timer notification.
        /// </summary>
        public double FreeQuotaProgress { get => freeQuotaProgress; set => SetProperty(ref freeQuotaProgress, value); }
        public string FreeQuotaPercentageText { get => freeQuotaPercentageText; set => SetProperty(ref freeQuotaPercentageText, value); }
        public string PurchasedQuotaPercentageText { get => purchasedQuotaPercentageText; set => SetProperty(ref purchasedQuotaPercentageText, value); }

        /// <summary>
        /// Holds the text from InitQuotaUpdatedIn, such as "3 day(s)".
        /// </summary>
        public string QuotaUpdateText { get => quotaUpdateText; set => SetProperty(ref quotaUpdateText, value); }
        public string FreeQuotaText { get => freeQuotaText; set => SetProperty(ref freeQuotaText, value); }
        public string PurchasedQuotaText { get => purchasedQuotaText; set => SetProperty(ref purchasedQuotaText, value); }
        /// <summary>
        /// Formatted as hh:mm:ss by InitRemTimeAsync and refreshed every tick by StartTimer while
        /// the time quota counts down.
        /// </summary>
        public string RemainingTime { get => remainingTime; set => SetProperty(ref remainingTime, value); }
        /// <summary>
        /// Refreshed every tick from autologout by StartTimer.
        /// </summary>
        public string AutoLogoutText { get => autoLogoutText; set => SetProperty(ref autoLogoutText, value); }

        public bool FreeQuotaItemIsVisible { get => freeQuotaItemIsVisible; set => SetProperty(ref freeQuotaItemIsVisible, value); }
        public bool QuotaUpdateIsVisible { get => quotaUpdateIsVisible; set => SetProperty(ref quotaUpdateIsVisible, value); }
        public bool PurchasedQuotaItemIsVisible { get => purchasedQuotaItemIsVisible; set => SetProperty(ref purchasedQuotaItemIsVisible, value); }
        public bool RemainingTimeIsVisible { get => remainingTimeIsVisible; set => SetProperty(ref remainingTimeIsVisible, value); }
        public bool AutologoutIsVisible { get => autologoutIsVisible; set => SetProperty(ref autologoutIsVisible, value); }
        public bool UserBalanceIsVisible { get => userBalanceIsVisible; set => SetProperty(ref userBalanceIsVisible, value); }
        /// <summary>
        /// Bound to the entry the user types into, and overwritten by the countdown while a custom
        /// logout runs.
        /// </summary>
        public string CustomAutoLogout { get => customAutoLogout; set => SetProperty(ref customAutoLogout, value); }
        public bool CustomAutoLogoutIsEnabled { get => customAutoLogoutIsEnabled; set => SetProperty(ref customAutoLogoutIsEnabled, value); }
        public bool CustomAutoLogoutEntryIsVisible { get => customAutoLogoutEntryIsVisible; set => SetProperty(ref customAutoLogoutEntryIsVisible, value); }
        #endregion
        #endregion

        #region Constructor
        /// <summary>
        /// Stores the services and then subscribes to three MessagingCenter messages and to the
        /// helpers' RefreshEvent. The subscriptions are keyed to this instance, so they last until
        /// the LOG_OUT handler removes them.
        /// </summary>
        public ConnectionPageViewModel(IConnectionSuiteAPIService _connectionSuiteAPIService, IConnectivityService connectivityService, ConnectionSuiteAPIHelpers connectionSuiteAPIHelpers) : base(null)
        {
            connectionSuiteAPIService = _connectionSuiteAPIService;
            _connectivityService = connectivityService;
            _connectionSuiteAPIHelpers = connectionSuiteAPIHelpers;

            // A device logout sent from DevicesPageViewModel only switches the toggle off through
            // Logout. The running timers then stop on their own next tick.
            MessagingCenter.Subscribe<DevicesPageViewModel>(this, "LOG_OUT_DEVICE", (sender) =>
            {
                Logout();
            });

            // Any sender can post LOG_OUT. The handler first switches the toggle off and then
            // removes the message subscriptions of this instance.
            MessagingCenter.Subscribe<object>(this, "LOG_OUT", (sender) =>
            {
                Logout();
                //Unsubscribe LOG_OUT_DEVICE because DevicesPageViewModel needs to restart messagecenter
                //when logging back in (we use unique constructor "() ONLY FOR once" for every page that subscribes)
                MessagingCenter.Unsubscribe<DevicesPageViewModel>(this, "LOG_OUT_DEVICE");
                // REFRESH and LOG_OUT are removed too, so no message reaches this instance after a
                // logout. The RefreshEvent handler on the helpers stays attached.
                MessagingCenter.Unsubscribe<object>(this, "REFRESH");
                MessagingCenter.Unsubscribe<object>(this, "LOG_OUT");
            });
            // IsBusy guards against overlap: a REFRESH that arrives while one is running is
            // dropped rather than queued.
            MessagingCenter.Subscribe<object>(this, "REFRESH", async (sender) =>
            {
                if (IsBusy == false)
                {
                    IsBusy = true;
                    await RefreshAsync();
                    IsBusy = false;
                }
            });

            // Unlike REFRESH, this path does not check IsBusy before refreshing.
            _connectionSuiteAPIHelpers.RefreshEvent += RefreshEvent;
        }

        /// <summary>
        /// Returns a Task so it matches the helpers' event delegate, and awaits a full
        /// RefreshAsync.
        /// </summary>
        async Task RefreshEvent(object sender, EventArgs e)
        {
            await RefreshAsync();
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Loads the page in a fixed order: overview flags, carrier, quota usage, MB quota, time
        /// quota, a second carrier read, then the login state. Every early return hides the loading
        /// dialog first. A renewed session token or a user's retry reruns the whole method, and
        /// other failures stop it, leaving the properties set so far in place.
        /// </summary>
        public override async Task InitializeAsync()
        {
            UserDialogs.Instance.ShowLoading(Resources.LoadingText);
            // Wi-Fi is required unless Settings.TestServerSetting is on, in which case the load
            // goes ahead anyway.
            if (!_connectivityService.IsConnectedToWifi() && !Settings.TestServerSetting)
            {
                UserDialogs.Instance.HideLoading();
                await App.Current.MainPage.DisplayAlert(Resources.ErrorText, Resources.ErrorNotConnectedToWiFiToRefresh, Resources.OkText);
                return;
            }

            #region get activecarrier and display quotastatus
            try
            {
                // The flags and currency are cached in fields because the steps below,
                // RefreshAsync and SetLogoutNotifications read them later.
                Overview returnData = await connectionSuiteAPIService.GetOverviewAsync();
                isMBQuotaEnabled = returnData.MBQuotaEnabled;
                isTimeQuotaEnabled = returnData.TimeQuotaEnabled;
                quotaCurrency = returnData.QuotaCurrency;
            }
            catch (PostToServerAsyncException)
            {
                UserDialogs.Instance.HideLoading();
                // Unlike the later catches, this one reruns the whole load after the network
                // message without asking whether to retry.
                await GeneralExceptionHandler.DisplayUserErrorNetwork();
                await InitializeAsync();
                return;
            }
            catch (ApiException)
            {
                UserDialogs.Instance.HideLoading();
                await GeneralExceptionHandler.DisplayUserError(Resources.ErrorTryAgain);

                await InitializeAsync();
                return;
            }
            catch (ServerException exception)
            {
                UserDialogs.Instance.HideLoading();
                // The session-token error gets one renewal attempt. On success the load starts
                // over; otherwise the error goes to the general handler.
                if (exception.Message == "SYSTEM_INVALID_SESSION_TOKEN")
                {
                    if (await connectionSuiteAPIService.AttemptUpdateSessionTokenAsync() == true)
                    {
                        await InitializeAsync();
                        return;
                    }
                }
                await GeneralExceptionHandler.HandleExceptionAsync(exception, connectionSuiteAPIService, true);

                return;
            }

            // InitCarrierAsync returns null on failure or a declined retry, which ends the load
            // here. The NetworkControlDisabled text is not empty, so the load continues in that
            // case.
            ActiveCarrier = await InitCarrierAsync();
            if (string.IsNullOrEmpty(ActiveCarrier))
            {
                UserDialogs.Instance.HideLoading();
                return;
            }

            // The balance block below is skipped when the service returns null.
            Quota quotaUse = null;
            try
            {
                quotaUse = await connectionSuiteAPIService.GetQuotaUsageAsync();
            }
            catch (PostToServerAsyncException exception)
            {
                UserDialogs.Instance.HideLoading();
                // A true answer from the prompt reruns the whole load; false leaves the page as it
                // is.
                if (await GeneralExceptionHandler.PromptUserError(exception.Message, true))
                    await InitializeAsync();
                return;
            }
            catch (ServerException exception)
            {
                UserDialogs.Instance.HideLoading();
                if (exception.Message == "SYSTEM_INVALID_SESSION_TOKEN")
                {
                    if (await connectionSuiteAPIService.AttemptUpdateSessionTokenAsync() == true)
                    {
                        await InitializeAsync();
                        return;
                    }
                }
                await GeneralExceptionHandler.HandleExceptionAsync(exception, connectionSuiteAPIService, true);
                return;
            }
            catch (ApiException exception)
            {
                UserDialogs.Instance.HideLoading();
                if (await GeneralExceptionHandler.PromptUserError(exception.Message, true))
                    await InitializeAsync();
                return;
            }

            if (quotaUse != null)
            {
                userBalanceValue = quotaUse.UserBalance;
                // Example: a balance of 12.3 becomes "13" followed by a space and the currency.
                // The number uses the current culture's formatting.
                UserBalance = Math.Ceiling(quotaUse.UserBalance).ToString() + " " + quotaCurrency;

                // This only ever switches the balance row on; nothing here hides it.
                if (userBalanceValue > 0)
                    UserBalanceIsVisible = true;
            }

            if (isMBQuotaEnabled)
            {
                // Besides returning the carrier limits and usage, this sets FreeQuotaProgress and
                // FreeQuotaPercentageText. Null means the user declined a retry or the error was
                // already handled.
                var quotaReturn = await InitFreeQuotaAsync(quotaUse);
                if (quotaReturn == null)
                {
                    UserDialogs.Instance.HideLoading();
                    return;
                }

                // The status comes from the free MB left, which is the carrier's FreeQuota minus
                // QuotaUsage.
                QuotaStatus = InitQuotaStatus(quotaReturn);

                #region set freequota text
                // Uses the raw float values, not the rounded Freequota string. For example, usage
                // 12.5 and a quota of 100 read "12.5 MB (of 100 MB)", with culture-dependent
                // decimals.
                FreeQuotaText = string.Format("{0} MB (of {1} MB)", quotaReturn.QuotaUsage, quotaReturn.QuotaRem.FreeQuota);
                FreeQuotaItemIsVisible = true;
                #endregion

                QuotaUpdateText = InitQuotaUpdatedIn(quotaReturn);
                QuotaUpdateIsVisible = true;

                // InitPurchasedQuota returns the literal text "null" when there is no purchased
                // quota to show. As a side effect it also fills the purchased progress and
                // percentage.
                string purchasedQuotaString = InitPurchasedQuota(quotaUse, quotaReturn);
                if (purchasedQuotaString != "null")
                {
                    PurchasedQuotaText = purchasedQuotaString;
                    PurchasedQuotaItemIsVisible = true;
                }
                else
                {
                    PurchasedQuotaText = "";
                    PurchasedQuotaItemIsVisible = false;
                }
            }
            else
            {

                QuotaStatus = Resources.NoRestrictionText;
                FreeQuotaItemIsVisible = false;
                PurchasedQuotaItemIsVisible = false;
                QuotaUpdateIsVisible = false;
            }

            if (isTimeQuotaEnabled)
            {
                // On an API error InitRemTimeAsync returns an empty string and leaves
                // remainingtimeCalculated unchanged.
                RemainingTime = await InitRemTimeAsync();

                // When the result is -1 (no restriction), RemainingTime holds the NoRestriction
                // text but the row stays hidden.
                if (remainingtimeCalculated != -1)
                {
                    RemainingTimeIsVisible = true;
                }
            }
            else
            {
                RemainingTimeIsVisible = false;
                // Setting -1 here makes SetLogoutNotifications take the autologout branch and
                // makes StartTimer skip the time countdown.
                remainingtimeCalculated = -1;
            }
            #endregion

            #region set internet isToggled
            //Used to refresh ActiveCarrier due to carrier may have autoswitched
            string carrier = await InitCarrierAsync();
            // Null means the carrier read failed or the retry was declined. The page keeps the
            // values loaded so far.
            if (string.IsNullOrEmpty(carrier))
            {
                UserDialogs.Instance.HideLoading();
                return;
            }

            // If the carrier changed between the two reads, RefreshAsync runs a full nested load
            // and posts notifications. This call then goes on to the login check.
            if (carrier != ActiveCarrier)
                await RefreshAsync();
            //check if the internet is turned on before proceeding
            if (await CheckIfInternetIsActivatedAsync())
            {
                try
                {
                    // The switch is turned on before the server calls so the page shows the
                    // logged-in state. Each catch below turns it back off.
                    UseInternetIsToggled = true;
                    //renew the "time left" when logged in
                    await connectionSuiteAPIService.RenewAsync();

                    CheckResult result = await connectionSuiteAPIService.GetCheckAsync("InitializeAsync");
                    // A missing RemainingTimeSec gives 0.
                    autologout = result.RemainingTimeSec.GetValueOrDefault(0);
                }
                //errors
                catch (PostToServerAsyncException exception)
                {
                    UserDialogs.Instance.HideLoading();
                    UseInternetIsToggled = false;
                    if (await GeneralExceptionHandler.PromptUserError(exception.Message, true))
                        await InitializeAsync();
                    return;
                }
                catch (ServerException exception)
                {
                    UserDialogs.Instance.HideLoading();
                    UseInternetIsToggled = false;
                    #region session token attempt
                    if (exception.Message == "SYSTEM_INVALID_SESSION_TOKEN")
                    {
                        if (await connectionSuiteAPIService.AttemptUpdateSessionTokenAsync() == true)
                        {
                            await InitializeAsync();
                            return;
                        }
                    }
                    #endregion

                    await GeneralExceptionHandler.HandleExceptionAsync(exception, connectionSuiteAPIService, true);
                    return;
                }
                catch (ApiException exception)
                {
                    UserDialogs.Instance.HideLoading();
                    UseInternetIsToggled = false;
                    if (await GeneralExceptionHandler.PromptUserError(exception.Message, true))
                        await InitializeAsync();
                    return;
                }
            }
            #endregion

            UserDialogs.Instance.HideLoading();
        }


        /// <summary>
        /// Reloads everything first, so the notification below receives the fresh autologout, time
        /// quota and MB quota values. customAutoLogoutTimeSpan is sent as float seconds and is 0
        /// when no custom logout is set.
        /// </summary>
        public async override Task RefreshAsync()
        {
            await InitializeAsync();

            // DependencyService.Get returns null when no platform implementation is registered,
            // and ?. then skips the call.
            DependencyService.Get<IPushNotification>()?.Refresh();
            MessagingCenter.Send<ConnectionPageViewModel>(this, "GET_ACTIVE_DEVICES");
            //if we have quota (not -1) we use time quota as calculating factor, otherwise autologout time
            DependencyService.Get<IPushNotification>()?.PushLogInTimerNotification(autologout, (float)customAutoLogoutTimeSpan.TotalSeconds, remainingtimeCalculated, FreeQuotaProgress, FreeQuotaText, isMBQuotaEnabled, PurchasedQuotaProgress, PurchasedQuotaText);
            // Clears the red color left by a failed deactivation.
            UseInternetSwitchBackgroundColor = Color.Transparent;
        }

        /// <summary>
        /// Returns the server's logged-in state. On API, server or network errors the user is
        /// prompted; with &amp;&amp; the check repeats only when the prompt returns true, and
        /// declining gives false. A NullReferenceException shows its message and returns false.
        /// </summary>
        async Task<bool> CheckIfInternetIsActivatedAsync()
        {
            try
            {
                return await connectionSuiteAPIService.IsLoggedInAsync();
            }
            catch (NullReferenceException exception)
            {
                await App.Current.MainPage.DisplayAlert(Resources.SomethingWentWrongText, exception.Message, Resources.OkText);
                return false;
            }
            catch (PostToServerAsyncException exception)
            {
                return (await GeneralExceptionHandler.PromptUserError(exception.Message, true) && await CheckIfInternetIsActivatedAsync());
            }
            catch (ServerException exception)
            {
                return (await GeneralExceptionHandler.PromptUserError(exception.Message, true) && await CheckIfInternetIsActivatedAsync());
            }
            catch (ApiException exception)
            {
                return (await GeneralExceptionHandler.PromptUserError(exception.Message, true) && await CheckIfInternetIsActivatedAsync());
            }
        }
        /// <summary>
        /// Polled every 10 seconds by the timer that ActivateInternetAsync starts. Being async
        /// void, its callers cannot await it. When the server reports logged out while the switch
        /// is on, it shows local notification 1338, switches off and requests the active devices.
        /// </summary>
        private async void CheckIfUserIsStillLoggedInAsync()
        {
            try
            {
                if (!await connectionSuiteAPIService.IsLoggedInAsync() && UseInternetIsToggled == true)
                {
                    CrossLocalNotifications.Current.Show(Resources.InfoText, Resources.InfoLoggedOut, 1338);
                    UseInternetIsToggled = false;
                    MessagingCenter.Send<ConnectionPageViewModel>(this, "GET_ACTIVE_DEVICES");
                }
            }
            catch (PostToServerAsyncException)
            {
                // Network and API failures switch the toggle off without a message. That also
                // stops both timers on their next tick.
                UseInternetIsToggled = false;
            }
            catch (ServerException exception)
            {

                if (exception.Message == "SYSTEM_INVALID_SESSION_TOKEN")
                {
                    if (await connectionSuiteAPIService.AttemptUpdateSessionTokenAsync() == true)
                    {
                        // After a renewed token the check runs again without being awaited,
                        // because the method is async void.
                        CheckIfUserIsStillLoggedInAsync();
                        return;
                    }
                }
                await GeneralExceptionHandler.HandleExceptionAsync(exception, connectionSuiteAPIService, true);
            }
            catch (ApiException)
            {
                UseInternetIsToggled = false;
            }
        }

        /// <summary>
        /// Checks Wi-Fi through the static NetworkService, then shows loading, asks for hire
        /// status, starts the 10-second login poll, and calls the server. After that it confirms
        /// the login, checks the custom logout time, and only then locks the entry, schedules
        /// notifications and starts the countdown. Every failure turns the switch off.
        /// </summary>
        private async Task ActivateInternetAsync()
        {
            if (!NetworkService.IsConnectedToWifi())
            {
                await App.Current.MainPage.DisplayAlert(Resources.ErrorText, Resources.ErrorNotConnectedToInternet, Resources.OkText);
                UseInternetIsToggled = false;
                return;
            }
            UserDialogs.Instance.ShowLoading(Resources.ConnectingToInternet);

            MessagingCenter.Send<ConnectionPageViewModel>(this, "GET_HIRE_STATUS");
            // The poll starts before the login attempt, and every recursive retry of this method
            // starts another one. Each poll ends once the switch is off or
            // Settings.LoggedInAndPressed is false.
            Device.StartTimer(new TimeSpan(0, 0, 10), () =>
            {
                if (!UseInternetIsToggled || Settings.LoggedInAndPressed == false)
                    return false;
                CheckIfUserIsStillLoggedInAsync();
                return true;
            });

            try
            {
                // Any exception here goes to the catches below before UseInternetAsync runs.
                await connectionSuiteAPIService.IsEveryThingOkAsync();
                await connectionSuiteAPIService.UseInternetAsync();

                CheckResult result = await connectionSuiteAPIService.GetCheckAsync("ActivateInternetAsync");
                // Seconds until server logout, later counted down by StartTimer and used by
                // SetLogoutNotifications.
                autologout = result.RemainingTimeSec.GetValueOrDefault(0);
                //We refresh here to make all active devices refresh (due to internet turning on)
                MessagingCenter.Send<ConnectionPageViewModel>(this, "GET_ACTIVE_DEVICES");
            }
            catch (ApiException exception)
            {
                UserDialogs.Instance.HideLoading();
                UseInternetIsToggled = false;
                if (await GeneralExceptionHandler.PromptUserError(exception.Message, true))
                    await ActivateInternetAsync();
                return;
            }
            catch (PostToServerAsyncException exception)
            {
                UserDialogs.Instance.HideLoading();
                UseInternetIsToggled = false;
                if (await GeneralExceptionHandler.PromptUserError(exception.Message, true))
                    await ActivateInternetAsync();
                return;
            }
            catch (ServerException exception)
            {
                UserDialogs.Instance.HideLoading();
                UseInternetIsToggled = false;

                // A null hire status means no request exists yet, so the user may register one.
                // Any other result means a request is pending. Errors while fetching the status
                // end activation silently with the switch off.
                if (exception.Message == "USER_HIRE_REQUIRED")
                {
                    HireStatus hireStatus = null;

                    try
                    {
                        hireStatus = await connectionSuiteAPIService.GetHireStatusAsync();
                    }
                    catch (PostToServerAsyncException) { return; }
                    catch (ServerException) { return; }
                    catch (ApiException) { return; }

                    if (hireStatus == null)
                    {
                        if (await App.Current.MainPage.DisplayAlert(Resources.UserHireHeader, Resources.UserRequestHireDescription, Resources.YesText, Resources.CancelText))
                        {
                            bool result = await _connectionSuiteAPIHelpers.RegisterHireAsync();
                            // The switch reflects whether registration succeeded. No login is
                            // attempted afterwards.
                            UseInternetIsToggled = result;
                        }
                    }
                    else
                    {
                        await App.Current.MainPage.DisplayAlert(Resources.PendingHireHeaderText, Resources.PendingHirePleaseWait, Resources.OkText);
                    }

                    return;
                }
                if (exception.Message == "SYSTEM_INVALID_SESSION_TOKEN")
                {
                    if (await connectionSuiteAPIService.AttemptUpdateSessionTokenAsync() == true)
                    {
                        await ActivateInternetAsync();
                        return;
                    }
                }
                await GeneralExceptionHandler.HandleExceptionAsync(exception, connectionSuiteAPIService, true);
                return;
            }

            // Even when every call succeeded, the server's login state is checked before the
            // countdown starts.
            if (!await CheckIfInternetIsActivatedAsync())
            {
                UseInternetIsToggled = false;
                UseInternetSwitchBackgroundColor = Color.Transparent;
                UserDialogs.Instance.HideLoading();
                return;
            }

            UserDialogs.Instance.HideLoading();
            // True means the user chose to try again, so the switch goes off and they can correct
            // the entry. The loading dialog is already hidden at this point.
            if (await CheckCustomLogoutTime())
            {
                UseInternetIsToggled = false;
                return;
            }


            AutologoutIsVisible = true;
            //lock custom autologout time for changes while log in
            CustomAutoLogoutIsEnabled = false;
            DependencyService.Get<IPushNotification>()?.Login();
            // Receives the autologout seconds, the custom seconds (0 if none), the time quota
            // seconds (-1 if none) and both MB quotas.
            DependencyService.Get<IPushNotification>()?.PushLogInTimerNotification(autologout, (float)customAutoLogoutTimeSpan.TotalSeconds, remainingtimeCalculated, FreeQuotaProgress, FreeQuotaText, isMBQuotaEnabled, PurchasedQuotaProgress, PurchasedQuotaText);
            SetLogoutNotifications();
            // Must run after CheckCustomLogoutTime, because StartTimer reads
            // customAutoLogoutTimeSpan when it starts.
            StartTimer();
            UseInternetSwitchBackgroundColor = Color.Transparent;
            UserDialogs.Instance.HideLoading();
        }

        /// <summary>
        /// Schedules a logout notification and a warning five minutes earlier. The custom time wins
        /// when it is above zero. Otherwise whichever of autologout and time quota ends first is
        /// used, with -1 meaning no time quota. Below five minutes of remaining time, the warning's
        /// scheduled time is earlier than now.
        /// </summary>
        void SetLogoutNotifications()
        {
            TimeSpan desiredTimeBeforeLogout = new TimeSpan(0, 5, 0);

            bool customLogoutActivate = customAutoLogoutTimeSpan.TotalSeconds > 0;

            string logOutTitle = "";
            string logoutDescription = "";
            double notificationSeconds;
            string warningTitle = "";
            string warningDescriptionMessage = "";
            double warningNotificationSeconds;
            

            if (customLogoutActivate)
            {
                logOutTitle = Resources.InfoCustomAutologoutRunOutNotficationTitle;
                logoutDescription = Resources.InfoCustomAutologoutNotfication;
                
                notificationSeconds = customAutoLogoutTimeSpan.TotalSeconds;
                warningTitle = string.Format(Resources.WarningCustomLogout, desiredTimeBeforeLogout.Minutes);
                warningDescriptionMessage = string.Format(Resources.WarningCustomLogout, desiredTimeBeforeLogout.Minutes);
                // Example: a custom time of 00:30:00 gives the logout at 1800 s and the warning at
                // 1500 s.
                warningNotificationSeconds = customAutoLogoutTimeSpan.TotalSeconds - desiredTimeBeforeLogout.TotalSeconds;

                //analytics
                AnalyticService.TrackEvent("USING_CUSTOM_LOGOUT_TIMER");
            }
            else if (autologout < remainingtimeCalculated || remainingtimeCalculated == -1)
            {
                // Reached when the server autologout comes first or there is no time quota.
                // Example: autologout 1200 with 3600 s of quota picks this branch, giving a logout
                // at 1200 s and a warning at 900 s.
                logOutTitle = Resources.InfoAutoLogoutNotificationTitle;
                logoutDescription = Resources.InfoAutoLogout;

                notificationSeconds = autologout;
                warningTitle = string.Format(Resources.InfoAutologoutWarningTitle, desiredTimeBeforeLogout.Minutes);
                warningDescriptionMessage = Resources.InfoAutologoutWarningMessage;
                warningNotificationSeconds = autologout - desiredTimeBeforeLogout.TotalSeconds;

            }
            else
            {
                // Reached when the time quota ends first or at the same moment. Example:
                // autologout 3600 with 1800 s of quota gives a logout at 1800 s and a warning at
                // 1500 s.
                logOutTitle = Resources.InfoTimeQuotaLogoutNotificationTitle;
                logoutDescription = Resources.InfoTimeQuotaLogout;

                notificationSeconds = remainingtimeCalculated;

                warningTitle = string.Format(Resources.InfoTimeQuotaWarningTitle, desiredTimeBeforeLogout.Minutes);
                warningDescriptionMessage = Resources.InfoTimeQuotaWarningMessage;
                warningNotificationSeconds = remainingtimeCalculated - desiredTimeBeforeLogout.TotalSeconds;

            }

            // The logout notification has id 1337 and its warning 1339, so neither replaces the
            // other. DeactivateInternetAsync cancels both.
            CrossLocalNotifications.Current.Show(logOutTitle, logoutDescription, 1337, DateTime.Now.AddSeconds(notificationSeconds));
            CrossLocalNotifications.Current.Show(warningTitle, warningDescriptionMessage, 1339, DateTime.Now.AddSeconds(warningNotificationSeconds));

        }

        /// <summary>
        /// Resets the custom span to zero and then parses the entry as exact "hh:mm:ss" in
        /// invariant culture, so hours run 00 to 23. The value may not exceed autologout:
        /// "00:45:00" against 3600 s passes, "02:00:00" does not. Returns true when the user picks
        /// the try-again button.
        /// </summary>
        public async Task<bool> CheckCustomLogoutTime()
        {
            bool reset = false;
            customAutoLogoutTimeSpan = new TimeSpan(0, 0, 0);

            if (CustomAutoLogout.Length >= 1)
            {
                // On failure TryParseExact leaves the span at zero, so choosing to start anyway
                // proceeds without a custom logout.
                if (!TimeSpan.TryParseExact(CustomAutoLogout, "hh\\:mm\\:ss", CultureInfo.InvariantCulture, TimeSpanStyles.None, out customAutoLogoutTimeSpan))
                {
                    reset = await App.Current.MainPage.DisplayAlert(Resources.WrongTimeFormatError, Resources.WrongTimeFormatMessage, Resources.TryAgainText, Resources.StartInternet);
                }
                else if (TimeSpan.FromSeconds(autologout) < customAutoLogoutTimeSpan)
                {
                    reset = await App.Current.MainPage.DisplayAlert(Resources.WrongCustomLogoutTimeError, Resources.WrongCustomLogoutTimeMessage, Resources.TryAgainText, Resources.StartInternet);
                    customAutoLogoutTimeSpan = new TimeSpan(0, 0, 0);
                }
            }
            else
            {
                // An empty entry hides the field for this session. DeactivateInternetAsync shows
                // it again.
                CustomAutoLogoutEntryIsVisible = false;
            }

            return reset;
        }

        /// <summary>
        /// Runs a one-second tick that subtracts real elapsed whole seconds from every active
        /// counter and stops when the switch is off, when another timer is running, or when any
        /// limit reaches zero.
        /// </summary>
        public void StartTimer()
        {
            TimeSpan tickInterval = new TimeSpan(0, 0, 1);

            // Captured once at start, so editing the custom time afterwards does not change this
            // timer.
            bool customAutologoutEnabled = customAutoLogoutTimeSpan.TotalSeconds > 0;

            numTimersRunning++;

            // Unix seconds truncated to whole numbers. Each tick measures the gap from here.
            long lastKnownUnix = (long) DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
            Xamarin.Forms.Device.StartTimer(tickInterval, () =>
            {
                long currUnix = (long)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
                // Example: ticks read at 100 s and then at 103 s give diffUnix 3, so every counter
                // drops by 3 seconds even if ticks were late.
                long diffUnix = currUnix - lastKnownUnix;
                lastKnownUnix = (long)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;

                // One running timer is kept: a tick that sees a second timer retires its own.
                if (!UseInternetIsToggled || numTimersRunning > 1)
                {
                    numTimersRunning--;
                    return false;
                }


                //decrement if we are using time quota
                // The time quota counts down only while it is a real value. The value -1 means
                // "no time restriction" and must never be decremented; it is read before the
                // countdown, which may itself reach -1.
                bool timeQuotaCounting = isTimeQuotaEnabled && remainingtimeCalculated != -1;
                if (timeQuotaCounting)
                {
                    remainingtimeCalculated -= diffUnix;
                    RemainingTime = TimeSpan.FromSeconds(remainingtimeCalculated).ToString("hh\\:mm\\:ss", CultureInfo.InvariantCulture);
                }

                //decrement the autologout time and display it
                autologout -= (int)diffUnix;
                // autologout is an int, so it counts down in whole seconds.
                AutoLogoutText = TimeSpan.FromSeconds(autologout).ToString("hh\\:mm\\:ss", CultureInfo.InvariantCulture);

                //Decrement if we are using custom logout time 
                if (customAutologoutEnabled)
                {
                    // The span loses the same whole seconds as the other counters.
                    customAutoLogoutTimeSpan -= new TimeSpan(0, 0, (int)diffUnix);
                    CustomAutoLogout = customAutoLogoutTimeSpan.ToString("hh\\:mm\\:ss", CultureInfo.InvariantCulture);
                }

                //if the autologout time runs out
                if (autologout <= 0)
                {
                    // Checked first, so if several limits expire in the same tick only this alert
                    // appears. The alert is not awaited because the timer callback is synchronous.
                    App.Current.MainPage.DisplayAlert(Resources.ErrorText, Resources.InfoAutoLogout, Resources.OkText);
                    UseInternetIsToggled = false;
                    numTimersRunning--;
                    return false;
                }

                //if we run out of time on time quota usage
                if (timeQuotaCounting && remainingtimeCalculated <= 0)
                {
                    // timeQuotaCounting was read before the decrement, so a quota that lands
                    // exactly on -1 still ends the session here.
                    App.Current.MainPage.DisplayAlert(Resources.ErrorText, Resources.InfoTimeQuotaLogout, Resources.OkText);
                    UseInternetIsToggled = false;
                    numTimersRunning--;
                    return false;
                }

                //if we activated custom logout time and it runs out
                if (customAutoLogoutTimeSpan.TotalSeconds <= 0 && customAutologoutEnabled)
                {
                    // Only a timer that started with a custom time can end through this branch.
                    App.Current.MainPage.DisplayAlert(Resources.InfoHeaderText, Resources.InfoCustomAutologout, Resources.OkText);
                    // Shows zero in the entry instead of whatever the last decrement left.
                    CustomAutoLogout = "00:00:00"; //set the box to 0
                    UseInternetIsToggled = false;
                    numTimersRunning--;

                    return false;
                }

                // Returning true keeps the one-second tick running.
                return true;
            });
            
        }

        /// <summary>
        /// Cancels the push notification and both scheduled local notifications first, then logs
        /// out on the server only when Settings.LoggedInAndPressed is set. On failure it paints the
        /// switch red and can rerun itself, cancelling the notifications again. The switch value
        /// itself is left as it is.
        /// </summary>
        public async Task DeactivateInternetAsync()
        {
            DependencyService.Get<IPushNotification>()?.CancelLoginNotification();
            CrossLocalNotifications.Current.Cancel(1337);
            CrossLocalNotifications.Current.Cancel(1339);
            try
            {
                if (Settings.LoggedInAndPressed)
                {
                    //Allow custom autologout time for change
                    CustomAutoLogoutIsEnabled = true;
                    AutologoutIsVisible = false;
                    // Also reopens the entry that CheckCustomLogoutTime may have hidden.
                    CustomAutoLogoutEntryIsVisible = true;
                    UserDialogs.Instance.ShowLoading(Resources.DeactivatingInternet);

                    await connectionSuiteAPIService.LogoutAsync(null);

                    UserDialogs.Instance.HideLoading();
                    // Asks device listeners to reload now that internet is off.
                    MessagingCenter.Send<ConnectionPageViewModel>(this, "GET_ACTIVE_DEVICES");
                }
            }
            catch (PostToServerAsyncException exception)
            {
                UserDialogs.Instance.HideLoading();
                // Red marks a logout that did not reach the server. RefreshAsync and a completed
                // activation clear it.
                UseInternetSwitchBackgroundColor = Color.Red;

                if (await GeneralExceptionHandler.PromptUserError(exception.Message, true))
                    await DeactivateInternetAsync();
                return;
            }
            catch (ApiException exception)
            {
                UserDialogs.Instance.HideLoading();
                UseInternetSwitchBackgroundColor = Color.Red;

                if (await GeneralExceptionHandler.PromptUserError(exception.Message, true))
                    await DeactivateInternetAsync();
                return;
            }
            catch (ServerException exception)
            {
                UserDialogs.Instance.HideLoading();
                if (exception.Message == "SYSTEM_INVALID_SESSION_TOKEN")
                {
                    if (await connectionSuiteAPIService.AttemptUpdateSessionTokenAsync() == true)
                    {
                        await DeactivateInternetAsync();
                        return;
                    }
                }
                await GeneralExceptionHandler.HandleExceptionAsync(exception, connectionSuiteAPIService, true);
                // Unlike the other catches, this one colors the switch only after the general
                // handler returns.
                UseInternetSwitchBackgroundColor = Color.Red;

                return;
            }

        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Builds the carrier label. The service's "False" reply maps to NetworkControlDisabled.
        /// Otherwise the listed carriers are matched by comparing the ID as text, giving "name
        /// (type)". Network and API errors offer a retry or return null; server errors go to the
        /// handler and return null without a token renewal.
        /// </summary>
        private async Task<string> InitCarrierAsync()
        {
            string activeCarrierId = "";
            Carrier activeCarrier = null;

            try
            {
                activeCarrierId = await connectionSuiteAPIService.GetCurrentCarrierIDAsync();
                if (activeCarrierId == "False")
                {
                    return Resources.NetworkControlDisabled;
                }

                var carriers = await connectionSuiteAPIService.ListCarriersAsync();
                // FirstOrDefault returns null when no carrier matches the ID; the ID is then shown
                // as it is.
                activeCarrier = carriers.Carriers.Where(x => x.CarrierID.ToString() == activeCarrierId).FirstOrDefault();
                if (activeCarrier == null)
                    return activeCarrierId;

                return activeCarrier.CarrierName + " (" + activeCarrier.TypeName + ")";
            }
            catch (PostToServerAsyncException exception)
            {
                if (await GeneralExceptionHandler.PromptUserError(exception.Message, true))
                    return await InitCarrierAsync();
                else
                    return null;
            }
            catch (ApiException exception)
            {
                if (await GeneralExceptionHandler.PromptUserError(exception.Message, true))
                    return await InitCarrierAsync();
                else
                    return null;
            }
            catch (ServerException exception)
            {
                await GeneralExceptionHandler.HandleExceptionAsync(exception, connectionSuiteAPIService, true);
                return null;
            }

        }



        /// <summary>
        /// Maps the period name to a localized word (anything other than Month, Week or Day leaves
        /// it empty) and compares the free MB left. Example: a free quota of 500 with 500 used
        /// leaves 0, so the status becomes the purchasing text with the price per MB rounded up.
        /// </summary>
        private string InitQuotaStatus(QuotaInfoReturn q)
        {
            string quotaPeriodName = q.QuotaRem.PeriodName;
            string periodText = "";
            float freeQuota = q.QuotaRem.FreeQuota - q.QuotaUsage;
            string status = "";

            //which period?
            if (quotaPeriodName == "Month")
                periodText = Resources.Monthly;
            else if (quotaPeriodName == "Week")
                periodText = Resources.Weekly;
            else if (quotaPeriodName == "Day")
                periodText = Resources.Daily;

            string freequotastat = periodText + " " + Resources.FreeQuota;

            //if freequota is 0 then status is topup, else freequota
            string topupprice = "Purchasing Quota (" + Math.Ceiling(q.QuotaRem.TopUpPrice).ToString() + " " + quotaCurrency + "/MB)";
            //quota is out?

            if (freeQuota <= 0)
            {
                freeQuota = 0;
                status = topupprice;
            }
            else
            {
                status = freequotastat;
            }

            return status;
            

        }



        /// <summary>
        /// Fetches the carrier's quota limits and returns them with the free MB used, taken from
        /// the quota usage passed in. Along the way it sets the free progress and percentage. A
        /// null carrier or an error offers a retry; a declined retry returns null.
        /// </summary>
        private async Task<QuotaInfoReturn> InitFreeQuotaAsync(Quota quotaUse)
        {
            try
            {
                #region get and display freequota usage
                // The result is discarded; the usage comes from quotaUse instead.
                await connectionSuiteAPIService.GetMegabyteUsageAsync();
                #endregion

                QuotaCarrier quotaCarrier = await connectionSuiteAPIService.GetCarrierAsync();
                if (quotaCarrier == null)
                {
                    UserDialogs.Instance.HideLoading();
                    //Check back when controls have been enabled
                    if (await GeneralExceptionHandler.PromptUserError(Resources.NetworkControlDisabled, true))
                        return await InitFreeQuotaAsync(quotaUse);
                    else
                        return null;
                }
                float usageReturn = quotaUse.FreeQuotaUsed;

                #region calculate the freequota percent and display in progressbar
                // Float division does not throw: 0/0 gives NaN and x/0 gives infinity, which the
                // lines below map to 0 and 1. Example: 250 of 1000 MB gives 0.25, shown as "25 %".
                freeQuotaPercent = usageReturn / quotaCarrier.FreeQuota; //calculate percent usage of quota
                if (double.IsNaN(freeQuotaPercent))
                {
                    freeQuotaPercent = 0.0;
                }
                else if (double.IsPositiveInfinity(freeQuotaPercent))
                {
                    freeQuotaPercent = 1.0;
                }
                FreeQuotaProgress = freeQuotaPercent; //set progreass bar to the percent

                double percent = freeQuotaPercent * 100; //display in textform
                FreeQuotaPercentageText = Math.Ceiling(percent).ToString() + " %";
                #endregion

                string freequotaStr = Math.Ceiling(usageReturn).ToString() + " MB" + " (of " + Math.Ceiling(quotaCarrier.FreeQuota).ToString() + " MB)";
                

                // Freequota is rounded, but InitializeAsync builds its own text from QuotaUsage
                // and QuotaRem.
                return new QuotaInfoReturn() { QuotaRem = quotaCarrier, Freequota = freequotaStr, QuotaUsage = usageReturn };
            }
            catch (PostToServerAsyncException exception)
            {
                UserDialogs.Instance.HideLoading();
                if (await GeneralExceptionHandler.PromptUserError(exception.Message, true))
                    return await InitFreeQuotaAsync(quotaUse);
                else
                    return null;
            }
            catch (ApiException exception)
            {
                UserDialogs.Instance.HideLoading();
                if (await GeneralExceptionHandler.PromptUserError(exception.Message, true))
                    return await InitFreeQuotaAsync(quotaUse);
                else
                    return null;
            }
            catch (ServerException exception)
            {
                UserDialogs.Instance.HideLoading();
                if (exception.Message == "SYSTEM_INVALID_SESSION_TOKEN")
                {
                    if (await connectionSuiteAPIService.AttemptUpdateSessionTokenAsync() == true)
                    {
                        return await InitFreeQuotaAsync(quotaUse);
                    }
                }
                await GeneralExceptionHandler.HandleExceptionAsync(exception, connectionSuiteAPIService, true);
                return null;
            }
        }

        /// <summary>
        /// Shown only when top-up is allowed and there is either a balance or purchased MB already
        /// used. The total purchasable is the MB the balance buys plus the MB used. Example:
        /// balance 10, price 0.5 and 20 MB used give 40 MB, shown as "20 MB (of 40 MB)" and "50 %".
        /// </summary>
        private string InitPurchasedQuota(Quota quotaUse, QuotaInfoReturn q)
        {
            string purchasedQuotaString;
            bool topupallowed = q.QuotaRem.TopUpAllowed;

            //quota left in purchase quota
            if ((topupallowed == true && quotaUse.UserBalance > 0) || (topupallowed == true && quotaUse.PurchasedUsed > 0))
            {
                float topupprice = q.QuotaRem.TopUpPrice;
                float purchaseUsage = quotaUse.PurchasedUsed;
                float purchasedQuota = (quotaUse.UserBalance / topupprice + purchaseUsage);
                // With a price of 0 the division above gives infinity, so the balance is counted
                // directly as MB instead.
                if (topupprice == 0)
                {
                    purchasedQuota = quotaUse.UserBalance + purchaseUsage;
                }

                purchasedQuotaString = Math.Ceiling(purchaseUsage).ToString() + " MB" + " (of " + Math.Ceiling(purchasedQuota).ToString() + " MB)";

                #region calculate the purchased quota percent and display in progressbar
                purchasedQuotaPercent = purchaseUsage / purchasedQuota; //calculate percent usage of quota
                if (double.IsNaN(purchasedQuotaPercent))
                {
                    purchasedQuotaPercent = 0.0;
                }
                else if (double.IsPositiveInfinity(purchasedQuotaPercent))
                {
                    purchasedQuotaPercent = 1.0;
                }
                PurchasedQuotaProgress = purchasedQuotaPercent; //set progreass bar to the percent

                double percent = purchasedQuotaPercent * 100; //display in textform
                PurchasedQuotaPercentageText = Math.Ceiling(percent).ToString() + " %";
                #endregion
            }
            else
            {
                // The text "null" is the sentinel that InitializeAsync checks to hide the
                // purchased row.
                purchasedQuotaString = "null";
            }

            return purchasedQuotaString;
        }

        /// <summary>
        /// Returns days until the next period starts. Day always gives 1, and any unknown period
        /// name gives "0 day(s)".
        /// </summary>
        private string InitQuotaUpdatedIn(QuotaInfoReturn q)
        {
            string quotaPeriodName = q.QuotaRem.PeriodName;
            int daysUntilUpdated = 0;

            if (quotaPeriodName == "Month")
            {
                int day = DateTime.Today.Day;
                int month = DateTime.Today.Month;

                // This is the day count until the first day of the next month: February has 28
                // days, 29 in a leap year, the others 31 or 30. For example, the 10th of a 31-day
                // month gives |10 - 32| = 22.
                if (month == 2)
                {
                    // Example: the 28th of a 28-day February gives |28 - 29| = 1.
                    daysUntilUpdated = Math.Abs(day - (DateTime.DaysInMonth(DateTime.Today.Year, 2) + 1));
                }
                else if (month == 1 || month == 3 || month == 5 || month == 7 || month == 8 || month == 10 || month == 12) //here some months have 31 days
                {
                    daysUntilUpdated = Math.Abs(day - 32);
                }
                else
                {
                    // Example: the 30th of a 30-day month gives |30 - 31| = 1.
                    daysUntilUpdated = Math.Abs(day - 31); //every other month have 30 days
                }
            }
            else if (quotaPeriodName == "Week")
            {
                //calculate days until next monday
                switch (DateTime.Today.DayOfWeek)
                {
                    // Counts the days to the next Monday, so Monday itself gives 7 and Friday
                    // gives 3.
                    case DayOfWeek.Monday:
                        daysUntilUpdated = 7;
                        break;
                    case DayOfWeek.Tuesday:
                        daysUntilUpdated = 6;
                        break;
                    case DayOfWeek.Wednesday:
                        daysUntilUpdated = 5;
                        break;
                    case DayOfWeek.Thursday:
                        daysUntilUpdated = 4;
                        break;
                    case DayOfWeek.Friday:
                        daysUntilUpdated = 3;
                        break;
                    case DayOfWeek.Saturday:
                        daysUntilUpdated = 2;
                        break;
                    case DayOfWeek.Sunday:
                        daysUntilUpdated = 1;
                        break;
                }
            }
            else if (quotaPeriodName == "Day")
            {
                daysUntilUpdated = 1;
            }

            return daysUntilUpdated.ToString() + " day(s)";
        }

        /// <summary>
        /// Reads total and spent seconds. A total of -1 yields the NoRestriction text and sets the
        /// field to -1. Errors show a prompt with false passed and return an empty string, leaving
        /// remainingtimeCalculated as it was.
        /// </summary>
        private async Task<string> InitRemTimeAsync()
        {
            try
            {
                string remainingTimeString = "";
                Time t = await connectionSuiteAPIService.GetRemainingTimeAsync();
                //-1 means no time restriction
                if (t.TotalTimeSec == -1)
                {
                    remainingTimeString = Resources.NoRestriction;
                    remainingtimeCalculated = -1;
                }
                else
                {
                    int total = t.TotalTimeSec;
                    float spent = t.SpentTimeSec;

                    // Example: a total of 7200 with 1800.5 spent leaves 5399.5 s, shown as
                    // "01:29:59".
                    remainingtimeCalculated = total - spent;

                    //calculate, convert and display remaining time
                    TimeSpan remainingTimeSpan = TimeSpan.FromSeconds(remainingtimeCalculated);
                    // Days are not part of the format, so 90000 s shows as "01:00:00".
                    remainingTimeString = remainingTimeSpan.ToString("hh\\:mm\\:ss", CultureInfo.InvariantCulture);
                }

                return remainingTimeString;
            }
            catch (PostToServerAsyncException exception)
            {
                await GeneralExceptionHandler.PromptUserError(exception.Message, false);
                return "";
            }
            catch (ServerException exception)
            {
                await GeneralExceptionHandler.PromptUserError(exception.Message, false);
                return "";
            }
            catch (ApiException exception)
            {
                await GeneralExceptionHandler.PromptUserError(exception.Message, false);
                return "";
            }
        }

        /// <summary>
        /// Makes no server call. Switching the toggle off is enough to stop both timers on their
        /// next tick.
        /// </summary>
        public void Logout()
        {
            UseInternetIsToggled = false;
        }
        #endregion

        #region ICommands
        /// <summary>
        /// Branches on the current value of UseInternetIsToggled: true activates internet, false
        /// deactivates it.
        /// </summary>
        public Command UseInternetToggledCommand => _UseInternetToggledCommand ?? (_UseInternetToggledCommand = new Command(async (props) =>
        {
            if (UseInternetIsToggled == true)
            {
                await ActivateInternetAsync();
            }
            else
            {
                await DeactivateInternetAsync();
            }
        }));
        #endregion
    }
}
