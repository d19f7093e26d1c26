/*
 * Runs the login page: fills saved credentials from secure storage, looks for the server through
 * the beacon service, offers matching usernames while the user types, and logs in. InitializeAsync
 * must run first, since it creates the Username and Password objects that the rest reads;
 * finishedInitializing keeps suggestions off until it ends. Once the beacon service reports the
 * server as verified, its event can start the login by itself if an earlier sign-in is remembered
 * and both fields are filled. A successful login picks the next page from the carrier check, the
 * server version and webmail access, and stores the credentials; a LOG_OUT message empties the
 * fields.
 */
using System;
using System.Collections.Generic;
using CrewConnection.Data;
using CrewConnection.Services.ConnectionSuiteAPI.Base;
using CrewConnection.Services.Beacon.Base;
using CrewConnection.Utils.Validations;
using Xamarin.Forms;
using System.Collections.ObjectModel;
using System.Windows.Input;
using CrewConnection.Helpers;
using CrewConnection.Models;
using CrewConnection.Views;
using CrewConnection.ViewModels.Base;
using CrewConnection.Services.ConnectionSuiteAPIHelpers;
using Acr.UserDialogs;
using CrewConnection.Exceptions;
using CrewConnection.Utils;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace CrewConnection.ViewModels
{
    public class LoginPageViewModel : ViewModelBase
    {

        #region -- Attributes --

        LayoutOptions _GridVerticalOptions = LayoutOptions.Center;
        public LayoutOptions GridVerticalOptions
        {
            get => _GridVerticalOptions;
            set => SetProperty(ref _GridVerticalOptions, value);
        }

        /// <summary>
        /// True while a suggestion request runs; the finally block in SuggestUsernamesAsync resets
        /// it.
        /// </summary>
        bool _SearchingForUsers;
        public bool SearchingForUsers {
            get => _SearchingForUsers;
            set => SetProperty(ref _SearchingForUsers, value);
        }

        /// <summary>
        /// The setter passes only changed values to the beacon service, so the initial 80 is never
        /// pushed through it.
        /// </summary>
        int _Port = 80;
        public int Port {
            get => _Port;
            set
            {
                if (value != _Port)
                {
                    SetProperty(ref _Port, value);
                    _beaconService.Port = value;
                }
            }
        }

        string _IP = "192.168.";
        public string IP
        {
            get => _IP;
            set => SetProperty(ref _IP, value);
        }

        /// <summary>
        /// Both are null until InitializeAsync creates them; ClearCredentials and
        /// SuggestUsernamesAsync check for that.
        /// </summary>
        ValidateableObject<string> username;
        public ValidateableObject<string> Username
        {
            get => username;
            set => SetProperty(ref username, value);
        }

        ValidateableObject<string> password;
        public ValidateableObject<string> Password
        {
            get => password;
            set => SetProperty(ref password, value);
        }

        string loginFailedMessage;
        public string LoginFailedMessage
        {
            get => loginFailedMessage;
            set => SetProperty(ref loginFailedMessage, value);
        }

        bool passwordEntryIsVisible;

        public bool PasswordEntryIsVisible
        {
            get => passwordEntryIsVisible;
            set => SetProperty(ref passwordEntryIsVisible, value);
        }

        ObservableCollection<AutoCompleteInfo> suggestedUserNamesList = new ObservableCollection<AutoCompleteInfo>();
        public ObservableCollection<AutoCompleteInfo> SuggestedUserNamesList
        {
            get => suggestedUserNamesList;
            set => SetProperty(ref suggestedUserNamesList, value);
        }

        bool suggestedUsernamesIsVisible;
        public bool SuggestedUsernamesIsVisible
        {
            get => suggestedUsernamesIsVisible;
            set => SetProperty(ref suggestedUsernamesIsVisible, value);
        }

        AutoCompleteInfo selectedSuggestedUsername;
        public AutoCompleteInfo SelectedSuggestedUsername
        {
            get => selectedSuggestedUsername;
            set
            {
                // Picking a suggestion fills the username field and closes the list.
                if (SetProperty(ref selectedSuggestedUsername, value) && value != null)
                {
                    // Set before Username.Value so the change that follows matches
                    // finishedUsername and SuggestUsernamesAsync does not ask the server again.
                    finishedUsername = value.Email;
                    Username.Value = value.Email;
                    SuggestedUsernamesIsVisible = false;
                }
            }
        }

        /// <summary>
        /// Follows the value passed with the beacon service's VerifiedChanged event.
        /// </summary>
        bool isVerified;
        public bool IsVerified
        {
            get => isVerified;
            set => SetProperty(ref isVerified, value);
        }

        #endregion

        #region -- Public properties --
        public ICommand ValidateUsernameCommand => new Command(() =>
        {
            username.Validate();
        });
        public ICommand ValidatePasswordCommand => new Command(() =>
        {
            password.Validate();
        });

        /// <summary>
        /// Last username the user completed, picked or had restored; suggestions are not fetched
        /// while the field still equals it.
        /// </summary>
        private string finishedUsername;
        private bool finishedInitializing;
        /// <summary>
        /// While true, beacon searches in ConnectToBeaconAsync show no loading overlay; it turns
        /// false only after a search ends without verification.
        /// </summary>
        private bool isInTheVeryBeginning;
        #endregion

        #region -- Private helpers --
        private IConnectionSuiteAPIService _connectionSuiteAPIService;
        private readonly IBeaconService _beaconService;
        private readonly ConnectionSuiteAPIHelpers _connectionSuiteAPIHelpers;
        #endregion

        #region -- Constructor --
        public LoginPageViewModel(IConnectionSuiteAPIService connectionSuiteAPIService, IBeaconService beaconService, ConnectionSuiteAPIHelpers connectionSuiteAPIHelpers)
        {
            _connectionSuiteAPIService = connectionSuiteAPIService;
            _beaconService = beaconService;
            _connectionSuiteAPIHelpers = connectionSuiteAPIHelpers;
            isInTheVeryBeginning = true;
            // Stays attached until a successful login removes it in LoginCommand.
            beaconService.VerifiedChanged += BeaconService_VerifiedChanged;

            // This subscription remains for the life of the view model, so each log-out empties
            // the fields.
            MessagingCenter.Subscribe<object>(this, "LOG_OUT", sender =>
            {
                ClearCredentials();
            });
        }

        /// <summary>
        /// Auto-login happens only when verification turns true, the settings remember a sign-in,
        /// and both fields have text.
        /// </summary>
        private void BeaconService_VerifiedChanged(object sender, bool e)
        {
            IsVerified = e;
            if(e)
            {
                if(Settings.IsLoggedInSetting && !String.IsNullOrEmpty(Username.Value) && !String.IsNullOrEmpty(Password.Value))
                {
                    LoginCommand.Execute(null);
                }
            }
        }
        #endregion

        #region -- overrides --

        /// <summary>
        /// Order matters: the value objects must exist before AutoSaveCheck fills them, and the
        /// beacon search follows so an automatic login can use those values.
        /// </summary>
        public async override Task InitializeAsync()
        {
            #region code that should run before the view has appeared goes here
            Username = new ValidateableObject<string>();
            Password = new ValidateableObject<string>();
            await AutoSaveCheck();
            await ConnectToBeaconAsync();
            #endregion

            //code that should run after the view has appeared goes here
            PasswordEntryIsVisible = true;
            finishedInitializing = true;
        }

        /// <summary>
        /// Without Wi-Fi it only shows an error and does not search. Errors from the search are
        /// ignored; the result is judged by IsVerified alone, and a failure alert is posted to the
        /// main thread.
        /// </summary>
        private async Task ConnectToBeaconAsync()
        {
            if (!NetworkService.IsConnectedToWifi())
            {
                await Application.Current.MainPage.DisplayAlert(Resx.Resources.ErrorText, Resx.Resources.ErrorNotConnectedToWiFiToLogin, Resx.Resources.OkText);
            }
            else
            {
                if (!isInTheVeryBeginning)
                    UserDialogs.Instance.ShowLoading(Resx.Resources.InfoAttemptingToLocateServer);

                try
                {
                    await _beaconService.GetBeaconAsync();
                }
                catch (Exception)
                {
                }

                if (!isInTheVeryBeginning)
                    UserDialogs.Instance.HideLoading();

                if (!_beaconService.IsVerified)
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await Application.Current.MainPage.DisplayAlert(Resx.Resources.ErrorText, Resx.Resources.ErrorUnableToLocateServer, Resx.Resources.OkText);
                    });
                    isInTheVeryBeginning = false;
                }
            }
        }

        /// <summary>
        /// The password is stored under the username as its key; both fields are filled only when
        /// one is found, and storage errors are only reported to analytics.
        /// </summary>
        private async Task AutoSaveCheck()
        {
            if (Settings.Username != null)
            {
                try
                {
                    string pass = await SecureStorage.GetAsync(Settings.Username);
                    if (pass != null)
                    {
                        Username.Value = Settings.Username;
                        Password.Value = pass;
                        finishedUsername = Username.Value;
                    }
                }
                catch (Exception e)
                {
                    AnalyticService.TrackError(e);
                }
            }
        }

        private async Task DisplayWrongIpWarningAsync()
        {
            if (await Application.Current.MainPage.DisplayAlert(Resx.Resources.ErrorText, Resx.Resources.ErrorInvalidIP, Resx.Resources.TryAgainText, Resx.Resources.CancelText))
            {
                EnterIpAdressCommand.Execute(null);
            }
        }

        /// <summary>
        /// Any answer other than the exact string "False" counts as a carrier. A failed post or an
        /// API error asks the user and retries by calling itself; a server error goes to the
        /// general handler and yields false.
        /// </summary>
        private async Task<bool> CheckIfCarrierAsync()
        {
            try
            {
                string carrier = await _connectionSuiteAPIService.GetCurrentCarrierIDAsync();

                if (carrier == "False")
                {
                    return false;
                } else
                {
                    return true;
                }
            }
            catch (PostToServerAsyncException ex)
            {
                if (await GeneralExceptionHandler.PromptUserError(ex.Message))
                {
                    return await CheckIfCarrierAsync();
                }

                return false;
            }
            catch (ServerException ex)
            {
                await GeneralExceptionHandler.HandleExceptionAsync(ex, _connectionSuiteAPIService);
                return false;
            }
            catch (ApiException ex)
            {
                if (await GeneralExceptionHandler.PromptUserError(ex.Message))
                {
                    return await CheckIfCarrierAsync();
                }
                return false;
            }
        }
        #endregion

        #region -- Command handlers --

        Command usernameCompleted;
        public Command UsernameCompleted
        {
            get
            {
                // Created on first access and kept, so every later binding gets the same command.
                return usernameCompleted ?? (usernameCompleted = new Command((props) =>
                {
                    // onClicked event of keyboard will not fire if previous view has onDisappear-event and username-field has focus
                    // and view is popped by the system (fixed in Xamarin 4.2)
                    finishedUsername = Username.Value;
                    // A password already in the field is not kept once the username is confirmed.
                    Password.Value = String.Empty;
                }));
            }
        }
        Command usernameChangedEventCommand;
        public Command UsernameChangedEventCommand
        {
            get
            {
                return usernameChangedEventCommand ?? (usernameChangedEventCommand = new Command(async (props) =>
                {
                    await SuggestUsernamesAsync();
                }));
            }
        }

        /// <summary>
        /// Asks the server for the users whose address holds what is typed, and shows them under
        /// the username field. Errors only hide the list: typing shows no alerts.
        /// </summary>
        private async Task SuggestUsernamesAsync()
        {
            // Null-safe because text-change events can arrive before InitializeAsync has created
            // Username.
            var part = Username?.Value;
            // No request before initialization ends, while the server is unverified, for empty
            // text, or for the name already completed.
            if (!finishedInitializing || !_beaconService.IsVerified || string.IsNullOrEmpty(part) || part == finishedUsername)
            {
                SuggestedUsernamesIsVisible = false;
                return;
            }

            SearchingForUsers = true;
            try
            {
                var found = await _connectionSuiteAPIService.AutoCompleteAsync(part);
                // A later keystroke has asked again; its answer is the one to show.
                if (Username.Value != part)
                    return;
                // Reset first because the setter only acts when the value changes; this lets the
                // same suggestion be picked again from the new list.
                SelectedSuggestedUsername = null;
                // A null result becomes an empty list, which keeps the list hidden.
                SuggestedUserNamesList = new ObservableCollection<AutoCompleteInfo>(found ?? new AutoCompleteInfo[0]);
                SuggestedUsernamesIsVisible = SuggestedUserNamesList.Count > 0;
            }
            catch (Exception e) when (e is PostToServerAsyncException || e is ServerException || e is ApiException)
            {
                SuggestedUsernamesIsVisible = false;
            }
            finally
            {
                SearchingForUsers = false;
            }
        }

        Command enterIpAdressCommand;

        public Command EnterIpAdressCommand
        {
            get
            {
                return enterIpAdressCommand ?? (enterIpAdressCommand = new Command(async (props) =>
                {
                    // Manual entry of the server address is left entirely to the beacon service.
                    await _beaconService.EnterServerIpManually();
                }));
            }
        }

        Command locateBeaconCommand;

        public Command LocateBeaconCommand
        {
            get
            {
                // Searches for the server behind a loading overlay; a failed search closes the
                // overlay and reports that no server was found.
                return locateBeaconCommand ?? (locateBeaconCommand = new Command(async (props) =>
                {
                    UserDialogs.Instance.ShowLoading(Resx.Resources.InfoAttemptingToLocateServer);
                    try
                    {
                        await _beaconService.GetBeaconAsync();
                    }
                    catch (Exception)
                    {
                        // A search that fails is told as a server not found, as at start-up.
                        UserDialogs.Instance.HideLoading();
                        await Application.Current.MainPage.DisplayAlert(Resx.Resources.ErrorText, Resx.Resources.ErrorUnableToLocateServer, Resx.Resources.OkText);
                    }
                    UserDialogs.Instance.HideLoading();
                }));
            }
        }

        Command loginCommand;
        public Command LoginCommand
        {
            get
            {
                // Checks the carrier before logging in so IsNetworkControlEnabled is set when the
                // next page is chosen. Settings.LoggedInAndPressed makes only the first successful
                // login open a page; later runs just close the overlay. Network and API errors
                // retry by running this command again if the user asks.
                return loginCommand ?? (loginCommand = new Command(async (props) =>
                {
                    //Pre login checker
                    if(!_beaconService.IsVerified)
                    {
                        string displayMessage = String.Format("{0} - {1}", Resx.Resources.InfoServerNotVerified, Resx.Resources.InfoPleaseVerifyServer);
                        await Application.Current.MainPage.DisplayAlert(Resx.Resources.ErrorText, displayMessage, Resx.Resources.OkText);
                        return;
                    }

                    UserDialogs.Instance.ShowLoading(Resx.Resources.InfoLoggingIn);
                    if (_beaconService.IsVerified)
                    {
                        try
                        {
                            Settings.IsNetworkControlEnabled = await CheckIfCarrierAsync();
                            bool loggedIn = await _connectionSuiteAPIService.LoginAsync(Username.Value, Password.Value);

                            if (loggedIn && !Settings.LoggedInAndPressed)
                            {
                                // Webmail access and the server version are fetched before
                                // navigation since both decide the next page.
                                WebmailHasAccess webmailHasAccess = await _connectionSuiteAPIHelpers.CheckIfWebmailAccess();

                                string serverVersionInfo = await _connectionSuiteAPIService.GetVersionInfoAsync();

                                Dictionary<string, string> properties = new Dictionary<string, string> {
                                    {"Server version", _connectionSuiteAPIService.ServerVersion }
                                };
                                AnalyticService.TrackEvent("LOGGING_IN", properties);
                                
                                Settings.LoggedInAndPressed = true;

                                UserDialogs.Instance.HideLoading();

                                // Detached so later verification changes cannot start another
                                // login.
                                _beaconService.VerifiedChanged -= BeaconService_VerifiedChanged;
                                Settings.IsLoggedInSetting = true;

                                // If Network Control enabled -> TabPage
                                bool canParseServVer = Version.TryParse(serverVersionInfo, out Version servVer);
                                if (Settings.IsNetworkControlEnabled)
                                {
                                    await Application.Current.MainPage.Navigation.PushModalAsync(new TabPage(canParseServVer, servVer, _connectionSuiteAPIService, _beaconService, webmailHasAccess));
                                }
                                else if(canParseServVer && servVer >= Constants.MinServerVersionForMail && webmailHasAccess.CanGetAccess)
                                {
                                    await Application.Current.MainPage.Navigation.PushModalAsync(new NavigationPage(
                                        new MailPageView(_beaconService)
                                    ));
                                } else
                                {
                                    throw new ServerException("SYSTEM_NETWORK_CONTROL_DISABLED");
                                }
                                
                                // Try to store the username and password in local storage

                                try
                                {
                                    // Rewrites storage when the stored password is missing or
                                    // differs, or a different username was saved; RemoveAll first
                                    // leaves a single stored pair.
                                    string pass = await SecureStorage.GetAsync(Username.Value);

                                    if (pass == null || pass != Password.Value || Settings.Username != Username.Value)
                                    {
                                        SecureStorage.RemoveAll();
                                        await SecureStorage.SetAsync(Username.Value, Password.Value);
                                        Settings.Username = Username.Value;
                                    }
                                }
                                catch (Exception e)
                                {
                                    AnalyticService.TrackError(e);
                                }
                                
                            }
                            else if (!loggedIn && !Settings.LoggedInAndPressed)
                            {
                                // A rejected login also clears the remembered sign-in, so
                                // verification no longer triggers an automatic attempt.
                                Settings.IsLoggedInSetting = false;
                                UserDialogs.Instance.HideLoading();
                                await Application.Current.MainPage.DisplayAlert(Resx.Resources.ErrorText, Resx.Resources.ErrorInvalidUsernameOrPassword, Resx.Resources.OkText);
                            }
                            else
                            {
                                // A run while a sign-in already stands opens nothing.
                                UserDialogs.Instance.HideLoading();
                            }
                        }
                        catch (PostToServerAsyncException e)
                        {
                            UserDialogs.Instance.HideLoading();
                            if (await GeneralExceptionHandler.PromptUserError(e.Message))
                            {
                                LoginCommand.Execute(null);
                            }
                        }
                        catch (UserMustCreateNewPasswordException)
                        {
                            UserDialogs.Instance.HideLoading();
                            // The helper gets the current username and password, and the password
                            // field is emptied afterwards.
                            await _connectionSuiteAPIHelpers.UserMustCreateNewPassword(Username.Value, password.Value);
                            Password.Value = "";
                        }
                        catch (ServerException exc)
                        {
                            UserDialogs.Instance.HideLoading();
                            await GeneralExceptionHandler.HandleExceptionAsync(exc, _connectionSuiteAPIService);
                        }
                        catch (ApiException e)
                        {
                            UserDialogs.Instance.HideLoading();
                            if (await GeneralExceptionHandler.PromptUserError(e.Message))
                            {
                                LoginCommand.Execute(null);
                            }
                        }
                    }
                    else
                    {
                        UserDialogs.Instance.HideLoading();
                        if (await Application.Current.MainPage.DisplayAlert(Resx.Resources.ErrorText, Resx.Resources.ErrorUnableToLocateServer, Resx.Resources.TryAgainText, Resx.Resources.CancelText))
                        {
                            UserDialogs.Instance.ShowLoading("Trying to find beacon");
                            await _beaconService.GetBeaconAsync();
                            UserDialogs.Instance.HideLoading();
                            LoginCommand.Execute(null);
                        }
                    }
                }));
            }
        }

        /// <summary>
        /// Checks for null because LOG_OUT can arrive before InitializeAsync has created the
        /// fields.
        /// </summary>
        private void ClearCredentials()
        {
            if (Username != null)
                Username.Value = "";
            if (Password != null)
                Password.Value = "";
        }
        #endregion

    }
}
