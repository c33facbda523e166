using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using PelteRex.Core.Config;
using PelteRex.Core.Disclosure;
using PelteRex.Core.Flow;
using PelteRex.Core.Paths;
using PelteRex.Core.Secrets;
using PelteRex.Core.Transactions;
using PelteRex.Platform.Windows;

namespace PelteRex.Fixtures;

/// <summary>
/// The alpha provider has the same baseUrl and apiKey in NormalJson and NormalLineOriented, so the
/// alpha fields read the same current values in both formats. The line-oriented text lists the
/// other provider first, so a reader must match the alpha section by name rather than take the
/// first section it finds.
/// </summary>
public static class MockConfigTemplates
{
    /// <summary>
    /// Equals the alpha baseUrl in both templates, so it can be compared with the current value a
    /// preview reports for that field.
    /// </summary>
    public const string PlaceholderBaseUrl = "https://placeholder.invalid/v1";

    /// <summary>合成假密钥值（无一为真实凭据）：供断言它们从不出现在任何生成制品中。</summary>
    public static IReadOnlyList<string> AllSyntheticSecrets => FakeSecrets.All;

    /// <summary>JSON 对象树：两个提供商、MCP、技能、权限与用户自定义内容。</summary>
    public static readonly string NormalJson = string.Join('\n', [
        "{",
        "  \"models\": {",
        "    \"providers\": {",
        "      \"alpha\": {",
        "        \"baseUrl\": \"https://placeholder.invalid/v1\",",
        "        \"apiKey\": \"sk-mock-alpha-7f3c1d7b5e2a4c6f8b0d1e3a5c7f9b2d\",",
        "        \"api\": \"openai-completions\",",
        "        \"models\": [",
        "          { \"id\": \"placeholder-model-a\", \"name\": \"占位模型 A\" }",
        "        ]",
        "      },",
        "      \"other\": {",
        "        \"baseUrl\": \"https://other.invalid/v1\",",
        "        \"apiKey\": \"sk-mock-other-2b1a9c8d7e6f5a4b3c2d1e0f9a8b7c6d\",",
        "        \"api\": \"openai-completions\",",
        "        \"models\": [",
        "          { \"id\": \"other-model\", \"name\": \"其他提供商模型\" }",
        "        ]",
        "      }",
        "    }",
        "  },",
        "  \"mcp\": {",
        "    \"servers\": [",
        "      { \"name\": \"local-tools\", \"command\": \"node\", \"args\": [\"server.js\"] }",
        "    ]",
        "  },",
        "  \"skills\": [ \"summarize\", \"translate\" ],",
        "  \"permissions\": {",
        "    \"allow\": [ \"read:workspace\" ],",
        "    \"deny\": [ \"network:arbitrary\" ]",
        "  },",
        "  \"userCustom\": {",
        "    \"theme\": \"dark\",",
        "    \"note\": \"用户自定义内容必须保留\"",
        "  }",
        "}",
    ]);

    /// <summary>行导向正文：按节分组的键值对，含两个提供商与用户自定义节。</summary>
    public static readonly string NormalLineOriented = string.Join('\n', [
        "# MockAgent 夹具配置（合成内容）",
        "[providers.other]",
        "baseUrl = \"https://other.invalid/v1\"",
        "apiKey = \"sk-mock-other-2b1a9c8d7e6f5a4b3c2d1e0f9a8b7c6d\"",
        "",
        "[providers.alpha]",
        "baseUrl = \"https://placeholder.invalid/v1\"",
        "apiKey = \"sk-mock-alpha-7f3c1d7b5e2a4c6f8b0d1e3a5c7f9b2d\"",
        "",
        "# 用户自定义，必须保留",
        "[userCustom]",
        "theme = \"dark\"",
    ]);

    /// <summary>ABSENT（空内容）目标。</summary>
    public const string AbsentJson = "";

