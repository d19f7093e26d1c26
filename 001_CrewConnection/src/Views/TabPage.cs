/*
 * Builds the app's main bottom-tab shell and handles the hardware back button. The constructor
 * adds Connections and Devices tabs, a Mail tab only when the server version and mail access allow
 * it, then More, so the tab order depends on that check. Back on the Mail tab is passed to the
 * mail page. On any other tab the user is asked to sign out, and on OK the code logs out, clears
 * notifications, calls ForgetMeAsync, wipes secure storage, broadcasts LOG_OUT and pops the modal
 * stack. Server and API errors stop that sequence partway.
 */
using System;
using System.Threading.Tasks;

using CrewConnection.Exceptions;
using CrewConnection.Helpers;
using CrewConnection.Models;
using CrewConnection.Resx;
using CrewConnection.Services.Beacon.Base;
using CrewConnection.Services.ConnectionSuiteAPI;
using CrewConnection.Services.ConnectionSuiteAPI.Base;
using CrewConnection.Services.Networking;
using CrewConnection.Services.Networking.Base;
using CrewConnection.Utils;
using Plugin.LocalNotifications;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using static Xamarin.Forms.PlatformConfiguration.AndroidSpecific.TabbedPage;
using ToolbarPlacement = Xamarin.Forms.PlatformConfiguration.AndroidSpecific.ToolbarPlacement;
using Xamarin.Forms.Xaml;

namespace CrewConnection.Views
{
    public class TabPage : TabbedPage
    {
        NavigationPage webMailPage;
        private readonly IConnectivityService connectivityService;
        private readonly IConnectionSuiteAPIService connectionSuiteAPIService;

        public TabPage(
            bool hasServerVersion, 
            Version serverVersion, 
            IConnectionSuiteAPIService connectionSuiteApiService, 
            IBeaconService _beaconService, 
            WebmailHasAccess webmailHasAccess)
        {
            Title = "CrewConnection";

            // Android-specific setting that puts the tab bar at the bottom of the screen.
            On<Android>().SetToolbarPlacement(ToolbarPlacement.Bottom);

            connectionSuiteAPIService = connectionSuiteApiService;

            if (connectivityService == null)
                connectivityService = new ConnectivityService();

            var connectionPage = new ConnectionPageView();
            var devicesPage = new DevicesPageView();
            var morePage = new MorePageView();
            
            var connectionNavPage = new NavigationPage(connectionPage);
            var devicesNavPage = new NavigationPage(devicesPage);
            var moreNavPage = new NavigationPage(morePage);

            connectionNavPage.Title = "Connections";
            devicesNavPage.Title = "Devices";
            moreNavPage.Title = "More";

            connectionNavPage.Icon = "satelliteDish.png";
            devicesNavPage.Icon = "device.png";
            moreNavPage.Icon = "more.png";

            Children.Add(connectionNavPage);
            Children.Add(devicesNavPage);

            // All three conditions must hold. Otherwise webMailPage stays null, and
            // OnBackButtonPressed checks for that before routing back to the mail page.
            if (hasServerVersion
                && serverVersion >= Constants.MinServerVersionForMail
                && webmailHasAccess.CanGetAccess)
            {
                var mailPage = new MailPageView(_beaconService);
                webMailPage = new NavigationPage(mailPage);
                Children.Add(webMailPage);

                webMailPage.Icon = "envelope.png";
                webMailPage.Title = "Mail";
            }
            // Added after the optional Mail tab, so More is always the last tab.
            Children.Add(moreNavPage);

            // The handler removes its own subscription on the first LOG_OUT message, which this
            // page sends at the end of sign-out; the subscription does nothing else.
            MessagingCenter.Subscribe<object>(this, "LOG_OUT", _ =>
            {
                MessagingCenter.Unsubscribe<object>(this, "LOG_OUT");
            });
        }

