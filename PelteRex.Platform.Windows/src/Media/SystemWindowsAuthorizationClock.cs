/*
 * Supplies the authorization clock from the system's current UTC time.
 */
namespace PelteRex.Platform.Windows.Media;

public sealed class SystemWindowsAuthorizationClock : IWindowsAuthorizationClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
