/*
 * Decides whether a downloaded file may be treated as an official release by checking it against a
 * signed release manifest instead of trusting the download plan alone. VerifyAsync wraps the
 * synchronous Verify, which runs a fixed sequence of checks. It first checks the plan's trust
 * basis and expected hash, then loads the frozen manifest for the plan's catalog revision and
 * parses it. Next it finds the key in the publisher trust store and verifies the signature over a
 * canonical payload. It then binds the revision and publisher, looks up the entry, and finally
 * reads the file again to check its hash and length. The first failing check returns its own
 * IntegrityVerdict, so only a file that passes every step reaches Verified.
 */
using PelteRex.Core.Transactions;

namespace PelteRex.Core.Download;

/// <summary>
/// <see cref="DownloadCoordinator"/> 的生产完整性闸门：用官方发布清单独立核对文件。
///
/// <para><b>判断顺序</b>：先看下载计划自己的信任依据；计划声明的不是官方发布清单时，
/// 本机哈希一致只能证明字节一致，证不出来源，按「无法核实」处理而不是「已验证」。
/// 计划声明了清单，但无法解析或验证、文件与清单对不上时，一律按失败处理。</para>
///
/// <para><b>信任顺序</b>：清单必须是 <b>先验签、再解读</b>。任何跳过签名、跳过发布者或跳过
/// 目录修订核对的实现都会被判成对发行物的完全掌控：攻击者自己签一份哈希与恶意文件一致的
/// 清单，下载协调器就会把这份文件当作「官方」放行。</para>
/// </summary>
public sealed class ReleaseManifestIntegrityVerifier : IFileIntegrityVerifier
{
    /// <summary>
    /// Supplies raw signed manifest text keyed by catalog revision; a blank result means no
    /// manifest was frozen for that revision.
    /// </summary>
    private readonly IReleaseManifestSource _manifests;
    private readonly PublisherTrustStore _trustStore;
    private readonly IFileOperations _files;

    public ReleaseManifestIntegrityVerifier(
        IReleaseManifestSource manifests,
        PublisherTrustStore trustStore,
        IFileOperations? files = null)
    {
        ArgumentNullException.ThrowIfNull(manifests);
        ArgumentNullException.ThrowIfNull(trustStore);

        _manifests = manifests;
        _trustStore = trustStore;
        // File access is injectable so tests can substitute it; a null argument falls back to
        // RealFileOperations.Instance.
        _files = files ?? RealFileOperations.Instance;
    }

    /// <summary>
    /// All work is synchronous, so the result is wrapped with Task.FromResult, and the argument
    /// checks throw directly from the call instead of faulting the returned task.
    /// </summary>
    public Task<IntegrityVerdict> VerifyAsync(string path, DownloadPlan plan, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // 闸门本身保持纯文件核对，不回头查目录：计划是否来自真实目录条目由协调器的调用方保证。
        return Task.FromResult(Verify(path, plan, cancellationToken));
    }

