using System.Globalization;
using System.Security.Cryptography;
using PelteRex.Core.Download;
using PelteRex.Core.Media;
using PelteRex.Core.Transactions;

namespace PelteRex.Platform.Windows.Media;

/// <summary>
/// 官方授权 U 盘探测：读取授权文档、应用所在可移动设备身份与时钟，逐项核对后映射为介质身份结论。
/// 任何一项无法确认都不会确认原盘；未部署信任锚（默认值）时永远不确认。从不抛出。
/// </summary>
public sealed class WindowsAuthorizationMediaProbe : IAuthorizationMediaProbe
{
    private readonly string _applicationPath;
    private readonly IWindowsAuthorizationDocumentSource _documents;
    private readonly IWindowsRemovableDeviceIdentityReader _devices;
    private readonly IWindowsAuthorizationClock _clock;
    private readonly ReadOnlyMemory<byte> _trustAnchor;
    private readonly string _productId;

    /// <summary>
    /// trustAnchor is the merchant's ECDSA P-256 public key as SubjectPublicKeyInfo bytes; an empty
    /// anchor means none is deployed.
    /// </summary>
    public WindowsAuthorizationMediaProbe(
        string applicationPath,
        IWindowsAuthorizationDocumentSource documentSource,
        IWindowsRemovableDeviceIdentityReader deviceReader,
        IWindowsAuthorizationClock clock,
        ReadOnlyMemory<byte> trustAnchor,
        string productId)
    {
        _applicationPath = applicationPath ?? string.Empty;
        _documents = documentSource ?? throw new ArgumentNullException(nameof(documentSource));
        _devices = deviceReader ?? throw new ArgumentNullException(nameof(deviceReader));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _trustAnchor = trustAnchor;
        _productId = productId ?? string.Empty;
    }

    /// <summary>The probe the program runs: file document, this machine's device query, system clock.</summary>
    public static WindowsAuthorizationMediaProbe CreateProductionDefault(string applicationPath, ReadOnlyMemory<byte> trustAnchor, string productId) =>
        new(applicationPath, new FileWindowsAuthorizationDocumentSource(), new WindowsRemovableDeviceIdentityReader(), new SystemWindowsAuthorizationClock(), trustAnchor, productId);

    public async Task<MediaIdentityResult> ProbeAsync(CancellationToken cancellationToken = default)
    {
        var observed = DateTimeOffset.UtcNow;
        try
        {
            observed = _clock.UtcNow;
            var read = await _documents.ReadAsync(_applicationPath, cancellationToken).ConfigureAwait(false);
            var device = await _devices.ReadForApplicationAsync(_applicationPath, cancellationToken).ConfigureAwait(false);
            return Decide(read, device, observed);
        }
        catch (Exception)
        {
            // Cancellation and any failure of a source leave the identity unconfirmed.
            return Result(MediaIdentityOutcome.Ambiguous, ["PROBE_FAILED"], observed);
        }
    }

