using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using PelteRex.Core.Config;
using PelteRex.Core.Media;
using PelteRex.Core.Paths;
using PelteRex.Core.Secrets;
using PelteRex.Core.Transactions;

namespace PelteRex.Core.Flow;

/// <summary>
/// The ONLY execution path with no external dependency: a throwaway local directory
/// holding a fake-keyed JSON file. Nothing here reads or writes any real Agent, any
/// official site, any account, any token, or the network — by construction there is
/// no HttpClient anywhere in this type, and the host and key are deliberately fictitious.
/// Every record produced here carries the fixture marker and must never be presented as
/// an official identity or a confirmed-original media confirmation.
/// </summary>
public sealed class OfflineMockTarget : IDisposable
{
    /// <summary>
    /// Identity below reports ConfirmedOriginal, so this marker in its evidence field is what marks
    /// it as a fixture identity rather than a real one.
    /// </summary>
    public const string FixtureEvidenceMarker = "FIXTURE_MOCK_OFFLINE";

    /// <summary>
    /// Keep provider and baseUrl the same as in RenderContent, because the preview compares fields
    /// across both. The .invalid host is a reserved top-level domain that never resolves.
    /// </summary>
    public const string Template =
        """
        {
          "provider": "offline-mock",
          "baseUrl": "https://alpha-mock.invalid/v1",
          "apiKey": "PLACEHOLDER-NOT-A-REAL-KEY"
        }
        """;

    private readonly string _root;
    private readonly IPhysicalPathGuard _pathGuard;

    private OfflineMockTarget(string root, string configPath, IPhysicalPathGuard pathGuard)
    {
        _root = root;
        _pathGuard = pathGuard;
        ConfigPath = configPath;
        Adapter = new OfflineMockAdapter(this);
        // The date is stamped once, in local yyyy-MM-dd form, when the target is constructed
        // rather than when the identity is used.
        Identity = new MediaIdentityResult(
            MediaIdentityOutcome.ConfirmedOriginal,
            FixtureEvidenceMarker,
            "离线 Mock 模式：这是夹具授权身份，仅对可丢弃目录有效，不能用于任何真实 Agent。",
            DateTimeOffset.Now.ToString("yyyy-MM-dd"));
    }

    public string Root => _root;

    public string ConfigPath { get; }

    public OfflineMockAdapter Adapter { get; }

    public MediaIdentityResult Identity { get; }

    public static OfflineMockTarget Create(
        string rootDirectory,
        IPhysicalPathGuard? pathGuard = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootDirectory);
        var guard = pathGuard ?? ReparseAwarePathGuard.Instance;
        var root = Path.GetFullPath(rootDirectory);
        // The root is inspected before it is created, so a root the guard refuses is never made on
        // disk.
        var presence = guard.Inspect(root, expectedRoot: null);
        if (!presence.Ok)
        {
            throw new InvalidOperationException($"离线 Mock 目标初始化被拒绝：{presence.ChineseMessage}");
        }
        Directory.CreateDirectory(root);
        var configPath = Path.Combine(root, "mock-agent.config.json");
        // The config path is checked against the now existing root before any byte is written. A
        // refusal here still leaves the directory in place.
        var config = guard.Inspect(configPath, expectedRoot: root);
        if (!config.Ok)
        {
            throw new InvalidOperationException($"离线 Mock 目标初始化被拒绝：{config.ChineseMessage}");
        }
        // With no BOM, the file bytes equal Encoding.UTF8.GetBytes(Template), so
        // Sha256OfFile(configPath) equals Sha256OfText(Template). Every Create overwrites an
        // existing file.
        File.WriteAllText(configPath, Template, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        return new OfflineMockTarget(root, configPath, guard);
    }

    /// <summary>
    /// Every write primitive re-checks the fixture's own containment and rejects a
    /// reparse marker anywhere on the resolved chain, so a fixture path that escaped the
    /// disposable directory can never mutate anything outside it.
    /// </summary>
    public void EnsureWriteAllowed()
    {
        // This runs again on each write plan instead of relying on Create, since the directory may
        // have changed on disk. It keeps Create's order: the root alone first, then the config
        // file under it.
        var root = _pathGuard.Inspect(_root, expectedRoot: null);
        if (!root.Ok)
        {
            throw new InvalidOperationException($"离线 Mock 写入被拒绝：{root.ChineseMessage}");
        }
        var config = _pathGuard.Inspect(ConfigPath, expectedRoot: _root);
        if (!config.Ok)
        {
            throw new InvalidOperationException($"离线 Mock 写入被拒绝：{config.ChineseMessage}");
        }
    }

    public string ReadConfig() => File.ReadAllText(ConfigPath, Encoding.UTF8);

    public string CurrentSha256() => Sha256OfFile(ConfigPath);

