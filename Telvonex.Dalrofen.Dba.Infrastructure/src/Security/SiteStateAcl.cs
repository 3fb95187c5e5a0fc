using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Telvonex.Dalrofen.Dba.Infrastructure.Security;

/// <summary>
/// Restricts the site state directory (credential store, overlay, profiles) to the local
/// Administrators group and the SYSTEM account.
/// </summary>
public static class SiteStateAcl
{
    /// <summary>
    /// Creates <paramref name="directory"/> if needed and, on Windows, replaces its ACL with full
    /// control for Administrators and SYSTEM only (inheritance from the parent removed). Returns
    /// false when the ACL could not be set, or on a system without Windows ACLs.
    /// </summary>
    public static bool EnsureHardenedDirectory(string directory)
    {
        try
        {
            Directory.CreateDirectory(directory);
            return OperatingSystem.IsWindows() && Harden(directory);
        }
        catch
        {
            return false;
        }
    }

    [SupportedOSPlatform("windows")]
    private static bool Harden(string directory)
    {
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        const InheritanceFlags inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        foreach (var sid in new[] { WellKnownSidType.BuiltinAdministratorsSid, WellKnownSidType.LocalSystemSid })
        {
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null),
                FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
        }
        new DirectoryInfo(directory).SetAccessControl(security);
        return true;
    }
}
