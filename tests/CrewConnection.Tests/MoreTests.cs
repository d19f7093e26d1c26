/*
 * Checks the More tab against the server: the user and hire lines, the About dialog with
 * acknowledgements, the support link, password change, sign out and the one-time Wi-Fi warning.
 * Most tests sign in as anna and reach the tab through More, which taps the tab and waits for the
 * hire line. One test disposes the server partway through. It checks that password change and sign
 * out then show an error, and that sign out still clears the stored credentials when the server
 * never answers.
 */
using System;
using System.Text.RegularExpressions;
using CrewConnection.Tests.Helpers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CrewConnection.Tests
{
    /// <summary>The More tab, signing out and the Wi-Fi warning, on the device against the server stand-in.</summary>
    public class MoreTests
    {
        /// <summary>
        /// Waits on the label alone, two spaces included, so it returns whatever hire text follows;
        /// callers assert on that text.
        /// </summary>
        static string More(Device device)
        {
            device.Do("tab More");
            return device.Wait("Registered hire  ");
        }

        [Fact]
        public void ShowsTheUserAboutAcknowledgementsAndSupport()
        {
            using var server = new ShipServer();
            using var device = new Device();
            device.SignIn("anna@ship.example", "anna123", "Sky Link");
            // More(device) runs while the argument is built, and 0 times its length is 0. The
            // second argument stays 5, and the wait starts with the app already on the More tab.
            var screen = device.Wait("Registered hire  20 days remaining", 5 + 0 * More(device).Length);
            Assert.Contains("Email  anna@ship.example", screen);
            Assert.Contains("Username  Anna Berg", screen);

            device.Do("tap About");
            screen = device.Wait("Server version: 3.2.1");
            Assert.Contains("App version: 1.0.0", screen);
            // The About text must hold the current year as read from the clock at assert time.
            Assert.Contains(DateTime.Now.Year.ToString(), screen);
            device.Do("answer Acknowledgements");
            device.Wait("- Polly");
            // Acknowledgements are listed as "- " entries; selecting one shows its notice.
            Assert.Contains("Copyright (c) 2015 App vNext", device.Do("select Polly"));
            device.Do("tap Done");
            device.Do("tap Close");
            More(device);

            device.Do("tap Support");
            device.Do("answer Submit ideas");
            Assert.Contains("[browser opens] https://feedback.example/ideas/new", device.Do("answer OK"));
        }

        [Fact]
        public void CreatesANewPasswordAfterCheckingTheOldOne()
        {
            using var server = new ShipServer();
            using var device = new Device();
            device.SignIn("anna@ship.example", "anna123", "Sky Link");
            More(device);
            device.Do("tap Create new password");
            device.Wait("Enter old password");
            // A wrong old password is refused with an alert; Try again asks for the old password
            // again instead of ending the flow.
            device.Do("answer nope");
            device.Wait("The old password is incorrect");
            device.Do("answer Try again");
            device.Wait("Enter old password");
            device.Do("answer anna123");
            device.Wait("Enter new password");
            device.Do("answer fresh1");
            device.Wait("Confirm new password");
            device.Do("answer fresh1");
            device.Wait("Your password was changed");
            device.Do("answer Close");
            // The new password replaces the stored one under the same address key.
            Assert.Contains("\"anna@ship.example\": \"fresh1\"", device.SecureStorage);
        }

        [Fact]
        public void SignsOutFromTheMoreTabAndWithBackAndSignsInAgain()
        {
            using var server = new ShipServer();
            using var device = new Device();
            device.SignIn("anna@ship.example", "anna123", "Sky Link");
            More(device);
            device.Do("tap Sign out");
            var screen = device.Wait("<Sign in>");
            Assert.Contains("[Username: ]", screen);
            // Sign out calls ForgetMe on the server, which answers Status 0, and the stored
            // credentials are removed.
            Assert.Contains("User/Session/ForgetMe from 127.0.0.1 -> Status 0", server.Log);
            Assert.DoesNotContain("anna", device.SecureStorage);

            device.SignIn("anna@ship.example", "anna123", "Sky Link");
            // Back on the signed-in page asks before signing out; OK leads to the same empty
            // sign-in form.
            device.Do("back");
            device.Wait("Do you want to sign out?");
            device.Do("answer OK");
            Assert.Contains("[Username: ]", device.Wait("<Sign in>"));
        }

        [Fact]
        public void PasswordChangeAndSignOutTellTheErrorAndRetryWhenTheServerIsGone()
        {
            // Not in a using block, so the server can be disposed partway, right after the app
            // asks for the new password.
            var server = new ShipServer();
            using var device = new Device();
            device.SignIn("anna@ship.example", "anna123", "Sky Link");
            More(device);
            device.Do("tap Create new password");
            device.Wait("Enter old password");
            device.Do("answer anna123");
            device.Wait("Enter new password");
            server.Dispose();
            device.Do("answer fresh1");
            device.Wait("Confirm new password");
            device.Do("answer fresh1");
            // The failure shows only once the new password is confirmed. No loading marker may
            // remain on screen behind the alert.
            Assert.DoesNotContain("[loading]", device.Wait("[alert] Error: Not connected to the server", 40));
            device.Do("answer Cancel");

            device.Do("tap Create new password");
            device.Wait("Enter old password");
            device.Do("answer anna123");
            // On the second try the error comes right after the old password, before a new one is
            // asked, so checking the old password already needs the server.
            device.Wait("[alert] Error: Not connected to the server", 40);
            device.Do("answer Cancel");

            device.Do("tap Sign out");
            device.Wait("[alert] Error", 40);
            // Try again fails the same way. Cancel still ends on the sign-in form with the
            // credentials removed and no crash in the app output.
            device.Do("answer Try again");
            device.Wait("[alert] Error", 40);
            device.Do("answer Cancel");
            Assert.Contains("[Username: ]", device.Wait("<Sign in>"));
            Assert.DoesNotContain("anna", device.SecureStorage);
            Assert.DoesNotContain("The app crashed", device.Output);
        }

        [Fact]
        public void WarnsOnceWhenWiFiIsLost()
        {
            using var server = new ShipServer();
            using var device = new Device();
            device.Wait("Sign in");
            device.Do("wifi off");
            device.Wait("Lost connection to Wi-Fi");
            device.Do("answer OK");
            // A second wifi off while already off shows no warning; only a new loss after wifi on
            // warns again.
            Assert.DoesNotContain("Lost connection to Wi-Fi", device.Do("wifi off"));
            device.Do("wifi on");
            device.Do("wifi off");
            device.Wait("Lost connection to Wi-Fi");
        }

        [Theory]
        [InlineData(0, 1, "Last day")]
        [InlineData(1, 1, "1 days remaining")]
        [InlineData(5, 0, "5 days remaining (pending approval)")]
        public void HireDays(int toDays, int status, string expected)
        {
            // Replaces the hire of the first user in the server data, whose hire line is read here
            // after signing in as anna. ToDays 0 with Status 1 reads Last day. ToDays 1 reads "1
            // days remaining", with no singular form. Status 0 adds the pending approval suffix to
            // the day count.
            using var server = new ShipServer(data => data["Users"][0]["Hire"] = new JObject { ["Status"] = status, ["FromDays"] = -1, ["ToDays"] = toDays });
            using var device = new Device();
            device.SignIn("anna@ship.example", "anna123", "Sky Link");
            Assert.Contains("Registered hire  " + expected, More(device));
        }

        [Theory]
        [InlineData("erik@ship.example", "erik123", "Stationary")]
        [InlineData("fia@ship.example", "fia123", "None")]
        public void HireStatusWithoutAHire(string user, string password, string expected)
        {
            using var server = new ShipServer();
            using var device = new Device();
            // erik shows Stationary and fia shows None, both from the default server data.
            device.SignIn(user, password, "Sky Link");
            Assert.Contains("Registered hire  " + expected, More(device));
        }
    }
}