        protected override void OnAppearing()
        {
            BarBackgroundColor = Color.WhiteSmoke;
            DependencyService.Get<INativeAppSettings>()?.SetNavigationBarColor(Color.WhiteSmoke);
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true tells Xamarin.Forms the press is handled, so on the mail tab the mail
            // page's own GoBack decides what back means.
            if (webMailPage != null && CurrentPage == webMailPage)
            {
                var mailPage = webMailPage.RootPage as MailPageView;
                mailPage.GoBack();
                return true;
            }

            // The alert is not awaited. The continuation runs on the main thread after the user
            // answers, and task.Result is true only when OK is chosen.
            DisplayAlert(Resx.Resources.AlertText, Resx.Resources.AskSignOut, Resx.Resources.OkText, Resx.Resources.CancelText)
                .ContinueWith(async task =>
                {
                    if (task.Result) // User Select Ok
                    {
                        try
                        {
                            // A TaskCanceledException only shows an error and falls through to
                            // ForgetMeAsync. The other three exception types end the sign-out
                            // here.
                            await connectionSuiteAPIService.LogoutAsync(null);
                            DependencyService.Get<IPushNotification>().CancelLoginNotification();
                            // Clears the local notifications with ids 1337, 1338 and 1339.
                            CrossLocalNotifications.Current.Cancel(1337);
                            CrossLocalNotifications.Current.Cancel(1338);
                            CrossLocalNotifications.Current.Cancel(1339);
                        }
                        catch (TaskCanceledException)
                        {
                            await DisplayAlert(Resx.Resources.ErrorText, Resx.Resources.ErrorUnableToSignOut, Resx.Resources.OkText, Resx.Resources.CancelText);
                        }
                        catch (PostToServerAsyncException ex)
                        {
                            // When PromptUserError returns true, the back handler runs again,
                            // which outside the mail tab shows the sign-out question anew. Either
                            // way this attempt returns without clearing local state.
                            if (await GeneralExceptionHandler.PromptUserError(ex.Message, true))
                                OnBackButtonPressed();
                            return;
                        }
                        catch (ApiException ex)
                        {
                            if (await GeneralExceptionHandler.PromptUserError(ex.Message, true))
                                OnBackButtonPressed();
                            return;
                        }
                        catch (ServerException ex)
                        {
                            if (await GeneralExceptionHandler.PromptUserError(ex.Message, true))
                                OnBackButtonPressed();
                            return;
                        }

                        // after, we want to wait for the remote web service call!
                        try
                        {
                            // Errors here also return early. A failed ForgetMeAsync leaves secure
                            // storage, the LOG_OUT message and the modal pop undone even though
                            // LogoutAsync already succeeded.
                            await connectionSuiteAPIService.ForgetMeAsync();
                        }
                        catch(PostToServerAsyncException ex)
                        {
                            if (await GeneralExceptionHandler.PromptUserError(ex.Message, true))
                                OnBackButtonPressed();
                            return;
                        }
                        catch (ServerException ex)
                        {
                            if (await GeneralExceptionHandler.PromptUserError(ex.Message, true))
                                OnBackButtonPressed();
                            return;
                        }
                        catch (ApiException ex)
                        {
                            if (await GeneralExceptionHandler.PromptUserError(ex.Message, true))
                                OnBackButtonPressed();
                            return;
                        }
                        
                        Settings.LoggedInAndPressed = false; // if they login again this allows them to receive a push
                        try
                        {
                            // A failure while clearing secure storage is only reported to
                            // analytics, so the rest of sign-out still runs.
                            SecureStorage.RemoveAll();
                        }
                        catch(Exception e)
                        {
                            AnalyticService.TrackError(e, null);
                        }
                        // The broadcast goes out before the tab page is popped, so subscribers,
                        // including this page's own handler, receive it first.
                        MessagingCenter.Send<object>(this, "LOG_OUT");
                        await Navigation.PopModalAsync();
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());

            // The press is reported as handled whatever the user answers, so the sign-out dialog
            // replaces the default back behaviour.
            return true;
        }
    }
}
