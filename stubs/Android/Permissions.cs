// Stand-in for Plugin.Permissions and Plugin.CurrentActivity: a permission request is put before
// the person at the device (Allow/Deny); answers are kept in the device's data folder.
using System.Collections.Generic;
using System.Threading.Tasks;
using StandIns;

namespace Plugin.Permissions.Abstractions
{
    public enum Permission { Unknown, Storage, Location, Camera }
    public enum PermissionStatus { Denied, Disabled, Granted, Restricted, Unknown }
}

namespace Plugin.Permissions
{
    using Plugin.Permissions.Abstractions;

    /// <summary>A request waiting for the person's answer.</summary>
    public class PermissionRequest
    {
        public Permission[] Permissions;
        internal TaskCompletionSource<Dictionary<Permission, PermissionStatus>> Result;

        public void Answer(bool allow) => CrossPermissions.Current.Answer(this, allow);
    }

    public class PermissionsImplementation
    {
        const string File = "permissions.json";

        public static PermissionsImplementation Current { get; } = new PermissionsImplementation();

        public PermissionRequest Open { get; private set; }

        PermissionStatus Status(Permission permission) =>
            Phone.Load<PermissionStatus>(File).TryGetValue(permission.ToString(), out var status) ? status : PermissionStatus.Unknown;

        public Task<PermissionStatus> CheckPermissionStatusAsync(Permission permission) => Task.FromResult(Status(permission));

        /// <summary>Android asks for a rationale once the person has denied the permission.</summary>
        public Task<bool> ShouldShowRequestPermissionRationaleAsync(Permission permission) => Task.FromResult(Status(permission) == PermissionStatus.Denied);

        public Task<Dictionary<Permission, PermissionStatus>> RequestPermissionsAsync(params Permission[] permissions)
        {
            Open = new PermissionRequest { Permissions = permissions, Result = new TaskCompletionSource<Dictionary<Permission, PermissionStatus>>() };
            Phone.RaiseChanged();
            return Open.Result.Task;
        }

        internal void Answer(PermissionRequest request, bool allow)
        {
            var stored = Phone.Load<PermissionStatus>(File);
            var result = new Dictionary<Permission, PermissionStatus>();
            foreach (var permission in request.Permissions)
                stored[permission.ToString()] = result[permission] = allow ? PermissionStatus.Granted : PermissionStatus.Denied;
            Phone.Save(File, stored);
            Open = null;
            request.Result.TrySetResult(result);
        }

        /// <summary>
        /// The body is empty in this stub: in Plugin.Permissions this call hands the system's
        /// answer to the waiting request, whereas here a request completes only through Answer,
        /// when the person at the device replies.
        /// </summary>
        public void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults) { }
    }

    public static class CrossPermissions
    {
        public static PermissionsImplementation Current => PermissionsImplementation.Current;
    }
}

namespace Plugin.CurrentActivity
{
    public class CurrentActivityImplementation
    {
        public Android.App.Activity Activity { get; set; }
    }

    public static class CrossCurrentActivity
    {
        public static CurrentActivityImplementation Current { get; } = new CurrentActivityImplementation();
    }
}
