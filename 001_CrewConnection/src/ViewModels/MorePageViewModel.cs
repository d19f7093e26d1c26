/*
 * Backs the More page: it loads the user's display name, email, server version and hire status
 * from the API service. It also exposes commands to sign out, change the password, show support
 * information and show app information. The constructor subscribes to GET_HIRE_STATUS from
 * ConnectionPageViewModel so the hire status can be reloaded on request, and to LOG_OUT, whose
 * handler drops both subscriptions. The API calls share one error pattern: connection and API
 * failures prompt the user and repeat the whole call when the prompt returns true. An invalid
 * session token triggers a token refresh and a repeat; any other failure goes to the general
 * handler.
 */
using System.Threading.Tasks;
using CrewConnection.ViewModels.Base;
using CrewConnection.Views;
using Xamarin.Forms;
using CrewConnection.Services.ConnectionSuiteAPI.Base;
using Acr.UserDialogs;
using System;
using Xamarin.Essentials;
using System.Globalization;
using CrewConnection.Utils;
using CrewConnection.Exceptions;
using Plugin.LocalNotifications;
using CrewConnection.Services.ConnectionSuiteAPIHelpers;
using CrewConnection.Resx;
using CrewConnection.Helpers;

namespace CrewConnection.ViewModels
{
    public class MorePageViewModel : ViewModelBase
    {
        private string username;
        public string Username
        {
            get { return username; }
            set
            {
                SetProperty(ref username, value);
            }
        }
        private string displayname;
        public string Displayname
        {
            get { return displayname; }
            set
            {
                SetProperty(ref displayname, value);
            }
        }

        private string hireStatus;
        public string HireStatus
        {
            get { return hireStatus; }
            set
            {
                SetProperty(ref hireStatus, value);
            }
        }

        /// <summary>
        /// Set once in the constructor from the runtime platform: one hex colour on Android and
        /// another on every other platform.
        /// </summary>
        private Color buttonTextColour;
        public Color ButtonTextColour
        {
            get { return buttonTextColour; }
            set { SetProperty(ref buttonTextColour, value); }
        }

        /// <summary>
        /// A plain auto-property with no change notification, so bindings only see the value set in
        /// the constructor, which is the platform's Small named size for a Button.
        /// </summary>
        public double ButtonFontSize { get; set; }

        /// <summary>
        /// Filled by GetInfoAsync and read only by the About dialog; string.Format shows it as
        /// empty until the version has loaded.
        /// </summary>
        private string ServerVersion { get; set; }

        //Dependency Injections
        private readonly IConnectionSuiteAPIService _connectionSuiteAPIService;
        private readonly ConnectionSuiteAPIHelpers _connectionSuiteAPIHelpers;

        public MorePageViewModel(IConnectionSuiteAPIService connectionSuiteAPIService, ConnectionSuiteAPIHelpers connectionSuiteAPIHelpers)
        {
            _connectionSuiteAPIService = connectionSuiteAPIService;
            _connectionSuiteAPIHelpers = connectionSuiteAPIHelpers;
            if (Device.RuntimePlatform == Device.Android)
            {
                ButtonTextColour = Color.FromHex("#65CAB9");
            }
            else
            {
                ButtonTextColour = Color.FromHex("#007AFF");
            }
            ButtonFontSize = Device.GetNamedSize(NamedSize.Small, typeof(Button));
            // Lets ConnectionPageViewModel ask this instance to reload the hire status; the sender
            // does not wait for the reload to finish.
            MessagingCenter.Subscribe<ConnectionPageViewModel>(this, "GET_HIRE_STATUS", async (sender) =>
            {
                await GetHireStatusAsync();
            });
            // Subscribed with sender type object to match the Send<object> call in SignOut; a
            // subscription with a different sender type would not receive that message.
            MessagingCenter.Subscribe<object>(this, "LOG_OUT", (sender =>
            {
                MessagingCenter.Unsubscribe<object>(this, "LOG_OUT");
                MessagingCenter.Unsubscribe<ConnectionPageViewModel>(this, "GET_HIRE_STATUS");
            }));
        }

        /// <summary>
        /// Info loads before hire status, one after the other. Each method catches its own API
        /// errors, so a failure in the first does not stop the second.
        /// </summary>
        public override async Task InitializeAsync()
        {
            await GetInfoAsync();
            await GetHireStatusAsync();
        }

        /// <summary>
        /// Called by the base RefreshCommand between setting and clearing IsBusy; the work itself
        /// is delegated to the shared helper service.
        /// </summary>
        public override async Task RefreshAsync()
        {
            await _connectionSuiteAPIHelpers.Refresh();
        }

