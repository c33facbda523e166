using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace PelteRex.Core.Transactions;

/// <summary>
/// Files that only the current user can read: on Windows a protected (non-inherited) DACL whose
/// only entry allows the current user, owned by that user; elsewhere mode 0600.
/// </summary>
public static class WindowsPrivateFile
{
    private const UnixFileMode OwnerOnly = UnixFileMode.UserRead | UnixFileMode.UserWrite;

    /// <summary>Creates the file (it must not exist yet) with owner-only protection, writes and flushes it.</summary>
    public static void WriteNew(string path, byte[] bytes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(bytes);
        // The protection is set at creation, so the bytes are never readable by anyone else.
        using var stream = OperatingSystem.IsWindows()
            ? CreateWithOwnerOnlyAcl(path)
            : new FileStream(path, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None, UnixCreateMode = OwnerOnly });
        stream.Write(bytes);
        stream.Flush(flushToDisk: true);
    }

    /// <summary>Throws UnauthorizedAccessException unless the file is readable by the current user only.</summary>
    public static void Verify(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (OperatingSystem.IsWindows())
        {
            VerifyOwnerOnlyAcl(path);
            return;
        }
        if ((File.GetUnixFileMode(path) & ~OwnerOnly) != 0)
        {
            throw new UnauthorizedAccessException("秘密文件权限不是仅当前用户可读写（0600）。");
        }
    }

    [SupportedOSPlatform("windows")]
    private static FileStream CreateWithOwnerOnlyAcl(string path)
    {
        var user = CurrentUser();
        var security = new FileSecurity();
        security.SetOwner(user);
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.AddAccessRule(new FileSystemAccessRule(user, FileSystemRights.FullControl, AccessControlType.Allow));
        return new FileInfo(path).Create(FileMode.CreateNew, FileSystemRights.FullControl, FileShare.None, 4096, FileOptions.None, security);
    }

    [SupportedOSPlatform("windows")]
    private static void VerifyOwnerOnlyAcl(string path)
    {
        var user = CurrentUser();
        var security = new FileInfo(path).GetAccessControl(AccessControlSections.Owner | AccessControlSections.Access);
        if (!user.Equals(security.GetOwner(typeof(SecurityIdentifier))) || !security.AreAccessRulesProtected)
        {
            throw new UnauthorizedAccessException("秘密文件的所有者不是当前用户，或仍继承上级权限。");
        }
        foreach (FileSystemAccessRule rule in security.GetAccessRules(includeExplicit: true, includeInherited: true, typeof(SecurityIdentifier)))
        {
            if (rule.AccessControlType != AccessControlType.Allow || !user.Equals(rule.IdentityReference))
            {
                throw new UnauthorizedAccessException("秘密文件的访问控制列表包含当前用户以外的主体。");
            }
        }
    }

    [SupportedOSPlatform("windows")]
    private static SecurityIdentifier CurrentUser() =>
        WindowsIdentity.GetCurrent().User ?? throw new UnauthorizedAccessException("无法确定当前用户：不创建或认可秘密文件。");
}
