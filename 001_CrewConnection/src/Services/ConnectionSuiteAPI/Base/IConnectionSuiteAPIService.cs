/*
 * Contract for the app's calls to the server's API: sign-in and session, internet use and logouts,
 * remaining time and quotas, carriers, hires, user and version info, and webmail. Every call
 * except GetServerVersion's property is asynchronous, and PostToServerAsync takes its parameters
 * and URL as strings and returns a string.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using CrewConnection.Data;
using CrewConnection.Models;

namespace CrewConnection.Services.ConnectionSuiteAPI.Base
{
    public interface IConnectionSuiteAPIService
    {
        string ServerVersion { get; set; }

        Task<bool> LoginAsync(string email, string password);
        Task<bool> IsEveryThingOkAsync();
        Task<IsSomeoneLoggedIn> IsSomeoneLoggedInAsync();
        Task UseInternetAsync();
        Task<Time> GetRemainingTimeAsync();
        Task<CheckResult[]> GetActiveLoginsAsync();
        Task<MegabyteUsageResult> GetMegabyteUsageAsync();
        Task<Quota> GetQuotaUsageAsync();
        Task<QuotaCarrier> GetCarrierAsync();
        Task<bool> AttemptUpdateSessionTokenAsync();
        Task<string> GetCurrentCarrierIDAsync();
        Task<ListCarriers> ListCarriersAsync();
        Task<Overview> GetOverviewAsync();
        /// <summary>
        /// Callers that omit callerName pass the name of their own method or property, through
        /// CallerMemberName.
        /// </summary>
        Task<CheckResult> GetCheckAsync([CallerMemberName] string callerName = "");
        /// <summary>
        /// deviceIP may be left out, in which case null is passed.
        /// </summary>
        Task<bool> LogoutAsync(string deviceIP = null);
        Task<bool> ForgetMeAsync();
        Task<bool> ChangePasswordAsync(string username, string oldPassword, string newPassword);
        Task<AutoCompleteInfo[]> AutoCompleteAsync(string emailPart);
        Task<bool> RenewAsync();
        /// <summary>
        /// Takes a device's IP address; the other overload takes none.
        /// </summary>
        Task<bool> RenewAsync(string deviceIP);
        Task<bool> IsLoggedInAsync();
        Task<HireStatus> CreateHireAsync(long fromDate, long toDate);
        Task<HireStatus> GetHireStatusAsync();
        Task<UserInfo> GetUserInfoAsync();
        Task<String> GetVersionInfoAsync();
        Task<WebmailHasAccess> GetWebmailHasAccess();
        Task<String> GetWebMailUrlAsync();
        Task<String> PostToServerAsync(string parameters, string postURL);
    }
}