        public async Task GetInfoAsync()
        {
            // A retry calls this method again and awaits it, so each true prompt result adds one
            // nested call.
            try
            {
                var userInfo = await _connectionSuiteAPIService.GetUserInfoAsync();
                Displayname = userInfo.DisplayName;
                Username = userInfo.Email;
                ServerVersion = await _connectionSuiteAPIService.GetVersionInfoAsync();
            }
            catch (PostToServerAsyncException e)
            {
                if (await GeneralExceptionHandler.PromptUserError(e.Message, true))
                {
                    await GetInfoAsync();
                }
            }
            catch (ApiException e)
            {
                if (await GeneralExceptionHandler.PromptUserError(e.Message, true))
                {
                    await GetInfoAsync();
                }
            }
            catch (ServerException e)
            {
                // Fields are blanked first, so the page shows empty values unless the repeated
                // call after a successful token refresh fills them again.
                Displayname = "";
                Username = "";
                ServerVersion = "";
                if (e.Message == "SYSTEM_INVALID_SESSION_TOKEN")
                {
                    if (await _connectionSuiteAPIService.AttemptUpdateSessionTokenAsync())
                    {
                        await GetInfoAsync();
                        // The return skips the general handler once the repeated call has run.
                        return;
                    }
                }
                await GeneralExceptionHandler.HandleExceptionAsync(e, _connectionSuiteAPIService, true);
            }
        }

        public async Task GetHireStatusAsync()
        {
            try
            {
                //Checks hire status
                var hireStatus = await _connectionSuiteAPIService.GetHireStatusAsync();
                if (hireStatus != null)
                {
                    // ToDate is read as seconds since the Unix epoch. Today's calendar date is
                    // taken at midnight and marked UTC, so days is the fractional distance between
                    // them. Example: a ToDate at midnight UTC three days after today's date gives
                    // days = 3, shown through InfoDaysRemainingFormat; a ToDate at noon today
                    // gives 0.5, which also uses that format.
                    DateTime origin = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    DateTime today = new DateTime(DateTime.Today.Year, DateTime.Today.Month, DateTime.Today.Day, 0, 0, 0, DateTimeKind.Utc);
                    double days = origin.AddSeconds(hireStatus.ToDate).Subtract(today).TotalDays;
                    if (days == 1)
                    {
                        HireStatus = string.Format(Resources.InfoDaysRemainingFormat, days);
                    }
                    else if (days == 0)
                    {
                        // Only an exact zero, meaning a ToDate at midnight of today's date, shows
                        // the last-day text.
                        HireStatus = Resources.InfoLastDay;
                    }
                    else
                    {
                        HireStatus = string.Format(Resources.InfoDaysRemainingFormat, days);
                    }
                    // A Status of 0 appends the pending-approval text to whichever days text was
                    // chosen above.
                    if (hireStatus.Status == 0)
                    {
                        HireStatus += Resources.PendingApprovalText;
                    }
                }
                else
                {
                    // A null result from the service shows the NoneText resource.
                    HireStatus = Resources.NoneText;
                }
            }
            catch (PostToServerAsyncException e)
            {
                if (await GeneralExceptionHandler.PromptUserError(e.Message, true))
                {
                    await GetHireStatusAsync();
                }
            }
            catch (ApiException e)
            {
                if (await GeneralExceptionHandler.PromptUserError(e.Message, true))
                {
                    await GetHireStatusAsync();
                }
            }
            catch (ServerException e)
            {
                // USER_IS_STATIONARY is handled as a normal outcome: it shows the literal text
                // Stationary and skips the general handler.
                if (e.Message == "USER_IS_STATIONARY")
                {
                    HireStatus = "Stationary";
                    return;
                }
                if (e.Message == "SYSTEM_INVALID_SESSION_TOKEN")
                {
                    if (await _connectionSuiteAPIService.AttemptUpdateSessionTokenAsync())
                    {
                        await GetHireStatusAsync();
                        return;
                    }
                }
                await GeneralExceptionHandler.HandleExceptionAsync(e, _connectionSuiteAPIService, true);
            }
        }