    /// <summary>语法损坏：未闭合的大括号。预览必须拒绝，保持原样。</summary>
    public const string BrokenJson = "{\n  \"models\": {\n    \"providers\": {\n      \"alpha\": { \"baseUrl\": \"https://placeholder.invalid/v1\", }\n    }\n  }";
}

/// <summary>
/// 离线确定性配置适配器：解析 <see cref="MockAgent"/> 目标，生成脱敏预览。
/// 只实现跨引擎契约的解析/预览；任何写入执行都属于事务核心。
/// </summary>
public sealed class MockNativeConfigAdapter : INativeConfigAdapter
{
    private readonly MockAgent _agent;

    /// <summary>
    /// Builds the binding from the definition: minimum and maximum version are both the
    /// definition's version, so the binding covers exactly one version. AdapterId is the product id
    /// plus "-adapter", for example "mock-agent-json-adapter" for JsonSingle.
    /// </summary>
    public MockNativeConfigAdapter(MockAgent agent)
    {
        ArgumentNullException.ThrowIfNull(agent);
        _agent = agent;
        Binding = new AdapterBinding(
            AdapterId: $"{agent.Definition.ProductId}-adapter",
            ProductId: agent.Definition.ProductId,
            ProductBranch: "mock-fixture",
            VersionMinimum: agent.Definition.Version,
            VersionMaximum: agent.Definition.Version,
            WindowsArchitecture: agent.Definition.Architecture,
            Scope: ConfigScope.User,
            NativeFormat: agent.Definition.Format.ToString(),
            OwnedFields: agent.Definition.OwnedFields,
            PreservedAreas: agent.Definition.PreservedAreas,
            Restart: agent.Definition.RequiresRestart
                ? RestartRequirement.RequiresRestart
                : RestartRequirement.NoRestart,
            OfficialSourceDate: agent.Definition.OfficialSourceDate,
            EvidenceStatus: agent.Definition.EvidenceStatus);
    }

    public AdapterBinding Binding { get; }

    /// <summary>
    /// Runs the path guard over ConfigPath, with the agent root as the only allowed scope, before
    /// returning anything. A failed check throws instead of returning an empty list. On success the
    /// result is the single target of the agent.
    /// </summary>
    public Task<IReadOnlyList<ConfigTargetFile>> ResolveTargetsAsync(CancellationToken cancellationToken)
    {
        var scope = new[] { _agent.Root };
        var guard = WindowsPathGuard.Inspect(_agent.ConfigPath, null, true, scope);
        if (!guard.Ok)
        {
            throw new InvalidOperationException("夹具目标路径未通过路径守卫：" + guard.ChineseMessage);
        }
        return Task.FromResult<IReadOnlyList<ConfigTargetFile>>(new[] { _agent.Target() });
    }

