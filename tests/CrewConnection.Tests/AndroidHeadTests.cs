/*
 * Drives the app in a device process against a server process and checks two Android-head duties
 * through the printed screen and the server's log. The first test turns internet on and watches
 * the notification countdown move. It then counts server requests before and after notification
 * taps, to show that each refresh reaches the server and that a tap reloads the mail once. The
 * second test sleeps on the sign-in page and again after sign-in, and requires IsSomeoneLoggedIn
 * requests to appear only in the second window.
 */
using System.Text.RegularExpressions;
using CrewConnection.Tests.Helpers;
using Xunit;

namespace CrewConnection.Tests
{
    /// <summary>The Android head's own jobs: the timer notification and keeping in touch with the server.</summary>
    public class AndroidHeadTests
    {
        [Fact]
        public void TheTimerNotificationTicksAndItsRefreshReloadsTheConnectionTab()
        {
            using var server = new ShipServer();
            using var device = new Device();
            device.SignIn("anna@ship.example", "anna123", "Sky Link");
            device.Do("toggle Use internet");
            var screen = device.Wait("[notification 1]");
            Assert.Contains("Internet activated | Auto logout: 00:", screen);
            var first = Regex.Match(screen, "Auto logout: (\\S+)").Groups[1].Value;
            // The pattern 00:29:5 matches a countdown from 00:29:59 down to 00:29:50, so a
            // notification read after it must differ from the first value.
            device.Wait("Auto logout: 00:29:5");
            Assert.NotEqual(first, Regex.Match(device.Wait("[notification 1]"), "Auto logout: (\\S+)").Groups[1].Value);

            // Counting quota requests first lets the check below show that the Refresh tap sent a
            // new request.
            var before = Regex.Matches(server.Log, "Internet/Traffic/Quota").Count;
            device.Do("notification Refresh");
            device.Do("screen");
            Assert.True(Regex.Matches(server.Log, "Internet/Traffic/Quota").Count > before);

            // The notification rebuilt by that refresh keeps one receiver: a tap reloads the mail once.
            System.Threading.Thread.Sleep(3000);
            var mail = Regex.Matches(server.Log, "Webmail login").Count;
            device.Do("notification Refresh");
            System.Threading.Thread.Sleep(3000);
            Assert.Equal(mail + 1, Regex.Matches(server.Log, "Webmail login").Count);

            device.Do("toggle Use internet");
            Assert.DoesNotContain("[notification 1]", device.UntilGone("[notification 1]"));
        }

        [Fact]
        public void KeepsInTouchWithTheServerOnlyWhileSignedIn()
        {
            using var server = new ShipServer();
            using var device = new Device();
            device.Wait("Sign in");
            // A full 32 s must pass with nobody signed in and not a single IsSomeoneLoggedIn
            // request.
            System.Threading.Thread.Sleep(32000);
            Assert.DoesNotContain("IsSomeoneLoggedIn", server.Log);
            device.SignIn("anna@ship.example", "anna123", "Sky Link");
            System.Threading.Thread.Sleep(31000);
            Assert.Contains("Internet/Login/IsSomeoneLoggedIn from 127.0.0.1", server.Log);
        }
    }
}
