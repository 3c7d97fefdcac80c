// Stand-in for the Plugin.Permissions package (runtime permission prompts).
// Holds only the members the app calls: location is granted.
using System.Collections.Generic;
using System.Threading.Tasks;
using Plugin.Permissions.Abstractions;

namespace Plugin.Permissions.Abstractions
{
    public enum Permission { Unknown, Location }

    public enum PermissionStatus { Denied, Disabled, Granted, Restricted, Unknown }
}

namespace Plugin.Permissions
{
    public class Permissions
    {
        static PermissionStatus StatusOf(Permission p)
        {
            // Location is granted without a prompt here; the real plugin asks the user and returns
            // their answer.
            return p == Permission.Location ? PermissionStatus.Granted : PermissionStatus.Unknown;
        }

        public Task<PermissionStatus> CheckPermissionStatusAsync(Permission permission)
        {
            return Task.FromResult(StatusOf(permission));
        }

        public Task<Dictionary<Permission, PermissionStatus>> RequestPermissionsAsync(params Permission[] permissions)
        {
            var result = new Dictionary<Permission, PermissionStatus>();
            foreach (var p in permissions)
                result[p] = StatusOf(p);
            return Task.FromResult(result);
        }
    }

    public static class CrossPermissions
    {
        public static Permissions Current { get; } = new Permissions();
    }
}
