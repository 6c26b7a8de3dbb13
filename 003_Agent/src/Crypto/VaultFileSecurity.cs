using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Agent.Crypto;

/// <summary>
/// Closes one vault path to its owner: 0700 for a directory and 0600 for a file outside Windows; on
/// Windows a protected DACL (no inherited entries) granting SYSTEM and Administrators full
/// control, LOCAL SERVICE modify and this process's account full control — the same grants the
/// icacls remedy of <see cref="VaultFileGuard"/> gives.
/// </summary>
public static class VaultFileSecurity
{
    public static VaultRestriction Restrict(FileSystemInfo path)
    {
        try
        {
            if (OperatingSystem.IsWindows())
                RestrictAcl(path);
            else
                File.SetUnixFileMode(path.FullName, path is DirectoryInfo
                    ? UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                    : UnixFileMode.UserRead | UnixFileMode.UserWrite);
            return VaultRestriction.Restricted;
        }
        // Missing rights over the path (or over its DACL) leave it as it was; the caller reports it.
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or PrivilegeNotHeldException)
        {
            return VaultRestriction.CouldNotRestrict;
        }
    }

    [SupportedOSPlatform("windows")]
    private static void RestrictAcl(FileSystemInfo path)
    {
        // A directory passes its grants down to the files created in it afterwards.
        var inheritance = path is DirectoryInfo
            ? InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit
            : InheritanceFlags.None;
        FileSystemSecurity acl = path is DirectoryInfo ? new DirectorySecurity() : new FileSecurity();
        acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var (sid, rights) in new[]
                 {
                     (new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), FileSystemRights.FullControl),
                     (new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), FileSystemRights.FullControl),
                     (new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null), FileSystemRights.Modify),
                     (WindowsIdentity.GetCurrent().User!, FileSystemRights.FullControl),
                 })
        {
            acl.AddAccessRule(new FileSystemAccessRule(sid, rights, inheritance, PropagationFlags.None, AccessControlType.Allow));
        }

        if (path is DirectoryInfo directory)
            directory.SetAccessControl((DirectorySecurity)acl);
        else
            ((FileInfo)path).SetAccessControl((FileSecurity)acl);
    }
}