    /// <summary>
    /// Every check runs and every failure is named in the evidence. Only a clean pass confirms the
    /// original. A missing device reads Absent. A document proven authentic (anchor, signature,
    /// product, validity) that names another device, or sits on a non-removable or non-USB or system
    /// disk, marks a copy. Anything else stays Ambiguous.
    /// </summary>
    private MediaIdentityResult Decide(WindowsAuthorizationDocumentReadResult read, WindowsRemovableDeviceIdentity? device, DateTimeOffset now)
    {
        var failures = new List<string>();
        var authentic = false;
        if (_trustAnchor.IsEmpty) failures.Add("NO_TRUST_ANCHOR");

        var document = read?.Document;
        if (read is null || read.Status != WindowsAuthorizationDocumentStatus.Found || document is null)
        {
            failures.Add(read?.ReasonCode is { Length: > 0 } code ? code : "AUTH_DOCUMENT_MISSING");
        }
        else
        {
            var fieldsValid = true;
            if (document.Version != WindowsAuthorizationDocumentCodec.SupportedVersion) { failures.Add("AUTH_VERSION_UNSUPPORTED"); fieldsValid = false; }
            if (!string.Equals(document.ProductId, _productId, StringComparison.Ordinal) || _productId.Length == 0) { failures.Add("AUTH_PRODUCT_MISMATCH"); fieldsValid = false; }
            if (!ReleaseManifestParser.IsSha256Hex(document.DeviceSerialSha256)) { failures.Add("AUTH_DEVICE_HASH_INVALID"); fieldsValid = false; }
            if (document.ExpiresUtc <= document.NotBeforeUtc) { failures.Add("AUTH_VALIDITY_INVALID"); fieldsValid = false; }
            else if (now < document.NotBeforeUtc) { failures.Add("AUTH_NOT_YET_VALID"); fieldsValid = false; }
            else if (now >= document.ExpiresUtc) { failures.Add("AUTH_EXPIRED"); fieldsValid = false; }
            var signed = !_trustAnchor.IsEmpty && VerifySignature(document);
            if (!_trustAnchor.IsEmpty && !signed) failures.Add("AUTH_SIGNATURE_INVALID");
            authentic = signed && fieldsValid;

            var documentPath = TryNormalize(document.ApplicationRelativePath);
            if (documentPath is null) failures.Add("AUTH_APPLICATION_PATH_INVALID");
            else if (device is { Status: WindowsDeviceIdentityStatus.Present }
                     && !string.Equals(documentPath, TryNormalize(device.ApplicationRelativePath), StringComparison.OrdinalIgnoreCase))
            {
                failures.Add("AUTH_APPLICATION_PATH_MISMATCH");
            }
        }

        var copyEvidence = false;
        if (device is null || device.Status == WindowsDeviceIdentityStatus.Unknown)
        {
            failures.Add(device?.ReasonCode is { Length: > 0 } reason ? reason : "DEVICE_UNKNOWN");
        }
        else if (device.Status == WindowsDeviceIdentityStatus.Absent)
        {
            failures.Add("DEVICE_ABSENT");
        }
        else
        {
            if (!device.IsUsb || !device.IsRemovable || device.IsSystemDisk) { failures.Add("DEVICE_NOT_REMOVABLE_USB"); copyEvidence = true; }
            if (string.IsNullOrWhiteSpace(device.HardwareSerial)) failures.Add("DEVICE_SERIAL_UNAVAILABLE");
            else if (document is not null && ReleaseManifestParser.IsSha256Hex(document.DeviceSerialSha256)
                     && !string.Equals(RecoveryMaterialStore.Sha256OfText(device.HardwareSerial), document.DeviceSerialSha256, StringComparison.OrdinalIgnoreCase))
            {
                failures.Add("DEVICE_SERIAL_MISMATCH");
                copyEvidence = true;
            }
        }

        if (failures.Count == 0) return Result(MediaIdentityOutcome.ConfirmedOriginal, ["VERIFIED"], now);
        if (device?.Status == WindowsDeviceIdentityStatus.Absent) return Result(MediaIdentityOutcome.Absent, failures, now);
        if (authentic && copyEvidence) return Result(MediaIdentityOutcome.UnauthorizedCopyHashMismatch, failures, now);
        return Result(MediaIdentityOutcome.Ambiguous, failures, now);
    }

    private bool VerifySignature(WindowsAuthorizationDocument document)
    {
        try
        {
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(_trustAnchor.Span, out var consumed);
            // Trailing bytes after the key make the anchor invalid.
            if (consumed != _trustAnchor.Length || string.IsNullOrEmpty(document.SignatureBase64)) return false;
            return key.VerifyData(WindowsAuthorizationDocumentCodec.SigningBytes(document), Convert.FromBase64String(document.SignatureBase64), HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException)
        {
            return false;
        }
    }

    private static MediaIdentityResult Result(MediaIdentityOutcome outcome, IReadOnlyList<string> codes, DateTimeOffset now)
    {
        var message = outcome switch
        {
            MediaIdentityOutcome.ConfirmedOriginal => "已确认原授权 U 盘：授权文档签名、产品、有效期与设备序列号均核对通过。",
            MediaIdentityOutcome.Absent => "未检测到原授权 U 盘：请插入随产品交付的原授权 U 盘。",
            MediaIdentityOutcome.UnauthorizedCopyHashMismatch => "授权文档属于另一只 U 盘，或当前介质不是可移动 USB 盘：判定为复制件。",
            _ => "无法确认原授权 U 盘身份：授权文档、信任锚或设备信息不完整。",
        };
        return new MediaIdentityResult(outcome, "WINDOWS_MEDIA_PROBE:" + string.Join(',', codes), message,
            now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
    }

    private static string? TryNormalize(string? path)
    {
        try { return path is null ? null : WindowsAuthorizationDocumentCodec.NormalizeRelativePath(path); }
        catch (ArgumentException) { return null; }
    }

}