    public Task<ConfigPreview> PreviewAsync(ConfigDraft draft, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(draft);

        // "TX-" plus the first 12 hex digits of a new GUID, upper-cased, giving 15 characters. It
        // is new on every call, so two previews of the same draft get different ids.
        var transactionId = "TX-" + Guid.NewGuid().ToString("N")[..12].ToUpperInvariant();
        var target = _agent.Target();
        IReadOnlyList<ConfigTargetFile> targets = new[] { target };
        // This warning is added unconditionally, so every preview from this adapter carries at
        // least one warning, including previews that are not blocked.
        var blockers = new List<string>
        {
            "夹具适配器：证据状态为未验证，禁止进入真实写入路径。",
        };
        var changes = new List<ConfigFieldChange>();
        var blocked = false;
        var reason = string.Empty;
        string summary;

        // An absent file yields a blocked preview with an empty change list and skips any read,
        // because ReadConfig would throw on a missing file.
        if (!_agent.ConfigExists)
        {
            blocked = true;
            reason = "目标配置为 ABSENT：首次创建路径留待切片 3 的事务核心处理。";
            summary = reason;
            blockers.Add("ABSENT 目标没有可读备份，不能按「已有配置」处理。");
        }
        else
        {
            try
            {
                // The definition's format picks the parser. Only JsonException and FormatException
                // are turned into a blocked preview. Any other exception, such as an I/O failure
                // while reading, propagates out of PreviewAsync.
                changes = _agent.Definition.Format == ConfigFormatKind.JsonWithMarkers
                    ? ReadJsonChanges(_agent.ReadConfig(), draft)
                    : ReadLineChanges(_agent.ReadConfig(), draft);
                // Both built-in definitions own two fields, so a successful preview normally
                // reports 2 changes and 1 target file.
                summary = $"将修改 {changes.Count} 个获授权连接字段，其余内容保留；目标 {targets.Count} 个文件。";
            }
            catch (Exception failure) when (failure is JsonException or FormatException)
            {
                blocked = true;
                reason = "配置语法损坏，不能生成预览：" + failure.Message;
                summary = reason;
                blockers.Add("语法损坏时不得盲写，保持原样。");
            }
        }

        // The disclosure text is always composed, including for ABSENT and broken targets, and
        // plaintext disclosure is always required.
        return Task.FromResult(new ConfigPreview(
            transactionId, Binding.AdapterId, draft.EntryId, targets, changes, summary,
            RequiresPlaintextDisclosure: true, PlaintextDisclosureText: PlaintextDisclosure.Compose(_agent.Definition.OriginalName, _agent.ConfigPath),
            Warnings: blockers, Blocked: blocked, BlockReason: reason));
    }

    /// <summary>
    /// Returns NotImplementedBlocked with an empty journal and the preview's transaction id. No
    /// target file is opened or written.
    /// </summary>
    public Task<ApplyOutcome> ApplyAsync(ConfigPreview preview, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(preview);
        return Task.FromResult(new ApplyOutcome(
            ApplyOutcomeKind.NotImplementedBlocked, preview.TransactionId, Array.Empty<PelteRex.Core.Transactions.JournalFileOutcome>(),
            "写入执行属于切片 3（安全配置事务核心）：本夹具只提供解析与脱敏预览，不做任何目标写入。"));
    }

    /// <summary>
    /// Mirrors ApplyAsync: the phase is reported as NotReached, the journal is empty, and nothing
    /// on disk changes.
    /// </summary>
    public Task<RestoreOutcome> RestoreAsync(string transactionId, CancellationToken cancellationToken)
    {
        return Task.FromResult(new RestoreOutcome(
            ApplyOutcomeKind.NotImplementedBlocked, transactionId, PelteRex.Core.Transactions.TransactionPhase.NotReached,
            Array.Empty<PelteRex.Core.Transactions.JournalFileOutcome>(),
            "恢复执行属于切片 3：本夹具不修改任何目标字节。"));
    }

    // ---- 解析 ----

    private List<ConfigFieldChange> ReadJsonChanges(string content, ConfigDraft draft)
    {
        // The text "null" parses to a null node. It is turned into a FormatException so that
        // PreviewAsync reports it as broken syntax.
        var root = JsonNode.Parse(content) ?? throw new FormatException("配置根节点为空。");
        var changes = new List<ConfigFieldChange>();
        // Produces one change per owned field, in the order the definition lists them, whether or
        // not the field exists in the file.
        foreach (var field in Binding.OwnedFields)
        {
            var current = ReadJsonField(root, field);
            // A field counts as secret when its path ends in apiKey, ignoring case. For example,
            // "models.providers.alpha.apiKey" is secret and "models.providers.alpha.baseUrl" is
            // not.
            var isSecret = field.EndsWith("apiKey", StringComparison.OrdinalIgnoreCase);
            if (isSecret)
            {
                // The proposed secret comes only from draft.Secret, in masked form. A value placed
                // in NonSecretFields under an apiKey path is never shown.
                var proposed = draft.Secret?.MaskedForPreview() ?? "（未提供）";
                changes.Add(new ConfigFieldChange(field, MaskIfSecret(current, isSecret: true), proposed, IsSecret: true));
                continue;
            }
            // Non-secret proposals are looked up by the full dotted path. A field the draft does
            // not mention shows the not-provided marker.
            var proposedValue = draft.NonSecretFields.TryGetValue(field, out var stated) ? stated : "（未提供）";
            changes.Add(new ConfigFieldChange(field, MaskIfSecret(current, isSecret: false), proposedValue, IsSecret: false));
        }
        return changes;
    }

