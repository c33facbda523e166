/*
 * Turns an operator-approved distribution catalog into a signed envelope, and later rebuilds a
 * customer release tree from that envelope plus a package directory. Signing checks the trusted
 * HTTPS origins and the catalog's review markers, then hands ECDSA signing to
 * DistributionCatalogCodec. Staging verifies the envelope against an explicit public key and
 * keyId, re-validates the catalog, and copies each release file into a hidden sibling directory
 * after matching its size and SHA-256. It then writes catalog.json and the current pointer and
 * renames the directory into place. Every public entry point converts PublisherException and a
 * fixed set of I/O, JSON and crypto exceptions into a DistributionPublishResult failure instead of
 * throwing.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelteRex.Core.Distribution;

/// <summary>
/// Holds no instance state; the only shared data are the read-only extension list and serializer
/// options, so calls can run independently as long as their paths differ.
/// </summary>
public static class DistributionPublisher
{
    public const string InstallCompletenessNote =
        "完整桌面包文件不等于离线安装完整；MSIX/许可证/依赖组合尚未进行关联、部署与首次运行验收。CompanionFiles 仅供审阅，不进入运行时发行目录。";

    private const string DeliveryScope = "CUSTOMER_DELIVERY_FILES_ONLY_NO_DEVELOPMENT_ENVIRONMENT";
    /// <summary>
    /// Package extensions a release FileName may end with; IsDesktopPackage compares them
    /// case-insensitively, so "Setup.EXE" is accepted.
    /// </summary>
    private static readonly string[] DesktopExtensions =
        [".exe", ".msi", ".msix", ".msixbundle", ".appx", ".appxbundle", ".zip"];
    /// <summary>
    /// Starts from the codec's serializer options and adds indented output.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(DistributionCatalogCodec.JsonOptions)
    {
        WriteIndented = true,
    };

    /// <summary>
    /// Signs an in-memory catalog to a new envelope file; the output path must not exist yet and
    /// its parent directory must.
    /// </summary>
    public static DistributionPublishResult SignApprovedCatalog(
        DistributionCatalog catalog,
        string privateKeyPemPath,
        string keyId,
        string outputEnvelopePath,
        IReadOnlyCollection<string> allowedOrigins)
    {
        // Validation runs before any key material is read, so a rejected catalog never causes the
        // private key file to be opened.
        try
        {
            // Returns the normalized origin list that the catalog's URLs are then checked against.
            var trustedOrigins = RequireAllowedOrigins(allowedOrigins);
            ValidateApprovedCatalog(catalog, trustedOrigins, DateTimeOffset.UtcNow);

            // SafeToken allows 1 to 80 ASCII letters, digits, '-', '.' or '_', not starting with
            // '.'; e.g. "op-key_2" passes, ".k" and "key id" fail.
            if (!SafeToken(keyId))
            {
                throw new PublisherException("KEY_ID", "keyId 必须是安全的非空标识符。");
            }

            var privateKey = RequireExistingFile(privateKeyPemPath, "私钥 PEM");
            var output = RequireNewFilePath(outputEnvelopePath, "签名目录输出");
            if (string.Equals(privateKey, output, StringComparison.OrdinalIgnoreCase))
            {
                throw new PublisherException("PATH_OVERLAP", "私钥文件与输出文件不能是同一路径。");
            }

            // The key file and every ancestor directory are checked, so a symlinked or junctioned
            // path to the key is refused.
            RejectReparsePath(privateKey, includeLeaf: true);
            // The output file does not exist yet, so the check starts from its parent directory
            // and walks up from there.
            RejectReparsePath(Path.GetDirectoryName(output), includeLeaf: true);

            using var signing = ECDsa.Create();
            // ImportFromPem reads the key from the PEM text; a malformed or non-EC key raises an
            // ArgumentException or CryptographicException that the filter below turns into
            // SIGN_FAILED.
            signing.ImportFromPem(File.ReadAllText(privateKey, Encoding.UTF8));
            var envelope = DistributionCatalogCodec.Sign(catalog, signing, keyId);
            // The envelope goes to a temporary file first and is moved onto the final name without
            // overwrite, so a concurrent file at that name makes the write fail rather than be
            // replaced.
            AtomicWriteNew(output, envelope);

            return DistributionPublishResult.Success(
                "CATALOG_SIGNED",
                "已生成操作员分发签名目录；该签名不代表上游厂商签名或 Alpha 支持。",
                output);
        }
        catch (PublisherException ex)
        {
            // Publisher errors keep their own code; the listed framework exceptions share
            // SIGN_FAILED, and any other exception type propagates to the caller.
            return DistributionPublishResult.Failure(ex.Code, ex.Message);
        }
        catch (Exception ex)
            when (ex is IOException or UnauthorizedAccessException or JsonException
                or CryptographicException or ArgumentException or NotSupportedException)
        {
            return DistributionPublishResult.Failure("SIGN_FAILED", $"签名失败：{ex.Message}");
        }
    }

    /// <summary>
    /// Reads and parses a catalog JSON file, then delegates to SignApprovedCatalog, which re-checks
    /// everything including the origins already normalized here.
    /// </summary>
    public static DistributionPublishResult SignApprovedCatalogFile(
        string catalogJsonPath,
        string privateKeyPemPath,
        string keyId,
        string outputEnvelopePath,
        IReadOnlyCollection<string> allowedOrigins)
    {
        try
        {
            var trustedOrigins = RequireAllowedOrigins(allowedOrigins);
            var catalogPath = RequireExistingFile(catalogJsonPath, "审批目录");
            RejectReparsePath(catalogPath, includeLeaf: true);
            var json = File.ReadAllText(catalogPath, Encoding.UTF8);
            // Duplicate JSON property names are refused before deserialization, because the
            // serializer would otherwise silently keep one of the values.
            DistributionCatalogCodec.RejectDuplicateProperties(json);
            var catalog = JsonSerializer.Deserialize<DistributionCatalog>(json, DistributionCatalogCodec.JsonOptions)
                ?? throw new PublisherException("CATALOG_SCHEMA", "审批目录为空或格式不完整。");
            // The nested call catches its own errors and returns a result, so this method's catch
            // blocks only cover reading and parsing.
            return SignApprovedCatalog(
                catalog,
                privateKeyPemPath,
                keyId,
                outputEnvelopePath,
                trustedOrigins);
        }
        catch (PublisherException ex)
        {
            return DistributionPublishResult.Failure(ex.Code, ex.Message);
        }
        catch (Exception ex)
            when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            return DistributionPublishResult.Failure("SIGN_FAILED", $"读取审批目录失败：{ex.Message}");
        }
    }

    /// <summary>
    /// Produces a fresh release tree at outputDirectory containing only the catalog's whitelisted
    /// packages, the exact signed envelope bytes as catalog.json, and a current pointer file.
    /// </summary>
    public static DistributionPublishResult StageReleaseTree(
        string packageDirectory,
        string signedEnvelopePath,
        string publicKeyPemPath,
        string expectedKeyId,
        string outputDirectory,
        IReadOnlyCollection<string> allowedOrigins,
        DateTimeOffset? verificationTimeUtc = null)
    {
        // Non-null while a staging directory exists that has not been committed; the finally block
        // uses it to decide whether to delete.
        string? staging = null;
        try
        {
            var trustedOrigins = RequireAllowedOrigins(allowedOrigins);
            // An explicit verificationTimeUtc lets expiry be judged at a chosen instant; otherwise
            // the current UTC time is used.
            var now = verificationTimeUtc ?? DateTimeOffset.UtcNow;
            var source = RequireExistingDirectory(packageDirectory, "安装包目录");
            var signed = RequireExistingFile(signedEnvelopePath, "签名目录");
            var publicKey = RequireExistingFile(publicKeyPemPath, "操作员公钥 PEM");
            if (!SafeToken(expectedKeyId))
            {
                throw new PublisherException("KEY_ID", "预期 keyId 必须是安全的非空标识符。");
            }

            // The output may be an existing empty directory or a new path whose parent exists; its
            // trailing separator is trimmed so overlap checks compare like with like.
            var output = RequireNewOrEmptyDirectoryPath(outputDirectory);
            // IsWithin is tested both ways, so the output may neither sit inside the package
            // directory nor contain it, and likewise for the envelope and key files.
            RejectOverlap(source, output);
            RejectOverlap(signed, output);
            RejectOverlap(publicKey, output);

            // All three independent artifacts are untrusted inputs until their envelope verifies.
            RejectReparsePath(source, includeLeaf: true);
            // RejectReparsePath throws through File.GetAttributes if a path has vanished since the
            // existence check, which ends as STAGE_FAILED.
            RejectReparsePath(signed, includeLeaf: true);
            RejectReparsePath(publicKey, includeLeaf: true);
            RejectReparsePath(Path.GetDirectoryName(output), includeLeaf: true);

            // The envelope is read once and this same string is both verified and later written as
            // catalog.json, so the published bytes are the verified ones.
            var signedJson = File.ReadAllText(signed, Encoding.UTF8);
            var catalog = ReadAndVerifyEnvelopeCatalog(
                signedJson,
                publicKey,
                expectedKeyId,
                trustedOrigins,
                now);
            // Verification passes, then the publisher's stricter per-release rules run, such as
            // requiring redistribution approval and Windows desktop packages.
            ValidateApprovedCatalog(catalog, trustedOrigins, now);

            var parent = Path.GetDirectoryName(output)!;
            // The staging directory is a dot-prefixed, GUID-named sibling of the output, so the
            // final Directory.Move is a rename within one parent.
            staging = Path.Combine(parent, ".pelterex-publish-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);

            // Files from all subdirectories are grouped by bare file name with ordinal comparison,
            // so the same name in two subfolders yields two matches.
            var sourceFiles = EnumerateRegularFiles(source)
                .GroupBy(path => Path.GetFileName(path)
                    ?? throw new IOException("无法取得安装包文件名。"), StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.Ordinal);

            // Only releases named in the catalog are copied; any other file in the package
            // directory is left out of the tree.
            foreach (var release in catalog.Releases)
            {
                // A missing file or a name found more than once both fail; e.g. "a.msi" under both
                // x64 and arm64 subfolders gives matches.Length 2 and PACKAGE_SOURCE.
                if (!sourceFiles.TryGetValue(release.FileName, out var matches) || matches.Length != 1)
                {
                    throw new PublisherException(
                        "PACKAGE_SOURCE",
                        $"安装包目录中没有且仅有一个白名单文件：{release.FileName}");
                }

                // The chosen file is rechecked for reparse points because enumeration and this
                // copy are separate steps.
                var sourcePath = matches[0];
                RejectReparsePath(sourcePath, includeLeaf: true);
                var info = new FileInfo(sourcePath);
                var sha = Sha256File(sourcePath);
                // Size is compared first; FixedEquals compares the decoded hash bytes, so upper-
                // or lower-case hex in the catalog both match the lower-case computed value.
                if (info.Length != release.SizeBytes || !FixedEquals(sha, release.Sha256))
                {
                    throw new PublisherException("PACKAGE_HASH", $"安装包大小或 SHA256 不匹配：{release.FileName}");
                }

                // The codec derives the relative output path from the release; forward slashes
                // become the platform separator before containment is checked.
                var relative = DistributionCatalogCodec.RelativePackagePath(release)
                    .Replace('/', Path.DirectorySeparatorChar);
                var destination = ResolveContainedOutput(staging, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // overwrite false makes two releases mapping to the same relative path fail
                // instead of one silently replacing the other.
                File.Copy(sourcePath, destination, overwrite: false);
                var copiedInfo = new FileInfo(destination);
                var copiedSha = Sha256File(destination);
                // Hashing the copy again catches a change between the source check and the copy,
                // or a bad write.
                if (copiedInfo.Length != release.SizeBytes || !FixedEquals(copiedSha, release.Sha256))
                {
                    throw new PublisherException("COPY_VERIFY", $"复制后校验失败：{release.FileName}");
                }
            }

            // Publish the exact bytes verified at the boundary; do not serialize a second time.
            AtomicWriteNew(Path.Combine(staging, "catalog.json"), signedJson);

            // Write the release boundary pointer last.
            AtomicWriteNew(Path.Combine(staging, "current"), "catalog.json\n");
            // Commit happens only after all packages, catalog.json and current exist in staging,
            // so a published output directory always has all of them.
            CommitNewDirectory(staging, output);
            // The staging directory has been renamed away, so clearing the variable stops the
            // finally block from trying to delete it.
            staging = null;

            return DistributionPublishResult.Success(
                "RELEASE_STAGED",
                $"已离线暂存 {catalog.Releases.Length} 个白名单安装包；current 指针最后写入。",
                output);
        }
        catch (PublisherException ex)
        {
            // FormatException is filtered here too, since hex decoding of hashes and Base64
            // handling can raise it during staging.
            return DistributionPublishResult.Failure(ex.Code, ex.Message);
        }
        catch (Exception ex)
            when (ex is IOException or UnauthorizedAccessException or JsonException
                or FormatException or CryptographicException or ArgumentException or NotSupportedException)
        {
            return DistributionPublishResult.Failure("STAGE_FAILED", $"暂存发行树失败：{ex.Message}");
        }
        finally
        {
            // Runs on every failure after the staging directory was created, removing partial
            // copies so no half-built tree is left beside the output.
            if (staging is not null)
            {
                try
                {
                    Directory.Delete(staging, recursive: true);
                }
                catch
                {
                    // Best-effort cleanup must not obscure the original fail-closed error.
                }
            }
        }
    }

    /// <summary>
    /// Checks the envelope's size, JSON shape, domain, keyId and public key, then lets the codec
    /// verify the signature and return the signed catalog.
    /// </summary>
    private static DistributionCatalog ReadAndVerifyEnvelopeCatalog(
        string envelopeJson,
        string publicKeyPemPath,
        string expectedKeyId,
        IReadOnlyCollection<string> allowedOrigins,
        DateTimeOffset verificationTimeUtc)
    {
        // Size is measured in UTF-8 bytes, not characters, so a string of multi-byte characters
        // reaches the limit sooner than its Length suggests.
        if (string.IsNullOrWhiteSpace(envelopeJson)
            || Encoding.UTF8.GetByteCount(envelopeJson) > DistributionCatalogCodec.MaximumEnvelopeBytes)
        {
            throw new PublisherException("CATALOG_SIZE", "签名目录为空或超过大小上限。");
        }

        DistributionCatalogCodec.RejectDuplicateProperties(envelopeJson);
        var envelope = JsonSerializer.Deserialize<DistributionEnvelope>(
            envelopeJson,
            DistributionCatalogCodec.JsonOptions)
            ?? throw new PublisherException("CATALOG_SCHEMA", "签名目录格式不完整。");
        // The domain must match this exact ordinal string, so an envelope from another domain
        // string is rejected before any signature work.
        if (envelope.Domain != "PELTEREX-DISTRIBUTION-V1"
            || !SafeToken(envelope.KeyId)
            || string.IsNullOrWhiteSpace(envelope.SignatureBase64))
        {
            throw new PublisherException("CATALOG_SCHEMA", "签名目录域、keyId 或签名字段无效。");
        }

        if (!string.Equals(envelope.KeyId, expectedKeyId, StringComparison.Ordinal))
        {
            throw new PublisherException("KEY_ID", "签名目录 keyId 与显式预期值不一致。");
        }

        var publicPem = File.ReadAllText(publicKeyPemPath, Encoding.UTF8);
        // A plain text search: any PEM containing a private-key label, including a file that
        // bundles public and private keys, is refused.
        if (publicPem.Contains("PRIVATE KEY", StringComparison.Ordinal))
        {
            throw new PublisherException("PUBLIC_KEY_REQUIRED", "暂存只接受操作员公钥 PEM，不能再次提供私钥。");
        }

        using var verifier = ECDsa.Create();
        verifier.ImportFromPem(publicPem);
        // The trust anchor is rebuilt from the imported key's SubjectPublicKeyInfo in Base64
        // together with the caller's origins, so the codec checks the envelope against exactly
        // what the caller supplied.
        var anchor = new DistributionTrustAnchor(
            expectedKeyId,
            Convert.ToBase64String(verifier.ExportSubjectPublicKeyInfo()),
            [.. allowedOrigins]);

        var verification = DistributionCatalogCodec.Verify(envelopeJson, [anchor], verificationTimeUtc);
        // A rejection, or an acceptance that carries no catalog, both raise the codec's own code
        // and message.
        if (!verification.Accepted || verification.Catalog is null)
        {
            throw new PublisherException(verification.Code, verification.ChineseMessage);
        }

        return verification.Catalog;
    }

    private static string[] RequireAllowedOrigins(IReadOnlyCollection<string> allowedOrigins)
    {
        if (allowedOrigins is null || allowedOrigins.Count == 0)
        {
            throw new PublisherException(
                "TRUSTED_ORIGINS_REQUIRED",
                "必须显式提供独立可信的 HTTPS 来源策略（--allowed-origin）；不能从目录推断信任。");
        }

        var normalized = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var origin in allowedOrigins)
        {
            // Uri gives "/" as AbsolutePath when no path is given, so this rejects any real path
            // while accepting a bare origin with or without a trailing slash.
            if (string.IsNullOrWhiteSpace(origin)
                || !Uri.TryCreate(origin, UriKind.Absolute, out var parsed)
                || parsed.Scheme != Uri.UriSchemeHttps
                || string.IsNullOrEmpty(parsed.Host)
                || parsed.UserInfo.Length != 0
                || parsed.AbsolutePath != "/"
                || parsed.Query.Length != 0
                || parsed.Fragment.Length != 0)
            {
                throw new PublisherException(
                    "TRUSTED_ORIGIN_INVALID",
                    "可信来源必须仅包含 HTTPS 协议、主机和可选端口；不能包含凭据、路径、查询或 fragment。");
            }

            // The raw text is checked as well as the parsed Uri, because Uri parsing can normalize
            // things such as backslashes or surrounding whitespace that the raw string still
            // contains.
            if (!origin.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                || origin.Any(char.IsWhiteSpace))
            {
                throw new PublisherException(
                    "TRUSTED_ORIGIN_INVALID",
                    "可信来源必须是规范的 HTTPS origin；不能包含路径或空白。");
            }

            // The text after the scheme, minus one trailing slash, must hold no '/' or '\'; a
            // value like https + host + "/a" fails here even if parsing had accepted it.
            var authority = origin["https://".Length..];
            if (authority.EndsWith('/'))
            {
                authority = authority[..^1];
            }

            if (authority.Contains('/') || authority.Contains('\\'))
            {
                throw new PublisherException("TRUSTED_ORIGIN_INVALID", "可信来源不能包含路径或反斜杠。");
            }

            // GetLeftPart(Authority) lower-cases the host and drops the default port, so forms
            // differing only in case or an explicit :443 become one entry.
            normalized.Add(parsed.GetLeftPart(UriPartial.Authority));
        }

        return [.. normalized];
    }

    /// <summary>
    /// Throws on the first failed rule; used both before signing and after verification, so signing
    /// and staging apply the same approval bar.
    /// </summary>
    private static void ValidateApprovedCatalog(
        DistributionCatalog? catalog,
        IReadOnlyCollection<string> allowedOrigins,
        DateTimeOffset now)
    {
        // Top-level rules: schema version exactly 1, sequence at least 1, a channel, IssuedAtUtc
        // strictly before ExpiresAtUtc, and at least one release.
        if (catalog is null || catalog.SchemaVersion != 1 || catalog.Sequence < 1
            || string.IsNullOrWhiteSpace(catalog.Channel)
            || catalog.IssuedAtUtc >= catalog.ExpiresAtUtc
            || catalog.Releases is null || catalog.Releases.Length == 0)
        {
            throw new PublisherException("CATALOG_SCHEMA", "审批目录元数据不完整。");
        }

        // Reuse the verifier's public safety bounds before accepting publisher-only markers.
        var safety = DistributionCatalogCodec.ValidateCatalog(catalog, allowedOrigins, now);
        if (safety is not null)
        {
            throw new PublisherException(safety.Code, safety.ChineseMessage);
        }

        // Identities are compared ordinally, so entries that differ only in letter case count as
        // distinct.
        var seenIdentities = new HashSet<string>(StringComparer.Ordinal);
        foreach (var release in catalog.Releases)
        {
            // Each release must be a Windows package with safe tokens for its identity fields, a
            // codec-accepted file name with a desktop extension, a positive size and a
            // 64-character hex hash.
            if (release is null
                || !SafeToken(release.ProductId)
                || !SafeToken(release.Version)
                || !SafeToken(release.Platform)
                || !SafeToken(release.Architecture)
                || !string.Equals(release.Platform, "windows", StringComparison.Ordinal)
                || !DistributionCatalogCodec.SafeFileName(release.FileName)
                || !IsDesktopPackage(release.FileName)
                || release.SizeBytes < 1
                || !IsSha256(release.Sha256))
            {
                throw new PublisherException("RELEASE_METADATA", "发行条目的标识、Windows 平台、文件名、大小或 SHA256 无效。");
            }

            // Operator review markers are intentionally stronger than codec validation. They must
            // be present before we copy anything into the customer delivery tree.
            if (!release.FullDesktopPackage
                || !release.RedistributionApproved
                || string.IsNullOrWhiteSpace(release.ApprovalReference)
                || string.IsNullOrWhiteSpace(release.Publisher)
                || release.InstalledDisplayNames is null
                || release.InstalledDisplayNames.Length == 0
                || release.InstalledDisplayNames.Any(string.IsNullOrWhiteSpace))
            {
                throw new PublisherException(
                    "UNAPPROVED_RELEASE",
                    "发行条目未明确完成包边界和再分发审批：" + release.ProductId);
            }

            // The evidence URL only needs to be absolute HTTPS; unlike download URLs it is not
            // tied to the package path.
            if (!Uri.TryCreate(release.UpstreamEvidenceUrl, UriKind.Absolute, out var evidence)
                || evidence.Scheme != Uri.UriSchemeHttps)
            {
                throw new PublisherException(
                    "UPSTREAM_EVIDENCE",
                    "发行条目缺少 HTTPS 上游证据：" + release.ProductId);
            }

            // Every download URL must be HTTPS and end with "/" plus the codec's relative package
            // path, so each URL points at exactly the file the catalog hashes.
            if (release.DownloadUrls is null || release.DownloadUrls.Length == 0
                || release.DownloadUrls.Any(url =>
                    !Uri.TryCreate(url, UriKind.Absolute, out var parsed)
                    || parsed.Scheme != Uri.UriSchemeHttps
                    || !parsed.AbsolutePath.EndsWith(
                        "/" + DistributionCatalogCodec.RelativePackagePath(release),
                        StringComparison.Ordinal)))
            {
                throw new PublisherException("RELEASE_URLS", "发行条目的不可变下载路径无效：" + release.ProductId);
            }

            if (!seenIdentities.Add(DistributionCatalogCodec.Identity(release)))
            {
                throw new PublisherException("DUPLICATE_RELEASE", "审批目录包含重复发行标识。");
            }
        }
    }

    /// <summary>
    /// Collects the full paths of all files under root, recursing depth-first and refusing any
    /// directory or file that is a reparse point.
    /// </summary>
    private static string[] EnumerateRegularFiles(string root)
    {
        var files = new List<string>();

        void Walk(string directory)
        {
            // Each directory is checked before listing, so recursion never follows a junction or
            // symbolic link into another tree.
            RejectReparsePath(directory, includeLeaf: true);
            foreach (var file in Directory.EnumerateFiles(directory))
            {
                RejectReparsePath(file, includeLeaf: true);
                files.Add(Path.GetFullPath(file));
            }

            foreach (var child in Directory.EnumerateDirectories(directory))
            {
                // Only regular files are collected; directories themselves are not delivery artifacts.
                Walk(child);
            }
        }

        Walk(root);
        return [.. files];
    }

    /// <summary>
    /// Streams the file with a 128 KiB sequential-scan buffer and returns lower-case hex, the form
    /// FixedEquals decodes.
    /// </summary>
    private static string Sha256File(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read, 128 * 1024, FileOptions.SequentialScan);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Writes content to a new file via a uniquely named temp file in the same directory, then
    /// moves it into place without overwrite.
    /// </summary>
    private static void AtomicWriteNew(string path, string content)
    {
        var directory = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(directory);
        var temp = Path.Combine(directory, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // UTF-8 is written without a byte-order mark, so the file holds exactly the string's
            // UTF-8 bytes.
            File.WriteAllText(temp, content, new UTF8Encoding(false));
            File.Move(temp, path, overwrite: false);
        }
        finally
        {
            // After a successful Move the temp name no longer exists, so this only removes
            // leftovers from a failed write or move.
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    /// <summary>
    /// Renames the finished staging directory to the destination, re-checking emptiness because
    /// files may have appeared while packages were copied.
    /// </summary>
    private static void CommitNewDirectory(string stagingRoot, string destination)
    {
        var destinationExisted = Directory.Exists(destination);
        var destinationIsEmpty = destinationExisted && !Directory.EnumerateFileSystemEntries(destination).Any();
        if (destinationExisted && !destinationIsEmpty)
        {
            throw new PublisherException("OUTPUT_REUSE", "发行输出目录必须是全新或为空，不能覆盖既有内容。");
        }
        if (File.Exists(destination))
        {
            throw new PublisherException("OUTPUT_REUSE", "发行输出路径已被文件占用。");
        }

        if (destinationExisted)
        {
            // An empty destination must be removed first because Directory.Move requires the
            // target not to exist; the non-recursive delete fails if anything was added meanwhile.
            Directory.Delete(destination, recursive: false);
        }

        try
        {
            // Same-volume rename gives the absence of the current pointer the meaning "never committed".
            Directory.Move(stagingRoot, destination);
        }
        catch
        {
            // If the rename fails after the empty destination was deleted, it is recreated so the
            // caller's directory is left as it was found.
            if (destinationExisted && !Directory.Exists(destination))
            {
                Directory.CreateDirectory(destination);
            }
            throw;
        }
    }

    /// <summary>
    /// Returns an absolute directory path with any trailing separator removed.
    /// </summary>
    private static string RequireExistingDirectory(string path, string label)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new PublisherException("PATH_REQUIRED", $"必须显式提供{label}路径。");
        }

        var full = Path.GetFullPath(path);
        if (!Directory.Exists(full))
        {
            throw new PublisherException("PATH_MISSING", $"{label}不存在：{full}");
        }

        return TrimRoot(full);
    }

    /// <summary>
    /// Returns an absolute path to an existing file; unlike directories, no trailing separator
    /// trimming is needed.
    /// </summary>
    private static string RequireExistingFile(string path, string label)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new PublisherException("PATH_REQUIRED", $"必须显式提供{label}路径。");
        }

        var full = Path.GetFullPath(path);
        if (!File.Exists(full))
        {
            throw new PublisherException("PATH_MISSING", $"{label}不存在：{full}");
        }

        return full;
    }

    /// <summary>
    /// Requires a path that is neither a file nor a directory yet and whose parent directory
    /// exists, so nothing is created above it.
    /// </summary>
    private static string RequireNewFilePath(string path, string label)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new PublisherException("PATH_REQUIRED", $"必须显式提供{label}路径。");
        }

        var full = Path.GetFullPath(path);
        if (File.Exists(full) || Directory.Exists(full))
        {
            throw new PublisherException("OUTPUT_REUSE", $"{label}必须是新路径，不能覆盖现有内容。");
        }

        var parent = Path.GetDirectoryName(full);
        if (string.IsNullOrEmpty(parent) || !Directory.Exists(parent))
        {
            throw new PublisherException("OUTPUT_PARENT", $"{label}的父目录必须已存在。");
        }

        return full;
    }

    /// <summary>
    /// Accepts a missing path or an existing empty directory; a file, or a directory with any
    /// entry, is rejected as reuse.
    /// </summary>
    private static string RequireNewOrEmptyDirectoryPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new PublisherException("PATH_REQUIRED", "必须显式提供发行输出目录。");
        }

        var full = TrimRoot(Path.GetFullPath(path));
        if (File.Exists(full)
            || (Directory.Exists(full) && Directory.EnumerateFileSystemEntries(full).Any()))
        {
            throw new PublisherException("OUTPUT_REUSE", "发行输出目录必须是全新或为空，不能覆盖既有内容。");
        }

        var parent = Path.GetDirectoryName(full);
        if (string.IsNullOrEmpty(parent) || !Directory.Exists(parent))
        {
            throw new PublisherException("OUTPUT_PARENT", "发行输出目录的父目录必须已存在。");
        }

        return full;
    }

    /// <summary>
    /// Joins a relative path under root and rejects rooted inputs or results that resolve outside
    /// root, such as "..\\x".
    /// </summary>
    private static string ResolveContainedFile(string root, string relative, string label)
    {
        if (Path.IsPathRooted(relative))
        {
            throw new PublisherException("PATH_ESCAPE", $"{label}不能使用绝对路径。");
        }

        var combined = Path.GetFullPath(Path.Combine(root, relative));
        if (!IsWithin(root, combined))
        {
            throw new PublisherException("PATH_ESCAPE", $"{label}越出了显式目录。");
        }

        return combined;
    }

    /// <summary>
    /// Same containment check as ResolveContainedFile without the rooted-path test; a rooted codec
    /// path makes Path.Combine return it unchanged, which IsWithin then rejects.
    /// </summary>
    private static string ResolveContainedOutput(string root, string relative)
    {
        var combined = Path.GetFullPath(Path.Combine(root, relative));
        if (!IsWithin(root, combined))
        {
            throw new PublisherException("PATH_ESCAPE", "codec 生成的发行路径越出了暂存目录。");
        }

        return combined;
    }

    private static void RejectOverlap(string input, string output)
    {
        if (IsWithin(input, output) || IsWithin(output, input))
        {
            throw new PublisherException("PATH_OVERLAP", "输入路径与输出路径不能重叠。");
        }
    }

    /// <summary>
    /// Case-insensitive prefix test after full-path normalization; the appended separator keeps a
    /// sibling like "out2" from counting as inside "out".
    /// </summary>
    private static bool IsWithin(string root, string candidate)
    {
        var fullRoot = TrimRoot(Path.GetFullPath(root));
        var fullCandidate = TrimRoot(Path.GetFullPath(candidate));
        return string.Equals(fullRoot, fullCandidate, StringComparison.OrdinalIgnoreCase)
            || fullCandidate.StartsWith(
                fullRoot + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Walks from the path, or its parent when includeLeaf is false, up to the volume root and
    /// throws on the first reparse point.
    /// </summary>
    private static void RejectReparsePath(string path, bool includeLeaf)
    {
        var full = Path.GetFullPath(path);
        var cursor = includeLeaf ? full : Path.GetDirectoryName(full);
        while (!string.IsNullOrEmpty(cursor))
        {
            // GetAttributes throws if a component does not exist, so every path checked here must
            // already exist.
            var attributes = File.GetAttributes(cursor);
            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new PublisherException("REPARSE_POINT", "路径包含重解析点，已拒绝：" + cursor);
            }

            var parent = Path.GetDirectoryName(cursor);
            // At the root GetDirectoryName returns null, ending the loop; the equality check is an
            // extra stop if a path ever maps to itself.
            if (string.Equals(parent, cursor, StringComparison.OrdinalIgnoreCase))
            {
                break;
            }
            cursor = parent;
        }
    }

    private static bool IsDesktopPackage(string fileName)
    {
        return DesktopExtensions.Contains(Path.GetExtension(fileName), StringComparer.OrdinalIgnoreCase);
    }

    private static bool IsSha256(string? value)
    {
        // Accepts exactly 64 hex digits in either case, which is 32 bytes once decoded.
        return value is not null && value.Length == 64 && value.All(Uri.IsHexDigit);
    }

    /// <summary>
    /// Decodes both hex strings and compares the bytes in constant time; arrays of different length
    /// simply compare unequal.
    /// </summary>
    private static bool FixedEquals(string left, string right)
    {
        return CryptographicOperations.FixedTimeEquals(
            Convert.FromHexString(left),
            Convert.FromHexString(right));
    }

    private static bool SafeToken(string? value)
    {
        return value is { Length: > 0 and <= 80 }
            && value[0] != '.'
            && value.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '.' or '_');
    }

    private static string NormalizeRelative(string value) => value.Replace('\\', '/');

    private static string TrimRoot(string value) => Path.TrimEndingDirectorySeparator(value);

    /// <summary>
    /// Carries a stable machine-readable code beside the message; each public entry point turns it
    /// into a failure result.
    /// </summary>
    private sealed class PublisherException(string code, string message) : Exception(message)
    {
        public string Code { get; } = code;
    }

    private sealed record DeliveryManifest(
        int SchemaVersion,
        string Scope,
        bool DevelopmentEnvironmentIncluded,
        DeliveryManifestEntry[] Entries);

    private sealed record DeliveryManifestEntry(
        string Id,
        string RelativePath,
        string FileName,
        long Bytes,
        string Sha256,
        bool BodyConfirmed,
        string Role,
        bool PublishableCandidate);
}