        Command signout;
        public Command SignOut
        {
            get
            {
                return signout ??
                    (signout = new Command(async (props) =>
                    {
                        // The busy guard drops taps that arrive while a sign-out is already
                        // running.
                        if (IsBusy)
                        {
                            return;
                        }
                        IsBusy = true;
                        UserDialogs.Instance.ShowLoading(Resources.LoggingOut);
                      	// Notifications are cleared before any server call, so they are gone even
                      	// when the server logout fails.
                      	DependencyService.Get<IPushNotification>().CancelLoginNotification();
                        CrossLocalNotifications.Current.Cancel(1337);
                        CrossLocalNotifications.Current.Cancel(1338);
                        CrossLocalNotifications.Current.Cancel(1339);
                        // A retry runs the whole sign-out again, which completes the local part.
                        var retrying = false;
                        try
                        {
                            // ForgetMeAsync runs only if LogoutAsync returns without throwing; an
                            // exception from either lands in the catches below.
                            await _connectionSuiteAPIService.LogoutAsync();
                            await _connectionSuiteAPIService.ForgetMeAsync();
                        }
                        catch (PostToServerAsyncException e)
                        {
                            // When the prompt returns false, nothing is retried and the finally
                            // block completes the local sign-out.
                            if (await GeneralExceptionHandler.PromptUserError(e.Message, true))
                            {
                                // Resetting IsBusy lets the nested Execute get past the busy
                                // guard. Execute does not wait for that run, so this run's finally
                                // skips the local steps and leaves them to the nested run.
                                retrying = true;
                                IsBusy = false;
                                SignOut.Execute(null);
                            }
                            
                        }
                        catch (ApiException e)
                        {
                            if (await GeneralExceptionHandler.PromptUserError(e.Message, true))
                            {
                                retrying = true;
                                IsBusy = false;
                                SignOut.Execute(null);
                            }
                        }
                        catch (ServerException e)
                        {
                            if (e.Message == "SYSTEM_INVALID_SESSION_TOKEN")
                            {
                                if (await _connectionSuiteAPIService.AttemptUpdateSessionTokenAsync())
                                {
                                    retrying = true;
                                    IsBusy = false;
                                    SignOut.Execute(null);
                                    // The return still runs the finally block, where retrying
                                    // being true skips the local steps.
                                    return;
                                }
                            }
                            // Other server errors, or a failed token refresh, reach the general
                            // handler, and the finally block then signs out locally.
                            await GeneralExceptionHandler.HandleExceptionAsync(e, _connectionSuiteAPIService, true);
                        }
                        finally
                        {
                            if (!retrying)
                            {
                                // Local sign-out always completes, whatever the server result (after a
                                // retry, in the retry's run): stored credentials are cleared, LOG_OUT
                                // is sent and the modal is closed.
                                Settings.LoggedInAndPressed = false;
                                try
                                {
                                    // A failure to clear secure storage is only reported to
                                    // analytics, so the rest of the local sign-out still runs.
                                    SecureStorage.RemoveAll();
                                }
                                catch (Exception ex)
                                {
                                    AnalyticService.TrackError(ex);
                                }
                                MessagingCenter.Send<object>(this, "LOG_OUT");
                                UserDialogs.Instance.HideLoading();
                                await Application.Current.MainPage.Navigation.PopModalAsync();
                                // IsBusy is cleared only after the modal pop finishes, so the busy
                                // guard blocks another sign-out until then.
                                IsBusy = false;
                            }
                        }
                    }));
            }
        }

        Command createNewPassword;
        public Command CreateNewPassword
        {
            get
            {
                return createNewPassword ??
                    (createNewPassword = new Command(async (props) =>
                    {
                        // Passes the backing field, which holds the email loaded by GetInfoAsync;
                        // it is null or empty if that load has not succeeded.
                        await _connectionSuiteAPIHelpers.TryChangingPasswordAsync(username);
                    }));
            }
        }

        Command showSupportInfo;

        public Command ShowSupportInfo
        {
            get
            {
                return showSupportInfo ??
                    (showSupportInfo = new Command(async (props) =>
                    {
                        // DisplayAlert returns true for the accept button, here the submit-ideas
                        // label. A second confirmation is required before the feedback page opens
                        // in the browser.
                        if (await Application.Current.MainPage.DisplayAlert(Resources.SupportLabelText, Resources.SupportText, Resources.SubmitIdeasLabel, Resources.CloseText))
                        {
                            if (await Application.Current.MainPage.DisplayAlert(Resources.Warning, Resources.WebPageRedirect, Resources.OkText, Resources.CancelText))
                            {
                                Device.OpenUri(new Uri("https://feedback.example/ideas/new"));
                            }
                        }
                    }));
            }
        }

        Command about;
        public Command About
        {
            get
            {
                return about ??
                    (about = new Command(async (props) =>
                    {
                        // The current year, the app version and ServerVersion fill the about
                        // format. Choosing Acknowledgements pushes that page modally inside its
                        // own NavigationPage.
                        string year = DateTime.Now.Year.ToString(CultureInfo.InvariantCulture);
                        string appVersion = DeviceInformation.AppVersion;
                        if (await Application.Current.MainPage.DisplayAlert(Resources.AboutText, string.Format(Resources.AboutInfoFormat, appVersion, ServerVersion, year), "Acknowledgements", Resources.CloseText))
                        {
                            await Application.Current.MainPage.Navigation.PushModalAsync(new NavigationPage(new AcknowledgementsPageView()));
                        }
                    }));
            }
        }
    }
}