    /// <summary>
    /// Follows the same per-field rules as ReadJsonChanges, but finds current values by section and
    /// key instead of parsing a tree, so it raises neither exception that PreviewAsync catches.
    /// </summary>
    private List<ConfigFieldChange> ReadLineChanges(string content, ConfigDraft draft)
    {
        var changes = new List<ConfigFieldChange>();
        foreach (var field in Binding.OwnedFields)
        {
            var current = ReadLineField(content, field);
            var isSecret = field.EndsWith("apiKey", StringComparison.OrdinalIgnoreCase);
            if (isSecret)
            {
                var proposed = draft.Secret?.MaskedForPreview() ?? "（未提供）";
                changes.Add(new ConfigFieldChange(field, MaskIfSecret(current, isSecret: true), proposed, IsSecret: true));
                continue;
            }
            var proposedValue = draft.NonSecretFields.TryGetValue(field, out var stated) ? stated : "（未提供）";
            changes.Add(new ConfigFieldChange(field, MaskIfSecret(current, isSecret: false), proposedValue, IsSecret: false));
        }
        return changes;
    }

    /// <summary>
    /// A null or empty value becomes the not-set marker before any masking, so SecretMasker.Mask
    /// never receives an empty value.
    /// </summary>
    private static string MaskIfSecret(string? value, bool isSecret)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "（未设置）";
        }
        return isSecret ? SecretMasker.Mask(value) : value;
    }

    /// <summary>
    /// Descends one property per dot segment. It returns null as soon as a step is not a JSON
    /// object or lacks the key. For "models.providers.alpha.baseUrl" on NormalJson it returns the
    /// placeholder URL. A JSON null leaf also yields null.
    /// </summary>
    private static string? ReadJsonField(JsonNode root, string dottedPath)
    {
        JsonNode? node = root;
        foreach (var segment in dottedPath.Split('.'))
        {
            if (node is not JsonObject obj || !obj.TryGetPropertyValue(segment, out var next))
            {
                return null;
            }
            node = next;
        }
        return node?.GetValue<string?>();
    }

    private static string? ReadLineField(string content, string dottedPath)
    {
        // 形如 "providers.alpha.apiKey"：节 [providers.alpha]，键名取最后一段。
        var parts = dottedPath.Split('.');
        // Every segment but the last names the section. For "providers.alpha.apiKey" the section
        // is "providers.alpha" and the key is "apiKey".
        var section = string.Join('.', parts[..^1]);
        var leafKey = parts[^1];
        var inSection = false;
        // Lines are split on '\n' only. Trim below removes a trailing '\r', so CRLF text is
        // matched as well.
        foreach (var rawLine in content.Split(new[] { '\n' }))
        {
            var trimmed = rawLine.Trim();
            // Only whole-line comments are skipped. A '#' after a value is kept as part of that
            // value.
            if (trimmed.Length == 0 || trimmed.StartsWith('#'))
            {
                continue;
            }
            // Each header resets inSection, so a key is matched only between its own header and
            // the next one. Keys before the first header never match.
            if (trimmed.StartsWith('[') && trimmed.EndsWith(']'))
            {
                var current = trimmed[1..^1].Trim();
                inSection = string.Equals(current, section, StringComparison.Ordinal);
                continue;
            }
            if (!inSection)
            {
                continue;
            }
            var eq = trimmed.IndexOf('=', StringComparison.Ordinal);
            // Skips lines without '=' and lines whose key would be empty, such as "= value".
            if (eq <= 0)
            {
                continue;
            }
            var key = trimmed[..eq].Trim();
            if (!string.Equals(key, leafKey, StringComparison.Ordinal))
            {
                continue;
            }
            var raw = trimmed[(eq + 1)..].Trim();
            return raw.Trim('"');
        }
        return null;
    }
}

