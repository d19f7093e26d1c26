using System.Collections.Generic;
using System.Threading.Tasks;
using CrewConnection.Helpers;
using CrewConnection.Resx;
using CrewConnection.Services.ConnectionSuiteAPI.Base;
using Xamarin.Forms;

namespace CrewConnection.Exceptions
{
    /// <summary>
    /// Tells the user what went wrong, in the words of the app rather than the server's codes.
    /// </summary>
    public static class GeneralExceptionHandler
    {
        public const string InvalidSessionToken = "SYSTEM_INVALID_SESSION_TOKEN";
        public const string NetworkControlDisabled = "SYSTEM_NETWORK_CONTROL_DISABLED";

        static readonly Dictionary<string, string> explanations = new Dictionary<string, string>
        {
            { InvalidSessionToken, "Your session has expired. Please sign in again." },
            { NetworkControlDisabled, Resources.NetworkControlDisabled },
            { "CONNECTED_TO_THE_WRONG_SERVER", "The address answered, but not as the ship's server. Are you on the ship's network?" },
            { "SOMETHING_WENT_WRONG_WITH_THE_SERVER", Resources.ErrorSomethingWentWrongWithServer },
            { "USER_HIRE_REQUIRED", "You need an approved hire to do this." },
            { "USER_IS_STATIONARY", "Stationary users have no hire." },
            { "GARRATO_API_ERROR_INVALID_HANDLER", "The server does not support this." },
        };

        /// <summary>
        /// Tells the user what the server's code means, once for an error (a ServerException that
        /// wraps another was told already), and returns the message to rethrow. Behind sign-in
        /// (endSessionOnInvalidToken) an ended session returns the app to the login page the way
        /// sign-out does.
        /// </summary>
        public static async Task<string> HandleExceptionAsync(ServerException exception, IConnectionSuiteAPIService connectionSuiteAPIService, bool endSessionOnInvalidToken = false)
        {
            var code = exception.Message;
            if (!(exception.InnerException is ServerException))
            {
                explanations.TryGetValue(code, out var text);
                await DisplayUserError(text ?? $"{Resources.SomethingWentWrongText} ({code})");
            }

            if (endSessionOnInvalidToken && code == InvalidSessionToken && Settings.LoggedInAndPressed)
            {
                Settings.LoggedInAndPressed = false;
                MessagingCenter.Send<object>(connectionSuiteAPIService, "LOG_OUT");
                await Application.Current.MainPage.Navigation.PopModalAsync();
            }

            // Sign-in raises this after marking the user signed in, and no page opened.
            if (code == NetworkControlDisabled)
                Settings.LoggedInAndPressed = Settings.IsLoggedInSetting = false;

            return code;
        }

        /// <summary>
        /// Shows the error; with retry the user picks Try again (true) or Cancel, else only OK.
        /// </summary>
        public static async Task<bool> PromptUserError(string message, bool retry = true)
        {
            if (!retry)
            {
                await DisplayUserError(message);
                return false;
            }
            return await Application.Current.MainPage.DisplayAlert(Resources.ErrorText, message, Resources.TryAgainText, Resources.CancelText);
        }

        public static Task DisplayUserErrorNetwork() => DisplayUserError(Resources.ErrorNotConnectedToInternet);

        public static Task DisplayUserError(string message) =>
            Application.Current.MainPage.DisplayAlert(Resources.ErrorText, message, Resources.OkText);
    }
}
