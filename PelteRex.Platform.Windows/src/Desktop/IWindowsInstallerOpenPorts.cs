namespace PelteRex.Platform.Windows.Desktop;

/// <summary>Native publisher/signature verification abstraction; implementation must fail closed when unavailable.</summary>
public interface IWindowsFileTrustVerifier { InstallerTrustResult VerifyPublisher(string path, string expectedPublisher); }
/// <summary>Installer process-start abstraction that receives only an exact validated path.</summary>
public interface IWindowsProcessLauncher { ProcessOpenResult OpenExactPath(string path); }
/// <summary>Existing platform uninstall registry port; implementations return only read-only status/evidence.</summary>
public interface IWindowsUninstallRegistry { WindowsUninstallSnapshot ReadInstalledApplications(); }

/// <summary>
/// Unknown is the zero value, so an unset lookup reports Unknown rather than Found.
/// </summary>
public enum InstalledApplicationStatus { Unknown, Found, Ambiguous }
/// <summary>
/// Blocked is the zero value, so a default status reads as blocked.
/// </summary>
public enum InstallerOpenStatus { Blocked, Opened }
public enum InstallerTrustStatus { Trusted, UnsupportedFormat, InvalidOrUntrustedSignature, PublisherMismatch, VerificationUnavailable }
