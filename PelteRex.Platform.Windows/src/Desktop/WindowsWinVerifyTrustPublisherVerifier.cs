/*
 * Checks that an EXE or MSI has a valid Authenticode signature and that the signer's simple name
 * equals the expected publisher. The file path is marshalled into unmanaged WinTrust structures
 * and passed to WinVerifyTrust with no UI and revocation checking. Only a zero result leads to
 * reading the signing certificate. Every outcome is returned as a status; expected failures are
 * reported as VerificationUnavailable instead of being thrown.
 */
using System.Runtime.InteropServices; using System.Security.Cryptography.X509Certificates;

namespace PelteRex.Platform.Windows.Desktop;

/// <summary>Verifies Authenticode with native WinTrust and exact certificate publisher comparison before open.</summary>
public sealed class WindowsWinVerifyTrustPublisherVerifier : IWindowsFileTrustVerifier
{
    /// <summary>
    /// The action identifier passed to WinVerifyTrust. It is copied into a local at each call
    /// because the call takes it by ref.
    /// </summary>
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(nint hwnd, ref Guid actionId, nint winTrustData);

    public InstallerTrustResult VerifyPublisher(string path, string expectedPublisher)
    {
        // Runs before the native call, so non-Windows systems block instead of failing to load
        // wintrust.dll.
        if (!OperatingSystem.IsWindows()) return Unavailable("当前系统不是 Windows，WinVerifyTrust 不可用，阻断打开。");
        var extension = Path.GetExtension(path);
        // Repeats the extension rule, so the verifier still enforces it when used on its own.
        if (!string.Equals(extension, ".exe", StringComparison.OrdinalIgnoreCase) && !string.Equals(extension, ".msi", StringComparison.OrdinalIgnoreCase))
            return new InstallerTrustResult(InstallerTrustStatus.UnsupportedFormat, null, "WinVerifyTrust 适配器仅接受 EXE/MSI。");
        try
        {
            using var data = new WinTrustData(path);
            var action = GenericVerifyV2;
            // The -1 window handle, together with dwUIChoice 2, keeps the check from showing any
            // UI.
            var result = WinVerifyTrust(new nint(-1), ref action, data.Pointer);
            // Any nonzero result blocks, and the code is reported as eight hex digits, for example
            // 0x800B0100.
            if (result != 0) return new InstallerTrustResult(InstallerTrustStatus.InvalidOrUntrustedSignature, null, $"WinVerifyTrust 未通过（0x{result:X8}），阻断打开。");
            // Runs only after WinVerifyTrust has returned zero for this file.
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            var subject = cert.Subject;
            // Takes the simple name from the subject, not the issuer, and the match ignores case.
            // The full subject is kept so it can be reported when the simple name is empty.
            var simpleName = cert.GetNameInfo(X509NameType.SimpleName, false);
            // Exact comparison only; no CN-containing, substring, or fuzzy publisher match is performed.
            return string.Equals(simpleName, expectedPublisher, StringComparison.OrdinalIgnoreCase)
                ? new InstallerTrustResult(InstallerTrustStatus.Trusted, simpleName, "WinVerifyTrust 与发布者精确匹配检查均通过。")
                : new InstallerTrustResult(InstallerTrustStatus.PublisherMismatch, simpleName.Length == 0 ? subject : simpleName, "签名有效但证书发布者与期望值不精确匹配，阻断打开。");
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            return Unavailable("无法完成内置签名验证，按失败关闭：" + ex.Message);
        }
    }
    private static InstallerTrustResult Unavailable(string message) => new(InstallerTrustStatus.VerificationUnavailable, null, message);
    /// <summary>
    /// The field order must match the native structures, because StructureToPtr copies them as laid
    /// out; cbStruct carries the marshalled size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct NativeFileInfo { public uint cbStruct; public nint pcwszFilePath; public nint hFile; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct NativeTrustData { public uint cbStruct; public nint pPolicyCallbackData; public nint pSIPClientData; public uint dwUIChoice; public uint fdwRevocationChecks; public uint dwUnionChoice; public nint pFile; public uint dwStateAction; public nint hWVTStateData; public nint pwszURLReference; public uint dwProvFlags; public uint dwUIContext; public nint pSignatureSettings; }
    private sealed class WinTrustData : IDisposable
    {
        /// <summary>
        /// Owns three CoTaskMem blocks: the path string, the file-info struct and the trust-data
        /// struct that points to it.
        /// </summary>
        private nint _file, _filePath; public nint Pointer { get; }
        public WinTrustData(string path)
        {
            var file = new NativeFileInfo { cbStruct = (uint)Marshal.SizeOf<NativeFileInfo>(), pcwszFilePath = Marshal.StringToCoTaskMemUni(path) };
            _file = Marshal.AllocCoTaskMem(Marshal.SizeOf<NativeFileInfo>()); Marshal.StructureToPtr(file, _file, false); _filePath = file.pcwszFilePath;
            // Revocation is checked for the whole chain except the root, so a revoked signing
            // certificate fails. dwStateAction 0 keeps no state, so no close call is needed.
            var data = new NativeTrustData { cbStruct = (uint)Marshal.SizeOf<NativeTrustData>(), dwUIChoice = 2 /*NoUI*/, fdwRevocationChecks = 1 /*WHOLECHAIN*/, dwUnionChoice = 1 /*FILE*/, pFile = _file, dwStateAction = 0, dwProvFlags = 0x00000080 /* REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT */, dwUIContext = 0 };
            Pointer = Marshal.AllocCoTaskMem(Marshal.SizeOf<NativeTrustData>()); Marshal.StructureToPtr(data, Pointer, false);
        }
        /// <summary>
        /// Frees all three blocks at once; the trust data points into the other two, so none may be
        /// freed while a call is in progress.
        /// </summary>
        public void Dispose() { Marshal.FreeCoTaskMem(_filePath); Marshal.FreeCoTaskMem(_file); Marshal.FreeCoTaskMem(Pointer); }
    }
}
