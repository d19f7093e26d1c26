/*
 * Shows the beacon's webmail in a web view and controls where it may navigate. Navigate expects
 * WebNavigatingEventArgs: links under the webmail path stay in the view, other links are cancelled
 * and mostly opened in the system browser, and a session-error page leads back to the webmail
 * root. GoBack and the hardware back button load the webmail root instead of stepping back through
 * history. Without network control, the page also gets a navigation bar whose Close item dismisses
 * the modal.
 */
using System;
using CrewConnection.Exceptions;
using CrewConnection.Helpers;
using CrewConnection.Resx;
using CrewConnection.Services.Beacon.Base;
using CrewConnection.Utils;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CrewConnection.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MailPageView
    {
        private readonly IBeaconService _beaconService;
        /// <summary>
        /// Belongs to this page instance, so the first-navigation analytics event is sent at most
        /// once per page.
        /// </summary>
        private bool _hasNavigated;

        public MailPageView(IBeaconService beaconService)
        {
            InitializeComponent();
            this._beaconService = beaconService;
            _hasNavigated = false;

            // The back button handling below depends on this same setting.
            if (!Settings.IsNetworkControlEnabled)
            {
                AddNavBar();
            }
        }

        private void AddNavBar()
        {
            NavigationPage.SetHasNavigationBar(this, true);
            NavigationPage.SetHasBackButton(this, true);

            ToolbarItems.Add(new ToolbarItem
            {
                Command = new Command(async () =>
                {
                    await Navigation.PopModalAsync();
                    // The flag is cleared only after the modal pop has finished.
                    Settings.LoggedInAndPressed = false;
                }),
                Text = Resx.Resources.CloseText
            });
        }

        public async void Navigate(object source, EventArgs e)
        {
            // This is used for analytics
            if (!_hasNavigated)
            {
                AnalyticService.TrackEvent("MAIL_NAVIGATED_FIRST_TIME_IN_SESSION", null);
                _hasNavigated = true;
            }

            try
            {
                if (e is WebNavigatingEventArgs args)
                {
                    // Port 3000 on the beacon's address is redirected to the webmail root, not
                    // opened in the browser.
                    bool toBeaconPort3000 = args.Url.StartsWith("http://" + _beaconService.ServerIpAddress + ":3000/");
                    // GetServerUrl can throw ServerUrlNullException, which the outer catch
                    // handles. For example, a link to an outside site fails this prefix check, so
                    // it is cancelled here and handed to the browser.
                    if (!args.Url.StartsWith(_beaconService.GetServerUrl("/Ship/Services/Webmail/")))
                    {
                        try
                        {
                            if (!toBeaconPort3000)
                                Device.OpenUri(new Uri(args.Url));
                        }
                        catch (Exception)
                        {
                            // ignored
                        }

                        args.Cancel = true;
                    }
                    else if (args.Url == _beaconService.GetServerUrl("/Ship/Services/Webmail/?_task=mail&_err=session"))
                    {
                        // The URL must match this session-error address exactly. Other listeners
                        // are told to reload before the view returns to the webmail root.
                        MessagingCenter.Send(this, "RELOAD");
                        webview.Source = _beaconService.GetServerUrl("/Ship/Services/Webmail/");
                    }
                    // This runs after the branch above has cancelled the port 3000 navigation, so
                    // the view loads the webmail root in its place.
                    if (toBeaconPort3000)
                    {
                        webview.Source = _beaconService.GetServerUrl("/Ship/Services/Webmail/");
                    }
                }
            }
            catch (ServerUrlNullException)
            {
                // When the server address is unknown, the navigation is cancelled while its event
                // still runs, and the user may retry; each accepted retry navigates to the same
                // link again, so a still-unknown address prompts again.
                var args = (WebNavigatingEventArgs)e;
                args.Cancel = true;
                if (await Application.Current.MainPage.DisplayAlert(Resx.Resources.ErrorText,
                    $"{Resx.Resources.ErrorFailedToNavigate} - Try again?", Resx.Resources.OkText, Resx.Resources.CancelText))
                {
                    webview.Source = args.Url;
                }
            }
        }

        public void GoBack()
        {
            // With no history, nothing happens. Otherwise the view loads the webmail root, not the
            // previous page.
            if (webview.CanGoBack)
            {
                try
                {
                    webview.Source = _beaconService.GetServerUrl("/Ship/Services/Webmail/");
                }
                catch (ServerUrlNullException)
                {
                    // The alert is not awaited, so GoBack returns while it is still open.
                    Application.Current.MainPage.DisplayAlert(Resx.Resources.ErrorText, Resx.Resources.ErrorFailedToNavigate,
                        Resx.Resources.OkText);
                }
            }
        }

        protected override bool OnBackButtonPressed()
        {
            if (!Settings.IsNetworkControlEnabled)
            {
                GoBack();
                // Returning true consumes the back press and keeps the page open. With network
                // control on, returning false leaves the default back handling.
                return true;
            }

            return false;
        }
    }
}
