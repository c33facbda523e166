namespace PelteRex.Core.Config;

/// <summary>
/// One candidate config file the device currently has on disk (or did at restore-point time).
/// The adapter's <see cref="INativeConfigAdapter.Binding"/> resolves which one(s) actually own the
/// requested field path on a given device.
/// </summary>
public sealed record ConfigTargetFile(
    string Path,
    bool ExistedBefore,
    string? BaselineSha256,
    ConfigScope Scope)
{
    /// <summary>Whether the file existed when the restore point was created — used by rollback to delete a file that did not exist originally.</summary>
    public bool BaselineAbsent => !ExistedBefore;
}
