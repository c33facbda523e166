using PelteRex.Platform.Windows.Desktop;
using System.Runtime.Versioning;

namespace PelteRex.Platform.Windows.Desktop;

/// <summary>
/// Describes a non-blocking process launch result with a Chinese message.
/// </summary>
public sealed record ProcessOpenResult(bool Started, string ChineseMessage);
