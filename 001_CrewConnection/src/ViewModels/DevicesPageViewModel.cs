/*
 * Shows the devices logged in to the user's server account, the maximum number allowed, and a
 * count text, and lets the user log out one of those devices after confirming. The view must call
 * InitializeAsync first: it hands over two callbacks, one that adds a row to the table and one
 * that clears it, and then loads the overview and the device list. GetActiveDevicesAsync keeps
 * ActiveDevices and the table in step by calling those callbacks on every add or clear. A refresh
 * message from ConnectionPageViewModel reloads both, and the LOG_OUT message ends these
 * subscriptions.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using CrewConnection.CustomCells;
using CrewConnection.Services.ConnectionSuiteAPI.Base;
using CrewConnection.Views;
using CrewConnection.ViewModels.Base;
using CrewConnection.Data;
using CrewConnection.Services.ConnectionSuiteAPIHelpers;
using CrewConnection.Exceptions;
using System.Linq;
using System.Threading.Tasks;
using CrewConnection.Utils;
using Acr.UserDialogs;
using Xamarin.Forms;

namespace CrewConnection.ViewModels
{
    class DevicesPageViewModel : ViewModelBase
    {

        #region -- Public properties --

        /// <summary>
        /// Address of this phone, read through the platform service; a device with the same
        /// IpAddress is labelled as this device, and logging it out is treated as logging out the
        /// user.
        /// </summary>
        string _YourIpAddress;
        /// <summary>
        /// Display text: a value of -1 or less becomes "Unlimited"; 3 becomes "3" followed by
        /// NumberToWords.Convert(3) in parentheses.
        /// </summary>
        string maximumDevices;
        string amountOfActiveDevicesText;
        /// <summary>
        /// Mirrors the rows of the view's table; every add or clear here is matched by a call to
        /// addDevice or clearTableSection.
        /// </summary>
        ObservableCollection<CheckResult> activeDevices;
        double listviewHeightRequest;

        public string YourIpAddress
        {
            get => _YourIpAddress;
            set => SetProperty(ref _YourIpAddress, value);
        }

        public string MaximumDevices
        {
            get => maximumDevices;
            set => SetProperty(ref maximumDevices, value);
        }

        public string AmountOfActiveDevicesText
        {
            get => amountOfActiveDevicesText;
            set => SetProperty(ref amountOfActiveDevicesText, value);
        }

        public ObservableCollection<CheckResult> ActiveDevices
        {
            get => activeDevices;
            set => SetProperty(ref activeDevices, value);
        }

        public double ListViewHeightRequest
        {
            get => listviewHeightRequest;
            set => SetProperty(ref listviewHeightRequest, value);
        }

        bool IsFirstRun { set; get; }
        /// <summary>
        /// Length of the array from the last GetActiveLoginsAsync call.
        /// </summary>
        int NumberOfDevicesLoggedIn { set; get; }

        /// <summary>
        /// Supplied by the view in InitializeAsync and called without a null check, so nothing that
        /// adds or clears devices may run before it.
        /// </summary>
        Action<CheckResult> addDevice;
        Action clearTableSection;
        #endregion

        #region -- Private helpers --
        private IConnectionSuiteAPIService _connectionSuiteAPIService;
        private readonly ConnectionSuiteAPIHelpers _connectionSuiteAPIHelpers;
        #endregion

        #region -- Constructor --
        public DevicesPageViewModel(IConnectionSuiteAPIService connectionSuiteAPIService, ConnectionSuiteAPIHelpers connectionSuiteAPIHelpers)
        {
            IsFirstRun = true;
            _connectionSuiteAPIService = connectionSuiteAPIService;
            _connectionSuiteAPIHelpers = connectionSuiteAPIHelpers;
            YourIpAddress = DependencyService.Get<IGetIpAddress>().GetTheIpAddress();
            ActiveDevices = new ObservableCollection<CheckResult>();
            AmountOfActiveDevicesText = Resx.Resources.NoActiveDevicesText;

            // if "refresh" is pressed in ConnectionPage, this will subscribe and refresh overview and active devices
            MessagingCenter.Subscribe<ConnectionPageViewModel>(this, "GET_ACTIVE_DEVICES", async (sender) =>
             {
                 await OnRefreshAsync();
             });
            // Drops both subscriptions, this one included, so after a log-out this instance no
            // longer answers refresh messages.
            MessagingCenter.Subscribe<object>(this, "LOG_OUT", sender =>
            {
                MessagingCenter.Unsubscribe<ConnectionPageViewModel>(this, "GET_ACTIVE_DEVICES");
                MessagingCenter.Unsubscribe<object>(this, "LOG_OUT");
            });
        }
        #endregion

        #region -- overrides --
        public override async Task InitializeAsync(Action<CheckResult> _addDevice, Action _clearTableSection)
        {
            addDevice = _addDevice;
            clearTableSection = _clearTableSection;
            await GetMaximumLoggedInDevicesAsync();
        }

        /// <summary>
        /// Only delegates to the shared helper; it does not reload the device list or the maximum.
        /// </summary>
        public async override Task RefreshAsync()
        {
            await _connectionSuiteAPIHelpers.Refresh();
        }

        /// <summary>
        /// Loads the maximum and then the device list, so errors from either land in the same catch
        /// blocks. An invalid session token is retried once the token is renewed; a failed post
        /// clears the list; an API error retries only if the user chooses to.
        /// </summary>
        public async Task GetMaximumLoggedInDevicesAsync()
        {
            try
            {
                Overview overview = await _connectionSuiteAPIService.GetOverviewAsync();
                if (overview.MaxNumberOfDevices <= -1)
                {
                    MaximumDevices = "Unlimited";
                }
                else
                {
                    MaximumDevices = overview.MaxNumberOfDevices + " (" + NumberToWords.Convert(overview.MaxNumberOfDevices) + ")";
                }
                
                // Runs only after the overview has loaded.
                await GetActiveDevicesAsync();
            }
            catch (ServerException e)
            {
                if (e.Message == "SYSTEM_INVALID_SESSION_TOKEN")
                {
                    if (await _connectionSuiteAPIService.AttemptUpdateSessionTokenAsync())
                    {
                        await GetMaximumLoggedInDevicesAsync();
                        return;
                    }
                }

                await GeneralExceptionHandler.HandleExceptionAsync(e, _connectionSuiteAPIService);
            }
            catch (PostToServerAsyncException)
            {
                // Marked Disconnected before the clear so anything still bound to these objects
                // sees it; clearTableSection then empties the table to match.
                foreach (CheckResult item in ActiveDevices)
                {
                    item.Disconnected = true;
                }
                ActiveDevices.Clear();
                clearTableSection();
                return;
            }
            catch (ApiException exc)
            {
                if (await GeneralExceptionHandler.PromptUserError(exc.Message))
                {
                    // A retry calls this method again, so it can repeat as long as the user keeps
                    // choosing to retry.
                    await GetMaximumLoggedInDevicesAsync();
                }
                return;
            }
        }

        /// <summary>
        /// Compares the shown devices with the server's list by IpAddress. If any shown device is
        /// gone, or more are shown than the server reports, everything is cleared and rebuilt;
        /// otherwise existing entries only get their remaining time and new ones are appended.
        /// Example: shown A,B and server A,C gives a rebuild adding C then A; shown A and server
        /// A,B updates A and appends B.
        /// </summary>
        public async Task GetActiveDevicesAsync()
        {
            CheckResult[] loginDevices = await _connectionSuiteAPIService.GetActiveLoginsAsync();

            NumberOfDevicesLoggedIn = loginDevices.Length;

            bool deviceMissing = false;

            for (int i = ActiveDevices.Count - 1; i >= 0; i--)
            {
                if (!loginDevices.Any(device => device.IpAddress == ActiveDevices[i].IpAddress))
                {
                    deviceMissing = true;
                }
            }

            // Catches cases the IP check misses, e.g. two shown entries with the same IP while the
            // server lists that IP once.
            if (ActiveDevices.Count > NumberOfDevicesLoggedIn)
            {
                deviceMissing = true;
            }

            if (deviceMissing)
            {
                foreach (CheckResult item in ActiveDevices)
                {
                    item.Disconnected = true;
                }
                ActiveDevices.Clear();
                clearTableSection();
            }

            // Walks the server array from its last entry, so new devices reach the table in
            // reverse server order.
            for (int i = NumberOfDevicesLoggedIn - 1; i >= 0; i--)
            {
                CheckResult device = loginDevices[i];
                // A null remaining time counts as 0.
                int remainingTime = device.RemainingTimeSec.GetValueOrDefault();
                bool existAlready = false;
                // Every shown entry with a matching IP gets the new time.
                foreach (CheckResult item in ActiveDevices)
                {
                    if (item.IpAddress == loginDevices[i].IpAddress)
                    {
                        existAlready = true;
                        item.RemainingTimeSec = remainingTime;
                    }
                }

                if (!existAlready)
                {
                    if (device.IpAddress.Equals(YourIpAddress))
                    {
                        device.DeviceDisplayName = Resx.Resources.ThisDeviceText;
                    }
                    else
                    {
                        device.DeviceDisplayName = device.IpAddress;
                    }

                    ActiveDevices.Add(device);
                    addDevice(device);

                    // Writes the remaining time again after the table has the device, so the cell
                    // receives a property change.
                    device.RemainingTimeSec = remainingTime;
                }
            }

            // 0 devices gives the no-devices text; any other count is put into the format text.
            if (ActiveDevices.Count == 1)
            {
                AmountOfActiveDevicesText = String.Format(Resx.Resources.ActiveDevicesFormatText, ActiveDevices.Count);
            }
            else if (ActiveDevices.Count == 0)
            {
                AmountOfActiveDevicesText = Resx.Resources.NoActiveDevicesText;
            }
            else
            {
                AmountOfActiveDevicesText = String.Format(Resx.Resources.ActiveDevicesFormatText, ActiveDevices.Count);
            }
        }
        #endregion
        #region -- Event handlers --
        /// <summary>
        /// Expects the sender to be a DeviceCell; the confirmation names its device and only the
        /// confirm button leads to the log-out.
        /// </summary>
        public async void DeviceCellTappedEventHandler(object sender, EventArgs a)
        {
            DeviceCell deviceCell = sender as DeviceCell;
            bool actionYes = await Application.Current.MainPage.DisplayAlert(Resx.Resources.InfoText, String.Format(Resx.Resources.DisconnectDeviceConfirmFormatText, deviceCell.thisDevice.DeviceDisplayName),
                                                                                             Resx.Resources.ConfirmText,
                                                                                             Resx.Resources.CancelText);
            if (actionYes)
                await LogOutDevice(deviceCell.thisDevice);
        }
        /// <summary>
        /// Logs out the given device on the server, reloads the list, and tells the user whether it
        /// was logged out or already gone. Whether it is this phone is decided from the IP before
        /// the call. Each catch hides the loading overlay first; errors retry through recursion
        /// when the user asks, and an invalid session token retries after the token is renewed.
        /// </summary>
        private async Task LogOutDevice(CheckResult deviceToRemove)
        {
            bool isThisDevice = false;

            if (deviceToRemove.IpAddress == YourIpAddress)
            {
                isThisDevice = true;
            }

            UserDialogs.Instance.ShowLoading(Resx.Resources.LoadingText);
            bool canLogOutDevice = false;
            try
            {
                canLogOutDevice = await _connectionSuiteAPIService.LogoutAsync(deviceToRemove.IpAddress);

                // The list is reloaded before the result is reported, so the table shows the
                // server's state when the alert appears.
                await GetActiveDevicesAsync();
                if (canLogOutDevice)
                {
                    if (isThisDevice)
                    {
                        UserDialogs.Instance.HideLoading();
                        // Sent before the alert so the rest of the app can react to this phone
                        // being logged out.
                        MessagingCenter.Send(this, "LOG_OUT_DEVICE");

                        await Application.Current.MainPage.DisplayAlert(Resx.Resources.InfoText, Resx.Resources.InfoDisconnected, Resx.Resources.OkText);
                    }
                    else
                    {
                        UserDialogs.Instance.HideLoading();
                        await Application.Current.MainPage.DisplayAlert(Resx.Resources.InfoText, String.Format(Resx.Resources.InfoDeviceDisconnectedFormat, deviceToRemove.IpAddress), Resx.Resources.OkText);
                    }

                }
                else
                {
                    if (isThisDevice)
                    {
                        UserDialogs.Instance.HideLoading();
                        // When this phone was already logged out, the shared refresh runs instead
                        // of only reloading the list.
                        await _connectionSuiteAPIHelpers.Refresh();
                        await Application.Current.MainPage.DisplayAlert(Resx.Resources.InfoText, Resx.Resources.InfoAlreadyDisconnected, Resx.Resources.OkText);
                    }
                    else
                    {
                        UserDialogs.Instance.HideLoading();
                        await GetActiveDevicesAsync();
                        await Application.Current.MainPage.DisplayAlert(Resx.Resources.InfoText, Resx.Resources.InfoDeviceAlreadyDisconnected, Resx.Resources.OkText);
                    }
                }
            }
            catch (PostToServerAsyncException e)
            {
                UserDialogs.Instance.HideLoading();
                if (await GeneralExceptionHandler.PromptUserError(e.Message))
                {
                    await LogOutDevice(deviceToRemove);
                }
            }
            catch (ApiException e)
            {
                UserDialogs.Instance.HideLoading();
                if (await GeneralExceptionHandler.PromptUserError(e.Message))
                {
                    await LogOutDevice(deviceToRemove);
                }
            }
            catch (ServerException e)
            {
                UserDialogs.Instance.HideLoading();

                if (e.Message == "SYSTEM_INVALID_SESSION_TOKEN")
                {
                    if (await _connectionSuiteAPIService.AttemptUpdateSessionTokenAsync())
                    {
                        await LogOutDevice(deviceToRemove);
                        return;
                    }
                }

                await GeneralExceptionHandler.HandleExceptionAsync(e, _connectionSuiteAPIService);
            }
        }
        #endregion

        #region -- Command handlers --
        /// <summary>
        /// Reloads the maximum and the devices, then rereads the address, so this reload labels
        /// devices against the address held before it.
        /// </summary>
        public async Task OnRefreshAsync()
        {
            await GetMaximumLoggedInDevicesAsync();
            YourIpAddress = DependencyService.Get<IGetIpAddress>().GetTheIpAddress();
        }
        #endregion
    }
}