/// <summary>
/// 按去重并排序的路径顺序，为每条路径在夹具根下独占一个锁文件句柄的
/// <see cref="ITransactionWriteOwnership"/>；锁文件不触碰目标字节。
/// </summary>
/// <remarks>
/// 锁文件位于夹具根下独立的 <c>.fixture-ownership-*</c> 文件，关闭时删除。
/// 路径逃逸夹具根或无法获取独占句柄时返回 null。
/// </remarks>
public sealed class OfflineFixtureWriteOwnership : ITransactionWriteOwnership
{
    private readonly string _root;

    /// <summary>
    /// The root is resolved to a full path once, so every later guard check and lock-file path is
    /// relative to the same absolute directory.
    /// </summary>
    public OfflineFixtureWriteOwnership(string fixtureRoot)
    {
        _root = Path.GetFullPath(fixtureRoot);
    }

    /// <summary>
    /// Returns a lease holding one exclusive lock per distinct path, or null if any single lock
    /// fails. All-or-nothing: locks already opened in a failed attempt are released before
    /// returning.
    /// </summary>
    public IDisposable? TryAcquire(IReadOnlyList<string> paths)
    {
        // Duplicates are removed, ignoring case, so one call never opens the same lock file twice
        // and blocks itself through FileShare.None. Sorting gives any set of paths one fixed
        // acquisition order.
        var ordered = paths.Distinct(StringComparer.OrdinalIgnoreCase)
                           .Order(StringComparer.OrdinalIgnoreCase);
        var handles = new List<FileStream>();
        try
        {
            foreach (var path in ordered)
            {
                // A path that fails the reparse-aware guard against the root is raised as
                // IOException, so the catch below releases earlier handles and returns null.
                if (!ReparseAwarePathGuard.Instance.Inspect(path, _root).Ok)
                {
                    throw new IOException("夹具目标不在约定根目录内。");
                }
                // The lock name is the upper-case hex SHA-256 of the upper-cased full path. Paths
                // differing only in case therefore share one lock file of the form
                // ".fixture-ownership-" plus 64 hex digits.
                var digest = Convert.ToHexString(
                    System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToUpperInvariant())));
                var onDisk = Path.Combine(_root, ".fixture-ownership-" + digest);
                // FileShare.None makes a second open of the same lock fail with IOException while
                // the first handle is held. DeleteOnClose removes the lock file when its handle is
                // closed.
                handles.Add(new FileStream(onDisk, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None,
                    bufferSize: 1, options: FileOptions.DeleteOnClose));
            }
            return new Lease(handles);
        }
        catch (IOException)
        {
            // Closes the handles opened before the failure, so a failed attempt leaves no lock
            // held.
            foreach (var handle in handles)
            {
                handle.Dispose();
            }
            return null;
        }
        catch (UnauthorizedAccessException)
        {
            // Access denial on the root is treated like a held lock: the same cleanup, then null.
            foreach (var handle in handles)
            {
                handle.Dispose();
            }
            return null;
        }
    }

    /// <summary>
    /// Owns the lock handles from one successful TryAcquire. Disposing it closes them, and the lock
    /// files are then deleted.
    /// </summary>
    private sealed class Lease : IDisposable
    {
        private List<FileStream>? handles;

        public Lease(List<FileStream> handles)
        {
            this.handles = handles;
        }

        public void Dispose()
        {
            foreach (var handle in handles!)
            {
                handle.Dispose();
            }
        }
    }
}

