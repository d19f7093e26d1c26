/*
 * Builds a list row for one device from a CheckResult and runs a one-second countdown on it. The
 * labels bind to the device, each tick lowers RemainingTimeSec, and the hh:mm:ss text is rebuilt
 * whenever the device reports that property changed. The countdown ends once the device raises
 * DisconnectedChanged with true.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using CrewConnection.Data;
using Xamarin.Forms;

namespace CrewConnection.CustomCells
{
    /// <summary>
    /// One online device: its name, its address and its auto sign-out counting down each second
    /// until the device is marked disconnected. A tap raises the handler with the cell as sender.
    /// </summary>
    public class DeviceCell : ViewCell
    {
        public CheckResult thisDevice;

        /// <summary>
        /// Set once the device reports it is disconnected and never cleared, so a later false does
        /// not restart the countdown.
        /// </summary>
        bool stopped;

        public DeviceCell(CheckResult device, EventHandler tapped)
        {
            thisDevice = device;
            // The labels' bindings resolve their property names against this CheckResult.
            BindingContext = device;

            var name = new Label { FontAttributes = FontAttributes.Bold };
            name.SetBinding(Label.TextProperty, nameof(CheckResult.DeviceDisplayName));
            var addressLabel = new Label();
            addressLabel.SetBinding(Label.TextProperty, nameof(CheckResult.IPAddress));
            var address = new Label { HorizontalOptions = LayoutOptions.EndAndExpand };
            address.SetBinding(Label.TextProperty, nameof(CheckResult.IpAddress));
            var logOutLabel = new Label();
            logOutLabel.SetBinding(Label.TextProperty, nameof(CheckResult.LogOutIn));
            var remaining = new Label { HorizontalOptions = LayoutOptions.EndAndExpand };
            remaining.SetBinding(Label.TextProperty, nameof(CheckResult.RemainingTimeFormatted));

            var layout = new StackLayout
            {
                BackgroundColor = Color.White,
                Padding = 10,
                Children =
                {
                    name,
                    new StackLayout { Orientation = StackOrientation.Horizontal, Children = { addressLabel, address } },
                    new StackLayout { Orientation = StackOrientation.Horizontal, Children = { logOutLabel, remaining } },
                }
            };
            var tap = new TapGestureRecognizer();
            // The handler gets the cell, not the gesture recognizer, as sender, so it can read
            // thisDevice.
            tap.Tapped += (sender, args) => tapped?.Invoke(this, args);
            layout.GestureRecognizers.Add(tap);
            View = layout;

            Format();
            device.PropertyChanged += OnDevicePropertyChanged;
            device.DisconnectedChanged += (sender, disconnected) => stopped |= disconnected;
            // Device.StartTimer repeats Tick every second for as long as it returns true.
            Device.StartTimer(TimeSpan.FromSeconds(1), Tick);
        }

        void OnDevicePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(CheckResult.RemainingTimeSec))
                Format();
        }

        bool Tick()
        {
            if (stopped)
                return false;
            // Counts down only while time is left: a null or zero value stays as it is, and the
            // timer keeps running.
            if (thisDevice.RemainingTimeSec > 0)
                thisDevice.RemainingTimeSec--;
            return true;
        }

        void Format()
        {
            // Null counts as zero and negatives clamp to zero, so 3725 seconds shows as
            // "01:02:05"; the hh part holds only the hours within a day.
            var seconds = Math.Max(0, thisDevice.RemainingTimeSec.GetValueOrDefault());
            thisDevice.RemainingTimeFormatted = TimeSpan.FromSeconds(seconds).ToString("hh\\:mm\\:ss", CultureInfo.InvariantCulture);
        }
    }
}
