/*
 * Read-only ports for an authorization document, the identity of the removable device holding an
 * application, and the current UTC time.
 */
namespace PelteRex.Platform.Windows.Media;

public interface IWindowsAuthorizationDocumentSource { ValueTask<WindowsAuthorizationDocumentReadResult> ReadAsync(string applicationPath, CancellationToken cancellationToken); }
public interface IWindowsRemovableDeviceIdentityReader { ValueTask<WindowsRemovableDeviceIdentity> ReadForApplicationAsync(string applicationPath, CancellationToken cancellationToken); }
/// <summary>
/// Supplies the current time through a port, so callers do not read the system clock directly.
/// </summary>
public interface IWindowsAuthorizationClock { DateTimeOffset UtcNow { get; } }

public enum WindowsAuthorizationDocumentStatus { Found, Missing, Malformed }
public enum WindowsDeviceIdentityStatus { Present, Absent, Unknown }
