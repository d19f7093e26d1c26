/*
 * Wraps the connection-suite API service with the user-facing flows around it: checking webmail
 * access, fanning out an async refresh event, registering a hire for a date the user picks, and
 * changing a password through a chain of dialogs. Each flow prompts through Acr.UserDialogs or the
 * main page's alerts and then calls the injected service. On a handled error it shows a prompt,
 * and a "try again" answer re-enters the same method recursively, so each retry adds a level to
 * the call stack instead of looping. A password change runs in two steps: the one-argument
 * overload checks the old password, then hands it to the two-argument overload, which
 * UserMustCreateNewPassword also enters directly.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using CrewConnection.Services.ConnectionSuiteAPI.Base;
using CrewConnection.Exceptions;
using CrewConnection.Resx;
using System.Net.Http;
using Plugin.DeviceInfo;
using CrewConnection.Helpers;
using Newtonsoft.Json;
using Plugin.LocalNotifications;
using Acr.UserDialogs;
using Xamarin.Essentials;
using CrewConnection.Models;
using CrewConnection.Utils;

namespace CrewConnection.Services.ConnectionSuiteAPIHelpers
{
    public class ConnectionSuiteAPIHelpers
    {
        /// <summary>
        /// The only state the class holds; every flow reaches the server through this service.
        /// </summary>
        readonly IConnectionSuiteAPIService _connectionSuiteAPIService;

        public ConnectionSuiteAPIHelpers(IConnectionSuiteAPIService connectionSuiteAPIService)
        {
            _connectionSuiteAPIService = connectionSuiteAPIService;
        }

        /// <summary>
        /// Returns the service's answer. A ServerException whose message is exactly
        /// "GARRATO_API_ERROR_INVALID_HANDLER" is turned into granted access with an empty
        /// exception text. Any other ServerException is rethrown by the bare throw with its stack
        /// intact, and other exception types pass through untouched.
        /// </summary>
        public async Task<WebmailHasAccess> CheckIfWebmailAccess()
        {
            try
            {
                return await _connectionSuiteAPIService.GetWebmailHasAccess();
            }
            catch (ServerException e)
            {
                if (e.Message == "GARRATO_API_ERROR_INVALID_HANDLER")
                {
                    return new WebmailHasAccess()
                    {
                        Access = true,
                        Exception = ""
                    };
                }

                throw;
            }
        }

        /// <summary>
        /// Handlers return a Task so that Refresh can await them instead of firing and forgetting.
        /// </summary>
        public event Func<System.Object, EventArgs, Task> RefreshEvent;

        public async Task Refresh()
        {
            // Copying to a local keeps the null check and the invocation on the same delegate even
            // if a handler is removed meanwhile.
            var eh = RefreshEvent;
            if (eh != null)
            {
                // Each delegate is invoked on its own to collect every handler's Task; invoking
                // the multicast delegate directly would return only the last handler's Task.
                var delegates = eh.GetInvocationList();
                var tasks = new Task[delegates.Length];
                for (var i = 0; i < delegates.Length; i++)
                {
                    tasks[i] = ((Func<object, EventArgs, Task>)delegates[i]).Invoke(this, EventArgs.Empty);
                }

                // All handlers are started before any is awaited, so they run concurrently, and a
                // fault in any of them surfaces here once all have finished.
                await Task.WhenAll(tasks);
            }
        }

        public async Task<bool> RegisterHireAsync()
        {
            // A minimum of tomorrow keeps today and past dates out of the picker.
            var datePromptResult = await Acr.UserDialogs.UserDialogs.Instance.DatePromptAsync(new DatePromptConfig()
            {
                MinimumDate = DateTime.Today.AddDays(1),
            });

            var datePrompt = datePromptResult.SelectedDate;

            if (!datePromptResult.Ok)
                return false;

            DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

            // Subtraction ignores DateTimeKind, so each value is the seconds from the epoch to the
            // time as given, with fractions dropped by the cast; a time exactly one day after the
            // epoch gives 86400.
            long now = (long)(DateTime.Now - unixEpoch).TotalSeconds;
            long datePromptUnix = (long)(datePrompt - unixEpoch).TotalSeconds;

            try
            {
                var hireStatus = await _connectionSuiteAPIService.CreateHireAsync(now, datePromptUnix);

                // Status 1 with OK returns true at once and skips the GET_HIRE_STATUS message.
                // Cancel, or any other status after the pending alert, sends the message and
                // returns false.
                if (hireStatus.Status == 1)
                {
                    if (await Application.Current.MainPage.DisplayAlert(
                        Resources.HireRegisteredHeaderText,
                        Resources.HireRegisteredText,
                        Resources.OkText,
                        Resources.CancelText))
                        return true;
                }
                else
                    await Application.Current.MainPage.DisplayAlert(
                        Resources.PendingHireHeaderText,
                        Resources.PendingHireText,
                        Resources.OkText);

                // Lets subscribers re-read the hire status after a registration attempt.
                MessagingCenter.Send(this, "GET_HIRE_STATUS");
            }
            catch (ServerException e)
            {
                if (e.Message == "SYSTEM_INVALID_SESSION_TOKEN")
                {
                    // After a successful token refresh the whole flow restarts, including the date
                    // prompt. If the refresh fails, the error goes to the general handler.
                    if (await _connectionSuiteAPIService.AttemptUpdateSessionTokenAsync())
                        return await RegisterHireAsync();
                }

                await GeneralExceptionHandler.HandleExceptionAsync(e, _connectionSuiteAPIService, true);
            }
            catch (PostToServerAsyncException e)
            {
                // A retry here also restarts from the date prompt, not just the server call.
                if (await GeneralExceptionHandler.PromptUserError(e.Message, true))
                    return await RegisterHireAsync();
            }
            catch (ApiException e)
            {
                if (await GeneralExceptionHandler.PromptUserError(e.Message, true))
                    return await RegisterHireAsync();
            }

            return false;
        }

        /// <summary>
        /// Builds a masked password prompt; it is used for the old, new and confirmation entries
        /// alike.
        /// </summary>
        PromptConfig CreateInputBox(string titleString)
        {
            return new PromptConfig
            {
                CancelText = Resources.CancelText,
                OkText = Resources.OkText,
                Title = titleString,
                InputType = InputType.Password
            };
        }

        public async Task<bool> TryChangingPasswordAsync(string username)
        {
            var oldPasswordPC = CreateInputBox(Resources.PromptEnterOldPassword);

            var oldPasswordResult = await Acr.UserDialogs.UserDialogs.Instance.PromptAsync(oldPasswordPC);

            var oldPassword = oldPasswordResult.Text;

            if (!oldPasswordResult.Ok)
                return false;

            try
            {
                // Looks up secure storage under the key Settings.Username. If a value is stored
                // and differs from the entry, the user is told and may start again. A null result
                // skips this check.
                var password = await SecureStorage.GetAsync(Settings.Username);

                if (password != null && password != oldPassword)
                {
                    return (await Application.Current.MainPage.DisplayAlert(Resources.ErrorText, Resources.ErrorIncorrectPassword, Resources.TryAgainText, Resources.CancelText)
                             && await TryChangingPasswordAsync(username));
                }
            }
            catch (Exception e)
            {

                // Storage failures are only tracked, and the flow goes on to verify the password
                // against the server.
                AnalyticService.TrackError(e);
            }

            // This logs in with the entered old password before the new-password prompts. A
            // failure is shown with the choice to start again.
            try
            {
                // Logging in checks the old password on the server before any new password is
                // asked for.
                await _connectionSuiteAPIService.LoginAsync(username, oldPassword);
            }
            catch (Exception e) when (e is PostToServerAsyncException || e is ServerException || e is ApiException)
            {
                // The && short-circuits, so Cancel returns false without recursing.
                return await GeneralExceptionHandler.PromptUserError(e.Message, true)
                    && await TryChangingPasswordAsync(username);
            }

            // The Ok test is true whenever this is reached, because a cancelled prompt already
            // returned false; the verified old password is passed on as the current one.
            return oldPasswordResult.Ok
                && await TryChangingPasswordAsync(username, oldPassword);

        }

        /// <summary>
        /// Cancel on the notice returns false without prompting; OK goes straight to choosing a new
        /// password, using the given one as current.
        /// </summary>
        public async Task<bool> UserMustCreateNewPassword(string username, string password)
        {

            return await Application.Current.MainPage.DisplayAlert(
                            Resources.ErrorText,
                            Resources.InfoCreateNewPassword,
                            Resources.OkText,
                            Resources.CancelText)
                            && await TryChangingPasswordAsync(username, password);
        }

        public async Task<bool> TryChangingPasswordAsync(string username, string password)
        {
            var newPasswordPC = CreateInputBox(Resources.PromptEnterNewPassword);

            var newPasswordResult = await Acr.UserDialogs.UserDialogs.Instance.PromptAsync(newPasswordPC);
            var newPassword = newPasswordResult.Text;

            // Cancelling the new-password prompt falls through to the final false.
            if (newPasswordResult.Ok)
            {
                // An empty entry leads to an error; a retry re-asks only for the new password and
                // keeps the current one.
                if (newPassword.Length <= 0)
                {
                    return await Application.Current.MainPage.DisplayAlert(
                        Resources.ErrorText,
                        Resources.ErrorPasswordLengthZero,
                        Resources.TryAgainText,
                        Resources.CancelText)
                        && await TryChangingPasswordAsync(username, password);
                }

                var confirmPasswordPC = CreateInputBox(Resources.PromptConfirmPassword);
                var confirmPasswordResult = await Acr.UserDialogs.UserDialogs.Instance.PromptAsync(confirmPasswordPC);

                var confirmPassword = confirmPasswordResult.Text;

                if (confirmPasswordResult.Ok)
                {
                    // string.Equals(string) compares ordinally, so a difference in case counts as
                    // a mismatch.
                    if (!newPassword.Equals(confirmPassword))
                    {
                        return await Application.Current.MainPage.DisplayAlert(
                            Resources.ErrorText,
                            Resources.ErrorPasswordsDontMatch,
                            Resources.TryAgainText,
                            Resources.CancelText)
                            && await TryChangingPasswordAsync(username, password);
                    }

                    // The loading indicator is shown here and hidden before any answer or error
                    // is shown.
                    UserDialogs.Instance.ShowLoading(Resources.InfoAttemptingToChangePassword);

                    var changedPassword = false;

                    try
                    {
                        // The service's bool decides between the failure and success branches
                        // below; the thrown types are caught separately.
                        changedPassword = await _connectionSuiteAPIService.ChangePasswordAsync(username, password, newPassword);
                    }
                    catch (PostToServerAsyncException e)
                    {
                        // Loading is hidden before the error prompt in each catch, and a retry
                        // starts again from the new-password prompt.
                        UserDialogs.Instance.HideLoading();
                        return (
                            await GeneralExceptionHandler.PromptUserError(e.Message, true)
                            && await TryChangingPasswordAsync(username, password)
                        );
                    }
                    catch (ServerException e)
                    {
                        UserDialogs.Instance.HideLoading();
                        return (
                            await GeneralExceptionHandler.PromptUserError(e.Message, true)
                            && await TryChangingPasswordAsync(username, password)
                        );
                    }
                    catch (ApiException e)
                    {
                        UserDialogs.Instance.HideLoading();
                        return (
                            await GeneralExceptionHandler.PromptUserError(e.Message, true)
                            && await TryChangingPasswordAsync(username, password)
                        );
                    }

                    UserDialogs.Instance.HideLoading();

                    // A false result without an exception offers a retry. Cancel falls through to
                    // return false.
                    if (!changedPassword)
                    {
                        if (await Application.Current.MainPage.DisplayAlert(
                            Resources.ErrorText,
                            Resources.ErrorPasswordNotChanged,
                            Resources.TryAgainText,
                            Resources.CancelText
                        ))
                        {
                            try
                            {
                                // RemoveAll clears every secure-storage entry, not only the
                                // password, and any error from it is ignored before re-prompting.
                                SecureStorage.RemoveAll();
                            }
                            catch (Exception)
                            {

                            }

                            return await TryChangingPasswordAsync(username, password);
                        }
                    }
                    else
                    {
                        await Application.Current.MainPage.DisplayAlert(
                            Resources.SuccessText,
                            Resources.InfoPasswordChanged,
                            Resources.CloseText
                        );

                        try
                        {
                            // Stores the new password under the username argument as its key. A
                            // storage failure does not turn the completed change into a failure.
                            await SecureStorage.SetAsync(username, newPassword);
                        }
                        catch
                        {
                            /*Ignoring*/
                        }

                        // The only path in this overload that returns true.
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