/// <summary>记录每次调用的离线导航器，可配置是否允许打开；从不发起真实网络访问。</summary>
public sealed class RecordingExternalNavigator : PelteRex.Core.Flow.IExternalNavigator
{
    public bool AllowOpen { get; set; }
    public int CallCount { get; private set; }
    public string? LastUrl { get; private set; }
    public bool LastUserClicked { get; private set; }

    /// <summary>
    /// Every call is recorded before any decision. The explicit-click check comes first, so a call
    /// without a click returns REQUIRE_EXPLICIT_CLICK even when AllowOpen is true.
    /// </summary>
    public PelteRex.Core.Flow.NavigatorDecision Open(string url, bool userClickedExplicitly)
    {
        CallCount++;
        LastUrl = url;
        LastUserClicked = userClickedExplicitly;
        if (!userClickedExplicitly)
        {
            return new PelteRex.Core.Flow.NavigatorDecision(false, "REQUIRE_EXPLICIT_CLICK",
                "打开外部链接必须由用户明确点击。");
        }
        // With a click but AllowOpen false, the result is BLOCKED_THIS_PHASE. Only a click with
        // AllowOpen true yields ALLOW.
        if (!AllowOpen)
        {
            return new PelteRex.Core.Flow.NavigatorDecision(false, "BLOCKED_THIS_PHASE",
                "本阶段未启用「打开链接」动作：只展示与复制链接，不发起任何网络访问。");
        }
        return new PelteRex.Core.Flow.NavigatorDecision(true, "ALLOW",
            "夹具：已按用户点击打开系统浏览器（夹具不发起真实访问）。");
    }
}

/// <summary>
/// 确定性夹具条目的规格（合成值，无一为真实凭据）：条目标识、文件名、SHA-256、大小、版本与架构。
/// </summary>
public sealed record FixtureEntrySpec(string EntryId, string FileName, string Sha256, long SizeBytes, string Version, string Architecture);

/// <summary>原生配置文本的形态：JSON 对象树，或按节分组的行式键值。</summary>
public enum ConfigFormatKind { JsonWithMarkers, LineOriented }

/// <summary>
/// 假 Agent 的身份字段与适配声明（合成值）：条目、产品、原名、版本、架构、配置格式与文件名、
/// 获授权字段（以点分路径书写）、保留区、是否需重启、官方来源日期与证据状态。
/// </summary>
public sealed record MockAgentDefinition(
    string EntryId,
    string ProductId,
    string OriginalName,
    string Version,
    string Architecture,
    ConfigFormatKind Format,
    string ConfigFileName,
    IReadOnlyList<string> OwnedFields,
    IReadOnlyList<string> PreservedAreas,
    bool RequiresRestart,
    string OfficialSourceDate,
    AdapterEvidenceStatus EvidenceStatus);

/// <summary>两种夹具 Agent：单文件 JSON 与行式文本。二者都没有官方来源，证据状态保持未验证。</summary>
public static class MockAgents
{
    /// <summary>
    /// The owned paths match the alpha provider in NormalJson. The preserved areas name the parts
    /// of the template the adapter does not own.
    /// </summary>
    public static MockAgentDefinition JsonSingle { get; } = new(
        "MOCK-JSON-SINGLE", "mock-agent-json", "MockAgent JSON 夹具", "0.0.0-fixture", "x64",
        ConfigFormatKind.JsonWithMarkers, "model.json",
        ["models.providers.alpha.baseUrl", "models.providers.alpha.apiKey"],
        ["models.providers.other", "mcp", "skills", "permissions", "userCustom"],
        RequiresRestart: false, OfficialSourceDate: string.Empty, AdapterEvidenceStatus.Unverified);

