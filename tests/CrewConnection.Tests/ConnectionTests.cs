/*
 * Signs a device in against a fresh server process in each test and checks the Connection tab
 * through printed screens and the server's request log. The tests cover the carrier and quota
 * figures and a pull reload. They also cover the internet switch with its custom countdown, lock
 * and sign-out, the server or the time quota ending a session, and refusals of bad custom times.
 * The rest cover hire requests and quota display rules, which are set up by editing the server's
 * JSON data before the server starts.
 */
using System;
using System.Text.RegularExpressions;
using CrewConnection.Tests.Helpers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CrewConnection.Tests
{
    /// <summary>The Connection tab and the internet switch, on the device against the server stand-in.</summary>
    public class ConnectionTests
    {
        [Fact]
        public void ShowsCarrierQuotaBalanceAndTimeAndReloadsOnPull()
        {
            using var server = new ShipServer();
            using var device = new Device();
            var screen = device.SignIn("anna@ship.example", "anna123", "Sky Link");
            Assert.Contains("Active carrier  Sky Link (VSAT)", screen);
            Assert.Contains("Quota status  Weekly free quota", screen);
            Assert.Contains("120.5 MB (of 500 MB)", screen);
            Assert.Contains("[bar 25 %]", screen);
            Assert.Contains("4 MB (of 25 MB)", screen);
            Assert.Contains("Balance  11 USD", screen);
            // The time left is matched loosely because it keeps counting down between server start
            // and the screen read; only the hour and the tens of minutes are fixed.
            Assert.Matches(new Regex("Time left  01:4\\d:\\d\\d"), screen);
            var before = Regex.Matches(server.Log, "Internet/Traffic/Quota").Count;
            device.Do("refresh");
            // A pull reload must send at least one more quota request than before.
            Assert.True(Regex.Matches(server.Log, "Internet/Traffic/Quota").Count > before);
        }

        [Fact]
        public void InternetOnCountsDownTheCustomTimeAndOffSignsTheDeviceOut()
        {
            using var server = new ShipServer();
            using var device = new Device();
            device.SignIn("anna@ship.example", "anna123", "Sky Link");
            // The value 002000 is 20 minutes, so the wait below expects the countdown to have
            // reached 00:19:5x.
            device.Do("type hh:mm:ss 002000");
            device.Do("toggle Use internet");
            var screen = device.Wait("Auto sign out  00:");
            Assert.Contains("Use internet  (on)", screen);
            Assert.Contains("[hh:mm:ss: 00:1", device.Wait("[hh:mm:ss: 00:19:5"));
            // The screen captured right after switching on must already show the custom field
            // locked.
            Assert.Contains("(locked)", screen);
            Assert.Contains("Internet/Login/Login from 127.0.0.1 -> Status 0", server.Log);

            device.Do("toggle Use internet");
            // Polls until the countdown row has left, then checks the switch and the lock on that
            // last screen.
            screen = device.UntilGone("Auto sign out");
            Assert.Contains("Use internet  (off)", screen);
            Assert.DoesNotContain("(locked)", screen);
            Assert.Contains("Internet/Login/Logout from 127.0.0.1 -> Status 0", server.Log);
        }

        [Fact]
        public void TheTimeQuotaRunningOutTurnsTheSwitchOffAfterItsWarning()
        {
            using var server = new ShipServer(data =>
            {
                // A quota of 605 s is five minutes and five seconds, so the five-minute warning
                // (1339) comes almost at once, and notification 1337 must not show; the user also
                // starts with an empty OnlineDevices list.
                data["Users"][0]["TimeQuotaSec"] = 605;
                data["Users"][0]["OnlineDevices"] = new JArray();
            });
            using var device = new Device();
            device.SignIn("anna@ship.example", "anna123", "Sky Link");
            device.Do("toggle Use internet");
            var screen = device.Wait("[notification 1339] Time quota runs out in 5 minutes");
            Assert.DoesNotContain("[notification 1337]", screen);
            // The sign-out alert may take up to 20 s, and answering it must leave the switch off.
            device.Wait("[alert] Error: You were signed out: your time quota ran out", 20);
            Assert.Contains("Use internet  (off)", device.Do("answer OK"));
        }

        [Fact]
        public void AReloadWithoutTheServerTellsTheErrorWithoutTheLoadingOverIt()
        {
            // There is no using here because the server is disposed by hand after sign-in, so the
            // refresh meets no server.
            var server = new ShipServer();
            using var device = new Device();
            device.SignIn("anna@ship.example", "anna123", "Sky Link");
            server.Dispose();
            device.Do("refresh");
            // A 40 s wait leaves room for the requests to the stopped server to fail.
            var screen = device.Wait("[alert] Error", 40);
            // The mail tab reloads too and may tell its own error first.
            while (!screen.Contains("Not connected to the internet"))
            {
                device.Do("answer Cancel");
                screen = device.Wait("[alert] Error", 40);
            }
            Assert.DoesNotContain("[loading]", screen);
        }

        [Theory]
        [InlineData("01:00:00", "Custom auto logout too long")]
        [InlineData("99:99:99", "Wrong time format")]
        public void ACustomTimeTooLongOrMalformedIsRefusedAndTryAgainAborts(string custom, string alert)
        {
            using var server = new ShipServer();
            using var device = new Device();
            device.SignIn("anna@ship.example", "anna123", "Sky Link");
            // The value 01:00:00 is refused as too long and 99:99:99 as not a time; answering Try
            // again must then leave the switch off.
            device.Do("type hh:mm:ss " + custom);
            device.Do("toggle Use internet");
            device.Wait(alert);
            device.Do("answer Try again");
            Assert.Contains("Use internet  (off)", device.UntilGone("Auto sign out"));
        }

        [Fact]
        public void TheServerEndingTheLoginTurnsTheSwitchOff()
        {
            // With AutoLogoutSec at 4, the server ends the login about four seconds in, well
            // inside the 20 s wait for the alert.
            using var server = new ShipServer(data => data["AutoLogoutSec"] = 4);
            using var device = new Device();
            device.SignIn("anna@ship.example", "anna123", "Sky Link");
            device.Do("toggle Use internet");
            device.Wait("[alert] Error: You were signed out of the internet by auto logout", 20);
            Assert.Contains("Use internet  (off)", device.Do("answer OK"));
        }

        [Fact]
        public void AUserWhoNeedsAHireRequestsOneAndAPendingHireWaits()
        {
            // Without the webmail's own hire question, so only the switch asks.
            using var server = new ShipServer(data => ((JObject)data["Users"][2]).Remove("WebmailException"));
            // The two devices run in turn, and each is disposed before the next starts, so only
            // one app process talks to the server at a time.
            using (var device = new Device())
            {
                device.SignIn("carl@ship.example", "carl123");
                device.Do("toggle Use internet");
                device.Wait("Do you want to request one?");
                device.Do("answer Yes");
                var prompt = device.Wait("[date prompt]");
                // The date prompt must start from tomorrow, and the answer gives the date ten days
                // from today.
                Assert.Contains("from " + DateTime.Today.AddDays(1).ToString("yyyy-MM-dd"), prompt);
                device.Do("answer " + DateTime.Today.AddDays(10).ToString("yyyy-MM-dd"));
                device.Wait("Your hire is registered.");
                device.Do("answer OK");
                device.Wait("Auto sign out  00:");
            }
            using (var device = new Device())
            {
                device.SignIn("dina@ship.example", "dina123");
                device.Do("toggle Use internet");
                // The second user must be stopped by a hire that is pending approval instead of
                // being offered a new request.
                device.Wait("Your hire is pending approval");
            }
        }

        [Theory]
        [InlineData("{'FreeQuotaUsed': 600}", "Quota status  Purchasing Quota (1 USD/MB)")]
        [InlineData("{'CurrentCarrierId': 2, 'TopUpAllowed': true}", "10 MB (of 14 MB)")]
        [InlineData("{'CurrentCarrierId': 9}", "Active carrier  9")]
        [InlineData("{'FreeQuota': 0}", "[bar 100 %]")]
        [InlineData("{'FreeQuota': 0, 'FreeQuotaUsed': 0}", "[bar 0 %]")]
        [InlineData("{'PeriodName': 'Day'}", "Quota renews in  1 day(s)")]
        [InlineData("{'MBQuotaEnabled': false}", "Quota status  No restriction")]
        public void QuotaRules(string change, string expected)
        {
            // A phone has a culture of its own, which writes infinity and NaN in its own way.
            var culture = Environment.GetEnvironmentVariable("LANG");
            // Changing LANG here reaches the server and device because each child process copies
            // the current environment at launch; it is restored once the device has started.
            Environment.SetEnvironmentVariable("LANG", "en_US.UTF-8");
            var values = JObject.Parse(change);
            using var server = new ShipServer(data =>
            {
                // Each key goes to one place chosen by its name, and also to every carrier that
                // already has that key. For example, {'FreeQuota': 0} sets FreeQuota to 0 only in
                // carriers holding FreeQuota, while FreeQuotaUsed goes to the first user and also
                // to any carrier that has it.
                foreach (var value in values)
                {
                    if (value.Key == "CurrentCarrierId")
                        data["CurrentCarrierId"] = value.Value;
                    else if (value.Key == "MBQuotaEnabled")
                        data["Overview"]["MBQuotaEnabled"] = value.Value;
                    else if (value.Key.StartsWith("FreeQuotaUsed"))
                        data["Users"][0][value.Key] = value.Value;
                    foreach (var carrier in data["Carriers"])
                        if (carrier[value.Key] != null)
                            carrier[value.Key] = value.Value;
                }
                // Balance and PurchasedUsed are set after the per-case changes, so every case sees
                // the same values.
                data["Users"][0]["Balance"] = 4;
                data["Users"][0]["PurchasedUsed"] = 10;
            });
            using var device = new Device();
            Environment.SetEnvironmentVariable("LANG", culture);
            // Signing in waits for the Quota status row instead of the default carrier text.
            device.SignIn("anna@ship.example", "anna123", "Quota status");
            var screen = device.Wait(expected);
            Assert.Contains(expected, screen);
            // With a zero FreeQuota, a floating-point division would give infinity or NaN; the
            // screen must show neither.
            Assert.DoesNotContain("∞", screen);
            Assert.DoesNotContain("NaN", screen);
        }
    }
}
