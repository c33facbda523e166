namespace PelteRex.Platform.Windows.Media;

/// <summary>可移动设备身份的最小摘要。</summary>
public sealed record WindowsRemovableDeviceIdentity(
    WindowsDeviceIdentityStatus Status,
    string? HardwareSerial,
    bool IsUsb,
    bool IsRemovable,
    bool IsSystemDisk,
    string ApplicationRelativePath,
    string ReasonCode);
