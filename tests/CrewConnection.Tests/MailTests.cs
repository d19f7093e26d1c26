/*
 * Drives the signed-in app's Mail tab through text commands and checks both the screen text and
 * the server's log. The first test walks one session from start to end. The inbox loads in the web
 * view, and a message link stays in that view. An outside link goes to the browser while the
 * message stays shown. An attachment download asks for storage permission and writes to the
 * device's Download folder. A loopback link on another port is neither handed to the browser nor
 * leaves the message open. The other tests cover the reload after a session error and sign-ins
 * where the Mail tab must be missing.
 */
using System.IO;
using System.Text.RegularExpressions;
using CrewConnection.Tests.Helpers;
using Xunit;

namespace CrewConnection.Tests
{
    /// <summary>Webmail in the Mail tab's web view, on the device against the server stand-in.</summary>
    public class MailTests
    {
        const string Webmail = "http://127.0.0.1:8080/Ship/Services/Webmail/";

        [Fact]
        public void ShowsTheInboxFollowsMailLinksHandsOthersToTheBrowserAndDownloadsAttachments()
        {
            using var server = new ShipServer();
            using var device = new Device();
            device.SignIn("anna@ship.example", "anna123", "Sky Link");
            device.Do("tab Mail");
            var screen = device.Wait("Inbox of anna@ship.example");
            Assert.Contains("[web " + Webmail + "]", screen);
            // The user agent may hold no nested parentheses: one platform group carrying the
            // device string, then one more group, all on the same login line that ends in ok.
            Assert.Matches("Webmail login anna@ship.example from 127.0.0.1 \\(Mozilla/5.0 [^()]*\\(Linux; Android 10; CrewConnection device stand-in\\)[^()]*\\([^()]*\\)[^()]*\\) -> ok", server.Log);

            Assert.Contains("[Crew change schedule -> /Ship/Services/Webmail/?_task=mail&_action=show&_uid=1]", screen);
            device.Do("web /Ship/Services/Webmail/?_task=mail&_action=show&_uid=1");
            device.Wait("schedule.txt");

            // An address outside the server opens in the browser, while the web view still shows
            // the message with its attachment.
            screen = device.Do("web http://shore.example/news");
            Assert.Contains("[browser opens] http://shore.example/news", screen);
            Assert.Contains("schedule.txt", screen);

            // Storage permission is asked only once the download starts, and the file must land
            // under DataFolder/Download with the attachment's text.
            device.Do("download /Ship/Services/Webmail/?_task=mail&_action=get&_uid=1");
            device.Wait("[permission] allow Storage");
            device.Do("answer Allow");
            device.Wait("Download complete");
            Assert.Contains("port of Bergen", File.ReadAllText(Path.Combine(device.DataFolder, "Download", "schedule.txt")));

            // Back leaves the message and returns to the inbox.
            device.Do("back");
            device.Wait("Inbox of anna@ship.example");

            device.Do("web /Ship/Services/Webmail/?_task=mail&_action=show&_uid=1");
            device.Wait("schedule.txt");
            // A loopback link on port 3000 is kept from the browser, and the view is expected back
            // on the inbox without the message body.
            screen = device.Do("web http://127.0.0.1:3000/calendar");
            Assert.DoesNotContain("[browser opens] http://127.0.0.1:3000", screen);
            Assert.DoesNotContain("The schedule for the next crew change is attached", device.Wait("Inbox of anna@ship.example"));
        }

        [Fact]
        public void ASessionErrorReloadsTheMailAndReturnsToTheInbox()
        {
            using var server = new ShipServer();
            using var device = new Device();
            device.SignIn("anna@ship.example", "anna123", "Sky Link");
            device.Do("tab Mail");
            device.Wait("Inbox of anna@ship.example");
            // The _err=session parameter makes the page report a session error, and the app must
            // get back to the inbox without any input.
            device.Do("web " + Webmail + "?_task=mail&_err=session");
            device.Wait("Inbox of anna@ship.example");
            // The reload signs in to webmail again with one user agent, not one more each time.
            Assert.Equal(2, Regex.Matches(server.Log, "Webmail login").Count);
            Assert.DoesNotMatch("Webmail login [^\n]*Mozilla[^\n]*Mozilla", server.Log);
        }

        [Theory]
        [InlineData("fia@ship.example", "fia123", "3.2.1")]
        [InlineData("anna@ship.example", "anna123", "2.9")]
        public void NoMailTabWithoutWebmailAccessOrOnAnOlderServer(string user, string password, string version)
        {
            // Row one is fia on the 3.2.1 server, who by the test's name has no webmail access;
            // row two is anna on a 2.9 server. In both cases the tab bar holds only Connections,
            // Devices and More.
            using var server = new ShipServer(data => data["ServerVersion"] = version);
            using var device = new Device();
            var screen = device.SignIn(user, password, "[Connections]");
            Assert.Contains("# [Connections] | Devices | More", screen);
        }
    }
}
