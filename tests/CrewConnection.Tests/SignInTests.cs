/*
 * Covers the sign-in page from launch. The tests check the server search at start and the saving
 * of its address and port, manual address entry with its input checks, and wrong and right
 * credentials. They also check staying signed in across a restart, the first-time password change,
 * servers without network control, and username suggestions. Each test drives a fresh device, and
 * several read the saved preferences or secure storage to see what was kept.
 */
using CrewConnection.Tests.Helpers;
using Xunit;

namespace CrewConnection.Tests
{
    /// <summary>Finding the server, entering its address, signing in and username suggestions, on the device.</summary>
    public class SignInTests
    {
        [Fact]
        public void FindsTheServerAtStartAndSavesIt()
        {
            using var server = new ShipServer();
            using var device = new Device();
            device.Wait("Sign in");
            // UntilGone waits for the manual entry button to go, which here marks that the search
            // found the server; the address and port are then in the preferences.
            Assert.DoesNotContain("<Enter server address>", device.UntilGone("<Enter server address>"));
            Assert.Contains("\"IPSetting\": \"127.0.0.1\"", device.Preferences);
            Assert.Contains("\"PortSetting\": 8080", device.Preferences);
        }

        [Fact]
        public void WithoutAServerTheSearchFailsThenTheAddressCanBeEntered()
        {
            using var device = new Device();
            // With no server running the search times out; Cancel and then OK lead to the manual
            // entry button.
            device.Wait("Timed out while searching", 20);
            device.Do("answer Cancel");
            device.Wait("Unable to locate server");
            var screen = device.Do("answer OK");
            Assert.Contains("<Enter server address>", screen);

            // The server starts only now, so only the typed address can find it.
            using var server = new ShipServer();
            device.Do("tap Enter server address");
            var prompt = device.Wait("[prompt]");
            // An octet above 255 is refused as an invalid IP, and the prompt comes back after OK.
            device.Do("answer 300.1.1.1");
            device.Wait("Invalid IP address");
            device.Do("answer OK");
            device.Wait("[prompt]");
            // A non-numeric port after the colon is refused the same way.
            device.Do("answer 127.0.0.1:x");
            device.Wait("Invalid port");
            device.Do("answer OK");
            device.Wait("[prompt]");
            device.Do("answer 127.0.0.1:8080");
            Assert.DoesNotContain("<Enter server address>", device.UntilGone("<Enter server address>"));
        }

        [Fact]
        public void SignsInWithRightCredentialsOnlyAndSignsInAgainAfterARestart()
        {
            using var server = new ShipServer();
            string data;
            using (var device = new Device())
            {
                data = device.DataFolder;
                device.Wait("Sign in");
                device.Do("type Username anna@ship.example");
                device.Do("type Password wrong");
                device.Do("tap Sign in");
                var screen = device.Wait("Invalid username or password");
                // The error alert must come without the app reaching the Connections tab.
                Assert.DoesNotContain("Connections", screen);
                device.Do("answer OK");
                device.Do("type Password anna123");
                device.Do("tap Sign in");
                screen = device.Wait("[Connections]");
                Assert.Contains("Devices | Mail | More", screen);
                device.Quit();
            }
            // A new device on the same data folder must sign in without typing, from what the
            // first run saved before Quit.
            using (var again = new Device(data))
            {
                again.Wait("[Connections]", 20);
                Assert.Contains("Sky Link (VSAT)", again.Wait("Sky Link"));
            }
        }

        [Fact]
        public void AUserWhoMustSetAPasswordSetsItAndSignsInWithIt()
        {
            using var server = new ShipServer();
            using var device = new Device();
            device.SignIn("bo@ship.example", "welcome", "You must create a new password");
            device.Do("answer OK");
            device.Wait("Enter new password");
            device.Do("answer secret1");
            device.Wait("Confirm new password");
            device.Do("answer secret2");
            device.Wait("The passwords don't match");
            device.Do("answer Try again");
            device.Wait("Enter new password");
            device.Do("answer secret1");
            device.Wait("Confirm new password");
            device.Do("answer secret1");
            device.Wait("Your password was changed");
            device.Do("answer Close");
            // Close leaves the sign-in form in place. Only the password is typed, so the username
            // field must still hold bo's address.
            device.Do("type Password secret1");
            device.Do("tap Sign in");
            device.Wait("[Connections]");
        }

        [Fact]
        public void ANetworkControlRefusalStoresNothingAndTheNextUserSignsIn()
        {
            using var server = new ShipServer(data => data["NetworkControl"] = false);
            using var device = new Device();
            device.SignIn("fia@ship.example", "fia123", "Network control is disabled");
            // The refusal stores no credentials. After OK, anna signs in on the same server and
            // lands on her inbox.
            Assert.DoesNotContain("fia@ship.example", device.SecureStorage);
            device.Do("answer OK");
            device.SignIn("anna@ship.example", "anna123", "Inbox of anna");
        }

        [Fact]
        public void WithoutNetworkControlTheMailPageOpensAloneWithClose()
        {
            using var server = new ShipServer(data => data["NetworkControl"] = false);
            using var device = new Device();
            var screen = device.SignIn("anna@ship.example", "anna123", "Inbox of anna");
            // Without network control the mail page opens alone, with Close and no tabs, yet the
            // credentials are stored; Close returns to sign in.
            Assert.Contains("<Close>", screen);
            Assert.DoesNotContain("Connections", screen);
            Assert.Contains("\"anna@ship.example\": \"anna123\"", device.SecureStorage);
            Assert.Contains("<Sign in>", device.Do("tap Close"));
        }

        [Fact]
        public void TypingPartOfAnAddressSuggestsUsersAndPickingOneFillsTheField()
        {
            using var server = new ShipServer();
            using var device = new Device();
            device.Wait("Sign in");
            device.Do("type Username ann");
            // Three typed letters bring up a suggestion list; picking an entry fills the field and
            // the list goes away.
            var screen = device.Wait("- anna@ship.example");
            device.Do("select anna@ship.example");
            screen = device.Do("screen");
            Assert.Contains("[Username: anna@ship.example]", screen);
            Assert.DoesNotContain("- anna@ship.example", screen);
        }
    }
}
