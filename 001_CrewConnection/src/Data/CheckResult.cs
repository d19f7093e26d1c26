/*
 * Holds one device's login-check result for data binding and JSON. IpAddress, RemainingTimeSec,
 * RemainingTimeFormatted and DeviceDisplayName set their values through SetProperty from
 * BindableBase, while the other stored values are plain auto-properties. Members marked JsonIgnore
 * stay out of JSON serialization, so values such as the formatted time and display name must be
 * filled in after deserializing. Disconnected reports each change through its own event rather
 * than through SetProperty.
 */
using CrewConnection.Enums;
using CrewConnection.Resx;
using CrewConnection.ViewModels.Base;
using Newtonsoft.Json;
using System;

namespace CrewConnection.Data
{
    public class CheckResult : BindableBase
    {
        public string Id { get; set; }

        private string _ipAddress;
        public string IpAddress
        {
            get => _ipAddress;
            set => SetProperty(ref _ipAddress, value);
        }

        public int LogonTime { get; set; }

        public Status Status { get; set; }

        private int? _remainingTimeSec;
        public int? RemainingTimeSec
        {
            get => _remainingTimeSec;
            set => SetProperty(ref _remainingTimeSec, value);
        }

        [JsonIgnore]
        private string _RemainingTimeFormatted;
        [JsonIgnore]
        public string RemainingTimeFormatted
        {
            get => _RemainingTimeFormatted;
            set => SetProperty(ref _RemainingTimeFormatted, value);
        }

        public string LoggedOutTime { get; set; }

        [JsonIgnore]
        private string _deviceDisplayName;
        [JsonIgnore]
        public string DeviceDisplayName
        {
            get => _deviceDisplayName;
            set => SetProperty(ref _deviceDisplayName, value);
        }

        /// <summary>
        /// Recomputed from the current localized resource on every read.
        /// </summary>
        [JsonIgnore]
        public string LogOutIn => $"{Resources.AutoSignOutText}:";

        [JsonIgnore]
        public string IPAddress => Resources.IPAddressText;

        [JsonIgnore]
        private bool disconnected = false;

        [JsonIgnore]
        public bool Disconnected
        {
            get => disconnected;
            // Raises DisconnectedChanged on every assignment, even when the value is unchanged.
            set
            {
                disconnected = value;
                DisconnectedChanged?.Invoke(this, value);
            }
        }

        public event EventHandler<bool> DisconnectedChanged;
    }


}