    private IntegrityVerdict Verify(string path, DownloadPlan plan, CancellationToken cancellationToken)
    {
        // The token is checked only here, before any work; the later steps in this method,
        // including the file read, do not observe it.
        cancellationToken.ThrowIfCancellationRequested();

        // Any other trust basis yields NotChecked, a kind separate from the failure kinds, and the
        // message echoes the plan's own trust text.
        if (plan.Trust.Kind != TrustBasisKind.OfficialReleaseManifest)
        {
            return new IntegrityVerdict(
                IntegrityVerdictKind.NotChecked,
                "本校验器只核对官方发布清单，而该计划声明的信任依据是「" + plan.Trust.ChineseText + "」：" +
                "无法用本机能力核实该依据，按未核实处理，不自动执行。");
        }

        // A malformed expected hash is reported before the manifest is even fetched, since the
        // later comparison against the plan hash could never succeed.
        if (!ReleaseManifestParser.IsSha256Hex(plan.ExpectedSha256))
        {
            return new IntegrityVerdict(
                IntegrityVerdictKind.HashMismatch,
                "下载计划里的期望哈希不是 64 位十六进制：计划本身不合法，已按失败处理。");
        }

        // The revision used as a lookup key is not relied on by itself: after the signature is
        // verified, the revision written inside the signed manifest is compared with the plan
        // again.
        var rawManifest = _manifests.TryGetSignedManifest(plan.CatalogRevision);
        if (string.IsNullOrWhiteSpace(rawManifest))
        {
            return new IntegrityVerdict(
                IntegrityVerdictKind.NotImplementedBlocked,
                "没有为目录修订 " + plan.CatalogRevision + " 冻结官方发布清单：" +
                "本机哈希一致只能证明字节一致，不能证明来自官方，因此不做真实签名校验。");
        }

        // Every parse failure, including unknown JSON fields or duplicate entry ids, maps to
        // SignatureUntrusted with the parser's reason appended.
        var parsed = ReleaseManifestParser.Parse(rawManifest);
        if (!parsed.Ok)
        {
            return new IntegrityVerdict(
                IntegrityVerdictKind.SignatureUntrusted,
                "官方发布清单无法解析：" + parsed.Error + "。已按失败处理。");
        }

        // A successful parse has already rejected a missing manifest body or signature block, so
        // these dereferences need no further null checks.
        var envelope = parsed.Envelope!;
        var manifest = envelope.Manifest;
        var signature = envelope.Signature;

        // Only keys already present in the trust store count; the manifest's keyId only selects
        // which stored key is used.
        var key = _trustStore.Find(signature.KeyId);
        if (key is null)
        {
            return new IntegrityVerdict(
                IntegrityVerdictKind.SignatureUntrusted,
                $"签名密钥 {signature.KeyId} 不在已冻结的发布者信任列表中（当前信任列表 {_trustStore.Count} 项）：" +
                "无法确认清单来自官方，已按失败处理。");
        }

        // The signature routine switches on the stored key's algorithm, so this exact ordinal
        // match keeps the manifest's declared algorithm consistent with how the key is actually
        // used.
        if (!string.Equals(signature.Algorithm, key.Algorithm, StringComparison.Ordinal))
        {
            return new IntegrityVerdict(
                IntegrityVerdictKind.SignatureUntrusted,
                $"清单声明的签名算法 {signature.Algorithm} 与信任库里密钥 {key.KeyId} 的算法 {key.Algorithm} 不一致：" +
                "已按失败处理。");
        }

        byte[] sig;
        try
        {
            sig = Convert.FromBase64String(signature.ValueBase64);
        }
        catch (FormatException)
        {
            return new IntegrityVerdict(
                IntegrityVerdictKind.SignatureUntrusted,
                "签名值不是合法 Base64：清单已损坏，按失败处理。");
        }

        // 签名核对必须先于一切字段解读：签名未过之前，发布清单里任何值都不可信，
        // 包括它自称的发布者与目录修订。
        byte[] payload;
        // The payload is rebuilt from the parsed fields plus the schema version; encoding and
        // argument errors become SignatureUntrusted instead of escaping as exceptions.
        try
        {
            payload = ReleaseManifestCanonicalizer.BuildPayload(manifest, envelope.SchemaVersion);
        }
        catch (Exception ex) when (ex is System.Text.EncoderFallbackException or ArgumentException)
        {
            return new IntegrityVerdict(
                IntegrityVerdictKind.SignatureUntrusted,
                "清单字段含无法编码的字符（" + ex.GetType().Name + "）：无法构造确定性签名载荷，已按失败处理。");
        }

        if (!ReleaseManifestParser.TryVerifySignature(key, payload, sig, out var verifyError))
        {
            // A false result with no error means the key imported correctly but the bytes did not
            // match, so a generic reason is substituted.
            var reason = verifyError ?? "签名与清单内容不匹配";
            return new IntegrityVerdict(
                IntegrityVerdictKind.SignatureUntrusted,
                "官方发布清单签名验证失败（" + reason + "）：清单可能被篡改，已按失败处理。");
        }

        if (!string.Equals(manifest.CatalogRevision, plan.CatalogRevision, StringComparison.Ordinal))
        {
            return new IntegrityVerdict(
                IntegrityVerdictKind.SignatureUntrusted,
                $"清单绑定的目录修订 {manifest.CatalogRevision} 与计划的 {plan.CatalogRevision} 不一致：" +
                "不接受跨修订的清单，已按失败处理。");
        }

        // The expected publisher comes from the trust-store key, not from the manifest, so one
        // publisher's valid key cannot vouch for a manifest that names another publisher.
        if (!string.Equals(manifest.Publisher, key.Publisher, StringComparison.Ordinal))
        {
            return new IntegrityVerdict(
                IntegrityVerdictKind.SignatureUntrusted,
                $"清单发布者「{manifest.Publisher}」与签名密钥归属的发布者「{key.Publisher}」不一致：已按失败处理。");
        }

        // The parser rejects duplicate entry ids, so at most one entry can match, and the ordinal
        // comparison keeps ids that differ only in case apart.
        var entry = manifest.Entries.FirstOrDefault(e =>
            string.Equals(e.EntryId, plan.EntryId, StringComparison.Ordinal));
        if (entry is null)
        {
            return new IntegrityVerdict(
                IntegrityVerdictKind.ManifestEntryMissing,
                $"官方发布清单（{manifest.ManifestId}）未覆盖条目 {plan.EntryId}：" +
                "没有可信依据可核对，已按失败处理。",
                PublisherName: manifest.Publisher);
        }

        // Version and architecture must match exactly; a mismatch reports IdentityChanged, the
        // same kind used when the file has vanished.
        if (!string.Equals(entry.Version, plan.Version, StringComparison.Ordinal) ||
            !string.Equals(entry.Architecture, plan.Architecture, StringComparison.Ordinal))
        {
            return new IntegrityVerdict(
                IntegrityVerdictKind.IdentityChanged,
                $"清单条目 {entry.EntryId} 的版本/架构（{entry.Version} / {entry.Architecture}）" +
                $"与计划（{plan.Version} / {plan.Architecture}）不一致：已按失败处理。",
                PublisherName: manifest.Publisher);
        }

        // 文件可能在下载之后就被换掉了：再读一次，逐字节核对哈希与长度，哈希和计划哈希也要一致。
        if (!_files.FileExists(path))
        {
            return new IntegrityVerdict(
                IntegrityVerdictKind.IdentityChanged,
                "文件已不存在：无法核对哈希与来源，已按失败处理。",
                PublisherName: manifest.Publisher);
        }

        // The whole file is read into memory and hashed once. The hex comparisons ignore case, so
        // uppercase and lowercase hash spellings in the manifest or plan are treated as equal.
        var actual = _files.ReadAllBytes(path);
        var actualHash = DownloadCoordinator.ComputeSha256(actual);

        if (!string.Equals(actualHash, entry.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            return new IntegrityVerdict(
                IntegrityVerdictKind.HashMismatch,
                $"文件哈希与官方发布清单不符（清单 {Short(entry.Sha256)}…，实际 {Short(actualHash)}…）：已按失败处理。",
                actualHash, manifest.Publisher);
        }

        if (!string.Equals(actualHash, plan.ExpectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            return new IntegrityVerdict(
                IntegrityVerdictKind.HashMismatch,
                $"文件哈希与下载计划不一致（计划 {Short(plan.ExpectedSha256)}…，实际 {Short(actualHash)}…）：已按失败处理。",
                actualHash, manifest.Publisher);
        }

        // Length is checked only after both hash checks pass, and a length mismatch still reports
        // HashMismatch; a zero-byte entry is allowed because the parser rejects only negative
        // sizes.
        if (actual.LongLength != entry.SizeBytes)
        {
            return new IntegrityVerdict(
                IntegrityVerdictKind.HashMismatch,
                $"文件长度与官方发布清单不符（清单 {entry.SizeBytes} 字节，实际 {actual.LongLength} 字节）：已按失败处理。",
                actualHash, manifest.Publisher);
        }

        return new IntegrityVerdict(
            IntegrityVerdictKind.Verified,
            $"已核对官方发布清单（{manifest.ManifestId}，发布者 {manifest.Publisher}，" +
            $"签发日 {manifest.IssuedDate}）：签名有效且哈希与清单一致。" +
            "注意：本机哈希一致只证明字节一致，来源可信度来自清单签名。",
            actualHash, manifest.Publisher);
    }

    /// <summary>
    /// Shortens a value for messages: a 64-digit hash shows only its first 12 digits, a 5-character
    /// string is shown whole, and null or empty shows a placeholder.
    /// </summary>
    private static string Short(string? value) =>
        string.IsNullOrEmpty(value) ? "（空）" : value[..Math.Min(12, value.Length)];
}