    /// <summary>
    /// This is lowercase hex, 64 characters, of the UTF-8 bytes without BOM. It equals Sha256OfFile
    /// for a file written the way Create writes one.
    /// </summary>
    public static string Sha256OfText(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    public static string Sha256OfFile(string path) =>
        Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant();

    /// <summary>
    /// The only planning path that produces real bytes: an ordinary, journaled
    /// transaction rooted inside the disposable directory, applied through the one
    /// engine every real adapter uses, and restorable through the existing engine.
    /// </summary>
    public IReadOnlyList<PlannedFileWrite> PlannedWrites(ConfigPreview preview, SecretValue secret)
    {
        ArgumentNullException.ThrowIfNull(preview);
        ArgumentNullException.ThrowIfNull(secret);
        // This check comes before RenderContent, so a refused path throws before the secret is
        // revealed into a string.
        EnsureWriteAllowed();
        var content = RenderContent(secret);
        // Single throws unless exactly one preview target names ConfigPath, compared ignoring
        // case. A preview of some other file therefore yields no write here.
        var target = preview.Targets.Single(item => string.Equals(item.Path, ConfigPath, StringComparison.OrdinalIgnoreCase));
        // The baseline hash comes from the preview, not from a fresh read, so the plan describes
        // the file as previewed. ExpectedNewSha256 hashes exactly the NewContent bytes.
        return
        [
            new PlannedFileWrite(
                ConfigPath,
                OriginallyAbsent: !target.ExistedBefore,
                BaselineSha256: target.BaselineSha256,
                NewContent: Encoding.UTF8.GetBytes(content),
                ExpectedNewSha256: Sha256OfText(content),
                Scope: "User"),
        ];
    }

    public string RenderContent(SecretValue secret)
    {
        ArgumentNullException.ThrowIfNull(secret);
        // The returned text holds the key in plain form, JSON-escaped. PreviewAsync masks every
        // apiKey value it takes from it.
        return $$"""
            {
              "provider": "offline-mock",
              "baseUrl": "https://alpha-mock.invalid/v1",
              "apiKey": "{{JsonEncodedText.Encode(secret.Reveal(), JavaScriptEncoder.UnsafeRelaxedJsonEscaping)}}"
            }
            """;
    }

    public void Dispose()
    {
        // The disposable directory is deliberately left in place: discarding it is the
        // optional cleanup of the distributable package, never part of program flow.
    }

    /// <summary>
    /// Fail-closed by construction: a child resolved even slightly outside the root is
    /// refused, so the fixture can never reach a real Agent, official file, or handle.
    /// </summary>
    public static bool IsInsideRoot(string root, string candidatePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        ArgumentException.ThrowIfNullOrWhiteSpace(candidatePath);
        var fullRoot = Path.GetFullPath(root);
        var fullCandidate = Path.GetFullPath(candidatePath);
        // The separator is appended so a sibling such as root2 does not count as inside root. The
        // root path itself also returns false, and case is ignored.
        return fullCandidate.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    public sealed class OfflineMockPermissionGuard : ITargetPermissionGuard
    {
        private readonly string _root;

        public OfflineMockPermissionGuard(string root)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(root);
            _root = Path.GetFullPath(root);
        }

        public PermissionAssessment Assess(string targetPath, bool requireUserOnly)
        {
            // Any target outside the disposable root is reported as not writable.
            if (!IsInsideRoot(_root, targetPath))
            {
                return new PermissionAssessment(false, false, "离线夹具权限守卫：目标不在可丢弃目录内，已失败关闭。");
            }
            return new PermissionAssessment(
                Ok: true,
                RepairRequired: false,
                ChineseMessage: "离线夹具权限守卫：目标位于可丢弃目录内，且该目录只含假 Key 与夹具配置（不代表真实 ACL 结论）。");
        }
    }

    public sealed class OfflineMockAdapter : INativeConfigAdapter
    {
        private readonly OfflineMockTarget _target;

        public AdapterBinding Binding { get; } = new(
            AdapterId: "fixture.offline-mock.v1",
            ProductId: "fixture.offline-mock",
            ProductBranch: "mock",
            VersionMinimum: "0.0.0",
            VersionMaximum: "0.0.0",
            WindowsArchitecture: "any",
            Scope: ConfigScope.User,
            NativeFormat: "JSON",
            OwnedFields: ["baseUrl", "apiKey"],
            PreservedAreas: ["provider"],
            Restart: RestartRequirement.Unknown,
            OfficialSourceDate: "未核实（离线夹具）",
            EvidenceStatus: AdapterEvidenceStatus.Unverified);

        internal OfflineMockAdapter(OfflineMockTarget target)
        {
            _target = target;
        }

        public Task<IReadOnlyList<ConfigTargetFile>> ResolveTargetsAsync(CancellationToken cancellationToken)
        {
            var path = Path.GetFullPath(_target.ConfigPath);
            // The path is resolved again and checked against the root, so a config path outside it
            // throws instead of being listed.
            if (!IsInsideRoot(_target.Root, path))
            {
                throw new InvalidOperationException("离线夹具拒绝解析根目录之外的路径。");
            }
            // A missing file is still listed, with no baseline hash, instead of failing.
            var existed = File.Exists(path);
            return Task.FromResult<IReadOnlyList<ConfigTargetFile>>(
            [
                new ConfigTargetFile(
                    path,
                    existed,
                    existed ? OfflineMockTarget.Sha256OfFile(path) : null,
                    ConfigScope.User),
            ]);
        }

        public Task<ConfigPreview> PreviewAsync(ConfigDraft draft, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(draft);
            var current = _target.ReadConfig();
            var rendered = _target.RenderContent(
                draft.Secret ?? throw new ArgumentException("夹具预览需要用户输入的 Key。", nameof(draft)));
            var nextRoot = JsonNode.Parse(rendered);
            var changes = Binding.OwnedFields.Select(field =>
            {
                // The match is by suffix, ignoring case, so any owned field ending in apiKey is
                // masked.
                var isSecret = field.EndsWith("apiKey", StringComparison.OrdinalIgnoreCase);
                // A field missing from the rendered JSON shows placeholder text instead of null.
                var next = nextRoot?[field]?.GetValue<string>() ?? "（未提供）";
                // The current value is masked as well, so neither the old key nor the new one
                // appears in the preview.
                return new ConfigFieldChange(
                    field,
                    isSecret ? SecretMasker.Mask(ReadField(current, field)) : ReadField(current, field),
                    isSecret ? SecretMasker.Mask(next) : next,
                    isSecret);
            }).ToList();
            // The target is always reported as existing, with the current file hash. ReadConfig
            // above has already thrown if the file is missing.
            return Task.FromResult(new ConfigPreview(
                TransactionId: "mock-preview",
                AdapterId: Binding.AdapterId,
                EntryId: draft.EntryId,
                Targets:
                [
                    new ConfigTargetFile(
                        _target.ConfigPath,
                        ExistedBefore: true,
                        BaselineSha256: _target.CurrentSha256(),
                        ConfigScope.User),
                ],
                Changes: changes,
                ChineseSummary: $"离线 Mock：将把 baseUrl 与 apiKey 写入 {_target.ConfigPath}（秘密只显示掩码）。",
                RequiresPlaintextDisclosure: true,
                PlaintextDisclosureText: "必须明文时如实说明：目标原生配置以明文保存该 Key，任何能读取该文件的程序都能看到它；PelteRex 不声称已加密。",
                Warnings: ["离线 Mock 模式：该文件位于可丢弃目录，写入结果不代表任何真实 Agent 可用。"],
                Blocked: false,
                string.Empty));
        }

        public Task<ApplyOutcome> ApplyAsync(ConfigPreview preview, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(preview);
            // This never writes. Callers get NotImplementedBlocked, and real writes go through the
            // transaction engine.
            return Task.FromResult(new ApplyOutcome(
                ApplyOutcomeKind.NotImplementedBlocked,
                preview.TransactionId,
                [],
                "夹具适配器不做写入：真实写入由事务引擎执行，夹具只提供解析与脱敏预览。"));
        }

        public Task<RestoreOutcome> RestoreAsync(string transactionId, CancellationToken cancellationToken)
        {
            return Task.FromResult(new RestoreOutcome(
                ApplyOutcomeKind.NotImplementedBlocked,
                transactionId,
                TransactionPhase.Prepared,
                [],
                "夹具适配器不做恢复：恢复由事务引擎执行。"));
        }

        /// <summary>
        /// This yields empty for malformed JSON, a missing field, a non-object root or a non-string
        /// value, so a damaged file still previews.
        /// </summary>
        private static string ReadField(string json, string field)
        {
            try
            {
                return JsonNode.Parse(json)?[field]?.GetValue<string>() ?? string.Empty;
            }
            catch (Exception error) when (error is JsonException or FormatException or InvalidOperationException)
            {
                return string.Empty;
            }
        }
    }
}

/// <summary>
/// Leak-check over the REAL preview object, not a UI-string scan: serialises the actual
/// ConfigPreview a user acts on and checks the internal scanner's literal hits and the
/// compiled pattern rules against the user's typed secrets.
/// </summary>
internal static class PreviewSecretGuard
{
    public static IReadOnlyList<LeakHit> Scan(
        ConfigPreview preview,
        IReadOnlyList<string> secrets)
    {
        var rendered = JsonSerializer.Serialize(
            preview,
            new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        var literal = SecretLeakScanner.ScanText(rendered, "config-preview", secrets).ToList();
        // Pattern hits are recast as Raw leak hits and merged into the literal list, so callers
        // get one list whichever scanner found a hit.
        literal.AddRange(SecretPatternScanner.ScanText(rendered, "config-preview", secrets)
            .Select(hit => new LeakHit(hit.Source, LeakForm.Raw, hit.MaskedExcerpt)));
        return literal;
    }
}