    /// <summary>
    /// The owned paths resolve to the [providers.alpha] section and its keys in NormalLineOriented.
    /// </summary>
    public static MockAgentDefinition LineOriented { get; } = new(
        "MOCK-LINE-ORIENTED", "mock-agent-line", "MockAgent 行式夹具", "0.0.0-fixture", "x64",
        ConfigFormatKind.LineOriented, "config.toml",
        ["providers.alpha.baseUrl", "providers.alpha.apiKey"],
        ["providers.other", "userCustom", "comments"],
        RequiresRestart: false, OfficialSourceDate: string.Empty, AdapterEvidenceStatus.Unverified);
}

/// <summary>
/// 落在真实磁盘上的假 Agent：自己的目录与一份原生配置文件。空配置文本表示 ABSENT（不建文件）。
/// 直接写入只供夹具制造场景，不经过事务引擎。
/// </summary>
public sealed class MockAgent
{
    /// <summary>
    /// Used for both reads and writes, so fixture files carry no byte order mark and hashes of the
    /// file and of the text agree.
    /// </summary>
    private static readonly System.Text.UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);

    /// <summary>
    /// Private, so instances come only from Create, which passes the root already resolved to a
    /// full path.
    /// </summary>
    private MockAgent(string root, MockAgentDefinition definition)
    {
        Root = root;
        Definition = definition;
        ConfigPath = Path.Combine(root, definition.ConfigFileName);
    }

    public string Root { get; }

    public MockAgentDefinition Definition { get; }

    public string ConfigPath { get; }

    /// <summary>
    /// Checks the disk on every access, so it reflects files written or deleted after Create.
    /// </summary>
    public bool ConfigExists => File.Exists(ConfigPath);

    /// <summary>
    /// The root is created; a non-empty text is written without BOM, so Sha256OfFile equals
    /// Sha256OfText of it. An empty text leaves the target ABSENT, removing a file left by an
    /// earlier build into the same root.
    /// </summary>
    public static MockAgent Create(string root, MockAgentDefinition definition, string configText)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(configText);
        // The root is normalized before ConfigPath is combined from it, so every path the agent
        // exposes is absolute.
        var agent = new MockAgent(Path.GetFullPath(root), definition);
        Directory.CreateDirectory(agent.Root);
        if (configText.Length > 0)
        {
            agent.WriteConfigDirect(configText);
        }
        else if (agent.ConfigExists)
        {
            File.Delete(agent.ConfigPath);
        }
        return agent;
    }

    /// <summary>
    /// Throws when the file is missing. PreviewAsync checks ConfigExists before calling it.
    /// </summary>
    public string ReadConfig() => File.ReadAllText(ConfigPath, Utf8NoBom);

    /// <summary>"ABSENT" for a missing target, as the transaction engine writes it.</summary>
    public string CurrentSha256() => ConfigExists ? Sha256OfFile(ConfigPath) : "ABSENT";

    /// <summary>
    /// Reports a null hash for a missing file, unlike CurrentSha256, which returns "ABSENT".
    /// </summary>
    public ConfigTargetFile Target() =>
        new(ConfigPath, ConfigExists, ConfigExists ? Sha256OfFile(ConfigPath) : null, ConfigScope.User);

    public void WriteConfigDirect(string text) => File.WriteAllText(ConfigPath, text, Utf8NoBom);

    /// <summary>
    /// Appends without a BOM, and creates the file if it is missing, so an ABSENT target can be
    /// turned into an existing one.
    /// </summary>
    public void AppendConfigDirect(string text) => File.AppendAllText(ConfigPath, text, Utf8NoBom);

    /// <summary>Lower-case hex SHA-256 of the UTF-8 bytes without BOM.</summary>
    public static string Sha256OfText(string text) => OfflineMockTarget.Sha256OfText(text);

    /// <summary>
    /// Delegates to OfflineMockTarget, so this hash and the text hash use the same helper.
    /// </summary>
    public static string Sha256OfFile(string path) => OfflineMockTarget.Sha256OfFile(path);
}
