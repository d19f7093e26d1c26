/*
 * Loads webmail content for a Xamarin.Forms page. Initialization checks webmail access, may ask
 * the user about hire status, then fetches the webmail HTML and a server base URL and broadcasts
 * the HTML under "REFRESH". Constructor subscriptions re-run initialization on "RELOAD" and
 * "REFRESH" until "LOG_OUT" removes all three. Failures either renew the session token or ask
 * whether to retry, and each retry calls initialization again recursively.
 */
using CrewConnection.Exceptions;
using CrewConnection.Helpers;
using CrewConnection.Resx;
using CrewConnection.Services.Beacon.Base;
using CrewConnection.Services.ConnectionSuiteAPI.Base;
using CrewConnection.Services.ConnectionSuiteAPIHelpers;
using CrewConnection.ViewModels.Base;
using CrewConnection.Views;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace CrewConnection.ViewModels
{
    public class MailPageViewModel : ViewModelBase
    {
        #region Properties

        HtmlWebViewSource _mailUrl;
        public HtmlWebViewSource MailUrl
        {
            get => _mailUrl;
            set => SetProperty(ref _mailUrl, value);
        }

        string _HTML;
        public string HTML
        {
            get => _HTML;
            set => SetProperty(ref _HTML, value);
        }

        string baseUrl;
        public string BaseUrl
        {
            get => baseUrl;
            set => SetProperty(ref baseUrl, value);
        }

        /// <summary>
        /// Read from settings on each access; no property change is raised when the setting
        /// changes.
        /// </summary>
        public bool CloseEnabled => Settings.IsNetworkControlEnabled;

        #endregion

        #region Private

        IConnectionSuiteAPIService _connectionSuiteAPIService;
        readonly IBeaconService _beaconService;
        readonly ConnectionSuiteAPIHelpers _connectionSuiteAPIHelpers;

        #endregion

        public MailPageViewModel(IConnectionSuiteAPIService connectionSuiteAPIService, IBeaconService beaconService, ConnectionSuiteAPIHelpers connectionSuiteAPIHelpers) : base(null)
        {
            _connectionSuiteAPIService = connectionSuiteAPIService;
            _beaconService = beaconService;
            _connectionSuiteAPIHelpers = connectionSuiteAPIHelpers;

            // Both messages lead to a full re-initialization; the handlers are async lambdas, so
            // senders do not wait for the reload to finish.
            MessagingCenter.Subscribe<MailPageView>(this, "RELOAD", async s =>
            {
                await ReloadAsync();
            });

            MessagingCenter.Subscribe<object>(this, "REFRESH", async s =>
            {
                await ReloadAsync();
            });

            // Removes all three subscriptions, including this one, so after logout the instance
            // ignores further reload and refresh messages.
            MessagingCenter.Subscribe<object>(this, "LOG_OUT", (object sender) =>
            {
                MessagingCenter.Unsubscribe<MailPageView>(this, "RELOAD");
                MessagingCenter.Unsubscribe<object>(this, "REFRESH");
                MessagingCenter.Unsubscribe<object>(this, "LOG_OUT");
            });
        }

        #region Overrides

        public override async Task InitializeAsync()
        {
            try
            {
                var webmailHasAccess = await _connectionSuiteAPIHelpers.CheckIfWebmailAccess();

                // Only "NO_HIRE" starts the hire dialogs; whatever the user chooses, execution
                // continues on to fetch the webmail HTML.
                if (webmailHasAccess.Exception == "NO_HIRE")
                {
                    var hire = await _connectionSuiteAPIService.GetHireStatusAsync();

                    // A null status is treated as no hire request yet, so registration is offered;
                    // a non-null status only shows the pending-hire notice.
                    if (hire == null)
                    {
                        var result = await Application.Current.MainPage.DisplayAlert(Resources.UserHireHeader, Resources.UserRequestHireDescription, Resources.YesText, Resources.CancelText);

                        if (result)
                        {
                            await _connectionSuiteAPIHelpers.RegisterHireAsync();
                        }
                    }
                    else
                    {
                        await Application.Current.MainPage.DisplayAlert(Resources.PendingHireHeaderText, Resources.PendingHirePleaseWait, Resources.OkText);
                    }
                }

                HTML = await _connectionSuiteAPIService.GetWebMailUrlAsync();

                BaseUrl = _beaconService.GetServerUrl("/Ship/Services/Webmail/");

                // The send carries a string argument, so it reaches subscribers registered for
                // that argument type, not the argument-less REFRESH handler in the constructor.
                MessagingCenter.Send(this, "REFRESH", HTML);
            }
            catch (ServerException exception)
            {
                // Only an invalid session token triggers renewal; if renewal succeeds,
                // initialization restarts and the return skips the general handler, otherwise it
                // falls through to it.
                if (exception.Message == "SYSTEM_INVALID_SESSION_TOKEN")
                {
                    var result = await _connectionSuiteAPIService.AttemptUpdateSessionTokenAsync();

                    if (result)
                    {
                        await InitializeAsync();
                        return;
                    }
                }

                await GeneralExceptionHandler.HandleExceptionAsync(exception, _connectionSuiteAPIService, true);
            }
            catch (TaskCanceledException)
            {
                // Choosing OK retries by recursion with no retry count, so each further failure
                // prompts again.
                var result = await Application.Current.MainPage.DisplayAlert(Resources.ErrorText, Resources.ErrorCouldNotOpenWebMail, Resources.OkText, Resources.CancelText);

                if (result)
                {
                    await InitializeAsync();
                }
            }
            catch (PostToServerAsyncException)
            {
                var result = await Application.Current.MainPage.DisplayAlert(Resources.ErrorText, Resources.ErrorCouldNotOpenWebMail, Resources.OkText, Resources.CancelText);

                if (result)
                {
                    await InitializeAsync();
                }
            }
            catch (HttpRequestException)
            {
                var result = await Application.Current.MainPage.DisplayAlert(Resources.ErrorText, Resources.ErrorCouldNotOpenWebMail, Resources.OkText, Resources.CancelText);

                if (result)
                {
                    await InitializeAsync();
                }
            }
            catch (ServerUrlNullException)
            {
                // Same prompt as the other request failures; choosing Cancel leaves HTML and
                // BaseUrl at their previous values.
                var result = await Application.Current.MainPage.DisplayAlert(Resources.ErrorText, Resources.ErrorCouldNotOpenWebMail, Resources.OkText, Resources.CancelText);

                if (result)
                {
                    await InitializeAsync();
                }
            }
        }

        public override async Task RefreshAsync()
        {
            // With network control enabled, the helpers' refresh runs instead of reloading the
            // webmail page.
            if (Settings.IsNetworkControlEnabled)
            {
                await _connectionSuiteAPIHelpers.Refresh();
            }
            else
            {
                await ReloadAsync();
            }
        }

        #endregion

        #region Private Helpers

        /// <summary>
        /// The message handlers call this, so reloads and refreshes share the same initialization
        /// and error handling.
        /// </summary>
        public async Task ReloadAsync()
        {
            await InitializeAsync();
        }

        #endregion
    }
}
