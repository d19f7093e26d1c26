/*
 * Signs a device in, switches internet on where needed, and reads the Devices tab's printed screen
 * to check the listed devices, the device limit and disconnects. Each disconnect goes through a
 * tap and a Confirm answer. After another device is disconnected, the server log must hold a
 * logout request from 127.0.0.1. Per test, the server data is edited to shorten the first online
 * device's remaining time or to make the device limit unlimited.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using CrewConnection.Tests.Helpers;
using Xunit;

namespace CrewConnection.Tests
{
    /// <summary>The Devices tab and disconnecting devices, on the device against the server stand-in.</summary>
    public class DevicesTests
    {
        [Fact]
        public void ListsTheOnlineDevicesAndDisconnectsAnotherAndThisOne()
        {
            using var server = new ShipServer();
            using var device = new Device();
            device.SignIn("anna@ship.example", "anna123", "Sky Link");
            device.Do("toggle Use internet");
            device.Wait("Auto sign out  00:");
            device.Do("tab Devices");
            var screen = device.Wait("<This device>");
            Assert.Contains("Your IP address  127.0.0.1", screen);
            Assert.Contains("Maximum devices  3 (three)", screen);
            Assert.Contains("<10.0.0.23>", screen);
            Assert.Contains("2 active devices", screen);
            // The per-device countdown is read twice, 1.5 s apart, and the two values must differ,
            // which shows the tab's timer is running.
            var first = Regex.Match(screen, "Auto sign out:  (\\S+)").Groups[1].Value;
            Thread.Sleep(1500);
            Assert.NotEqual(first, Regex.Match(device.Do("screen"), "Auto sign out:  (\\S+)").Groups[1].Value);

            device.Do("tap 10.0.0.23");
            device.Do("answer Confirm");
            screen = device.Wait("Device 10.0.0.23 disconnected");
            Assert.DoesNotContain("<10.0.0.23>", screen);
            // The logout for the other device is sent from this device's address, 127.0.0.1.
            Assert.Contains("Internet/Login/Logout from 127.0.0.1", server.Log);
            device.Do("answer OK");

            device.Do("tap This device");
            device.Do("answer Confirm");
            screen = device.Wait("[alert] Info: Disconnected");
            Assert.DoesNotContain("<This device>", screen);
            device.Do("answer OK");
            device.Do("tab Connections");
            // Disconnecting this device must also turn the switch off on the Connections tab once
            // the countdown row disappears.
            Assert.Contains("Use internet  (off)", device.UntilGone("Auto sign out  0"));
        }

        [Fact]
        public void ADeviceAlreadyGoneIsSaidToBeAlreadyDisconnected()
        {
            // The 16 s deadline is taken before the server starts, one second more than the 15 s
            // of remaining time given to the first online device below.
            var gone = System.DateTime.UtcNow.AddSeconds(16);
            using var server = new ShipServer(data => data["Users"][0]["OnlineDevices"][0]["RemainingTimeSec"] = 15);
            using var device = new Device();
            device.SignIn("anna@ship.example", "anna123", "Sky Link");
            device.Do("tab Devices");
            device.Wait("<10.0.0.23>");
            while (System.DateTime.UtcNow < gone)
                Thread.Sleep(200);
            device.Do("tap 10.0.0.23");
            device.Do("answer Confirm");
            // After the deadline, the confirm must get the already-disconnected message, and the
            // device must leave the list.
            Assert.DoesNotContain("<10.0.0.23>", device.Wait("The device is already disconnected"));
        }

        [Fact]
        public void AnUnlimitedNumberOfDevicesIsSaidSo()
        {
            // A MaxNumberOfDevices of -1 must be shown as the word Unlimited instead of a number.
            using var server = new ShipServer(data => data["Overview"]["MaxNumberOfDevices"] = -1);
            using var device = new Device();
            device.SignIn("anna@ship.example", "anna123", "Sky Link");
            device.Do("tab Devices");
            Assert.Contains("Maximum devices  Unlimited", device.Wait("Unlimited"));
        }
    }
}
