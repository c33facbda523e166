/*
 * Prepares and, only in isolated fixture mode, writes an update of two fields (the API key and
 * base URL) in one explicitly given JSON file that must lie under an allowed root. PreviewAsync
 * validates the draft and reads the current file, or an empty template when the file is absent. It
 * builds the edited text through PreservingConfigEditor and, in fixture mode, caches that text as
 * a pending write with a validator. ApplyAsync hands the cached write to ConfigTransactionEngine
 * only when the caller's preview matches it, while production-gate mode never writes or restores.
 * A generation counter guarded by one lock lets a newer preview, a cancellation or Dispose
 * invalidate older plans, and each discarded plan has its plaintext bytes zeroed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using PelteRex.Core.Config;
using PelteRex.Core.Media;
using PelteRex.Core.Paths;
using PelteRex.Core.Transactions;

namespace PelteRex.Core.Config.Desktop;

public sealed class OpenCodeDesktopImportAdapter : INativeConfigAdapter, IDisposable
{
    public const string AdapterId = "opencode-desktop-json-import-v1";
    public const string ProductId = "ADD-31";
    public const string ApiKeyField = "provider.openai.options.apiKey";
    public const string BaseUrlField = "provider.openai.options.baseURL";
    public const string BaseUrlSlot = "baseURL";
    /// <summary>
    /// Stands in for a missing target file so the editor always finds both option paths to fill;
    /// its apiKey and baseURL start empty.
    /// </summary>
    private const string EmptyImportTemplate = "{\n  \"$schema\": \"https://opencode.ai/config.json\",\n  \"provider\": {\n    \"openai\": {\n      \"options\": {\n        \"apiKey\": \"\",\n        \"baseURL\": \"\"\n      }\n    }\n  }\n}";
    /// <summary>
    /// The two writable fields listed here are the same ApiKeyField and BaseUrlField that
    /// PreviewAsync edits.
    /// </summary>
    public AdapterBinding Binding { get; } = new(
        AdapterId,
        ProductId,
        "OpenCode Desktop GUI / explicit opencode.json import",
        string.Empty,
        "未冻结",
        "UNFROZEN",
        ConfigScope.Project,
        "OpenCode JSON import (strict JSON subset of documented JSON/JSONC)",
        new[] { ApiKeyField, BaseUrlField },
        new[] { "$schema", "model", "tools", "permission", "mcp", "plugin", "instructions", "provider.openai.models", "provider.openai.name", "provider.openai.npm" },
        RestartRequirement.Unknown,
        "2026-10-10",
        AdapterEvidenceStatus.Unverified);

    private readonly string _targetPath;
    private readonly string _allowedRoot;
    private readonly ConfigTransactionEngine _transactions;
    private readonly OpenCodeDesktopAdapterMode _mode;
    private readonly Func<MediaIdentityResult>? _fixtureIdentity;
    /// <summary>
    /// Guards _pending, _disposed and _previewGeneration; every read or change of those three
    /// happens under this lock.
    /// </summary>
    private readonly object _pendingSync = new();
    private PendingWrite? _pending;
    private bool _disposed;
    /// <summary>
    /// Incremented by each preview, ClearPending and Dispose, so a preview that finishes after any
    /// later one of these cannot store its plan.
    /// </summary>
    private long _previewGeneration;

    public OpenCodeDesktopImportAdapter(
        string explicitTargetPath,
        string explicitAllowedRoot,
        ConfigTransactionEngine transactions,
        OpenCodeDesktopAdapterMode mode = OpenCodeDesktopAdapterMode.ProductionGate,
        Func<MediaIdentityResult>? fixtureIdentity = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(explicitTargetPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(explicitAllowedRoot);
        ArgumentNullException.ThrowIfNull(transactions);
        if (!Enum.IsDefined(mode))
            throw new ArgumentOutOfRangeException(nameof(mode), mode, "未知的 OpenCode Desktop 适配器模式。");
        _targetPath = Path.GetFullPath(explicitTargetPath);
        // Trailing separators are trimmed so the check below appends exactly one; e.g. root
        // "C:\work\" becomes "C:\work", so "C:\work\a.json" passes while "C:\workspace\a.json" and
        // the root itself are rejected.
        _allowedRoot = Path.GetFullPath(explicitAllowedRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        _transactions = transactions;
        _mode = mode;
        _fixtureIdentity = fixtureIdentity;
        if (!_targetPath.StartsWith(_allowedRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("显式目标必须位于显式允许根目录内。", nameof(explicitTargetPath));
        if (_mode == OpenCodeDesktopAdapterMode.IsolatedFixture && _fixtureIdentity is null)
            throw new ArgumentException("隔离夹具模式必须显式提供合成介质身份。", nameof(fixtureIdentity));
    }

    public Task<IReadOnlyList<ConfigTargetFile>> ResolveTargetsAsync(CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        cancellationToken.ThrowIfCancellationRequested();
        // The guard is rerun on every resolve rather than once in the constructor, so it checks
        // the path's current state on disk.
        var check = ReparseAwarePathGuard.Instance.Inspect(_targetPath, _allowedRoot);
        if (!check.Ok) throw new InvalidOperationException("显式目标路径未通过物理路径守卫：" + check.ChineseMessage);
        var exists = File.Exists(_targetPath);
        return Task.FromResult<IReadOnlyList<ConfigTargetFile>>(new[]
        {
            new ConfigTargetFile(_targetPath, exists, exists ? Sha256(File.ReadAllBytes(_targetPath)) : null, ConfigScope.Project)
        });
    }

    public async Task<ConfigPreview> PreviewAsync(ConfigDraft draft, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(draft);
        long generation;
        // Any older cached plan is dropped before validation, so even a preview that ends up
        // blocked leaves no earlier plaintext behind.
        lock (_pendingSync)
        {
            ThrowIfDisposedLocked();
            _pending?.Dispose();
            _pending = null;
            // The generation is captured here and compared again in ReplacePending after the
            // awaits below.
            generation = ++_previewGeneration;
        }
        cancellationToken.ThrowIfCancellationRequested();
        var transactionId = ConfigTransactionEngine.NewTransactionId();
        var targets = await ResolveTargetsAsync(cancellationToken).ConfigureAwait(false);
        if (!string.Equals(draft.AdapterId, AdapterId, StringComparison.Ordinal) || !string.Equals(draft.EntryId, ProductId, StringComparison.Ordinal))
            return Blocked(transactionId, targets, "草稿条目或适配器标识不匹配。");
        if (draft.Secret is null || draft.Secret.Length == 0 || draft.Secret.IsDisposed)
            return Blocked(transactionId, targets, "没有用户主动输入的 Key，拒绝生成可应用导入文件。");
        // A missing slot or null value becomes an empty string, which ValidateBaseUrl rejects.
        var baseUrl = draft.NonSecretFields.TryGetValue(BaseUrlSlot, out var urlValue) ? urlValue?.Trim() ?? string.Empty : string.Empty;
        var urlProblem = ValidateBaseUrl(baseUrl);
        if (urlProblem is not null)
            return Blocked(transactionId, targets, "模型 API baseURL 无效：" + urlProblem + "；未生成待写计划。");
        var current = File.Exists(_targetPath) ? await File.ReadAllTextAsync(_targetPath, Encoding.UTF8, cancellationToken).ConfigureAwait(false) : EmptyImportTemplate;
        // Only an existing string value that is non-blank and invalid blocks here; unparsable JSON
        // or a non-string value makes TryReadScalar return false and is left to ApplyJson.
        if (TryReadScalar(current, BaseUrlField, out var existingBaseUrl) && !string.IsNullOrWhiteSpace(existingBaseUrl) && ValidateBaseUrl(existingBaseUrl) is not null)
            return Blocked(transactionId, targets, "现有模型 API baseURL 含不安全组成或格式无效，已隐藏原值并拒绝预览。");
        // The plaintext key goes only into the edit list; the change list below uses masks and
        // previews of scheme and host.
        var revealed = draft.Secret.Reveal();
        var edits = new List<FieldEdit> { new FieldEdit(ApiKeyField, revealed), new FieldEdit(BaseUrlField, baseUrl) };
        var edit = PreservingConfigEditor.ApplyJson(current, edits);
        if (!edit.Ok) return Blocked(transactionId, targets, edit.FailureChinese);
        var changes = new List<ConfigFieldChange> { new(ApiKeyField, ExistingSecretMask(current), draft.Secret.MaskedForPreview(), true) };
        changes.Add(new ConfigFieldChange(BaseUrlField, ExistingBaseUrlPreview(current), SafeBaseUrlPreview(baseUrl), false));
        var notes = new List<string> { "只生成/更新显式传入的 opencode.json 导入文件；未搜索 OpenCode Desktop 真实配置或私有数据库。", "官方格式与字段已有公共文档证据，但 Windows Desktop 具体版本、加载路径和真实请求尚未冻结。" };
        var preview = new ConfigPreview(transactionId, AdapterId, ProductId, targets, changes, "OpenCode Desktop：准备显式 opencode.json 导入草稿；生产写入仍受 VerifiedForWrite 门禁阻断。", true, "OpenCode 原生 JSON 的 apiKey 字段需要明文；只写入显式目标和受保护恢复材料，预览不显示明文。", notes, false, string.Empty);
        // Only fixture mode caches a plan, so in production ApplyAsync has nothing to take.
        if (_mode == OpenCodeDesktopAdapterMode.IsolatedFixture)
        {
            // This buffer belongs to the pending write and is zeroed when that write is disposed.
            var after = Encoding.UTF8.GetBytes(edit.UpdatedContent);
            var target = targets[0];
            // The validator pins the hash of this exact edited text, so readback passes only for
            // identical bytes.
            var validator = new OpenCodeDesktopImportValidator(edit.UpdatedContent);
            var pending = new PendingWrite(preview, new PlannedFileWrite(target.Path, target.BaselineAbsent, target.BaselineSha256, after, Sha256(after), "User"), validator);
            // Fails when a newer preview, ClearPending or Dispose moved the generation past the
            // one captured above; the new buffer is then zeroed instead of cached.
            if (!ReplacePending(pending, generation))
                return Blocked(transactionId, targets, "该预览已被更新的请求取代；未缓存旧秘密。");
        }
        return preview;
    }

    public Task<ApplyOutcome> ApplyAsync(ConfigPreview preview, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(preview);
        ThrowIfDisposed();
        // Cancellation is checked before the mode check, so even production clears any pending
        // plan here.
        if (cancellationToken.IsCancellationRequested)
        {
            ClearPending();
            return Task.FromResult(new ApplyOutcome(ApplyOutcomeKind.Cancelled, preview.TransactionId, Array.Empty<JournalFileOutcome>(), "操作已取消；待写秘密计划已清除，未写入。"));
        }
        if (_mode != OpenCodeDesktopAdapterMode.IsolatedFixture)
            return Task.FromResult(new ApplyOutcome(ApplyOutcomeKind.NotImplementedBlocked, preview.TransactionId, Array.Empty<JournalFileOutcome>(), "OpenCode Desktop 版本/路径/真实加载未冻结，VerifiedForWrite 生产门禁未解除；未写入。"));
        // A matching plan is removed from the cache, which makes it single-use; a preview that
        // does not match leaves the cached plan in place.
        var pending = TryTakeMatchingPending(preview);
        if (preview.Blocked || pending is null)
            return Task.FromResult(new ApplyOutcome(ApplyOutcomeKind.BlockedBySafetyCheck, preview.TransactionId, Array.Empty<JournalFileOutcome>(), "预览已阻断、已过期或与缓存计划不一致；未写入。"));
        try
        {
            var identity = _fixtureIdentity!();
            // Hands the engine its own copy of the content, because the finally block zeroes the
            // cached array.
            var write = pending.Write with { NewContent = pending.Write.NewContent.ToArray() };
            var outcome = _transactions.Apply(new ConfigApplyRequest(ProductId, AdapterId, new[] { write }, identity, true, "隔离夹具：OpenCode Desktop JSON 导入文件", pending.Validator, _fixtureIdentity));
            return Task.FromResult(new ApplyOutcome(outcome.Kind, outcome.TransactionId, outcome.Files, outcome.ChineseMessage));
        }
        finally { pending.Dispose(); }
    }

    public Task<RestoreOutcome> RestoreAsync(string transactionId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(transactionId);
        ThrowIfDisposed();
        cancellationToken.ThrowIfCancellationRequested();
        if (_mode != OpenCodeDesktopAdapterMode.IsolatedFixture)
            return Task.FromResult(new RestoreOutcome(ApplyOutcomeKind.NotImplementedBlocked, transactionId, TransactionPhase.RecoveryRequired, Array.Empty<JournalFileOutcome>(), "生产适配器未获 VerifiedForWrite，不执行恢复或写入。"));
        // In fixture mode restore is always requested for an open transaction, with the live
        // session counted as having confirmed the original media.
        var authorization = RecoveryAuthorizationPolicy.Decide(_fixtureIdentity!(), hasOpenTransaction: true, liveSessionConfirmedOriginalMedia: true);
        // Restore needs no cached plan; it works only from the transaction id and the
        // authorization decision.
        var restore = _transactions.Restore(transactionId, authorization);
        return Task.FromResult(new RestoreOutcome(restore.Kind, restore.TransactionId, restore.AggregatePhase, restore.Files, restore.ChineseMessage));
    }

    /// <summary>
    /// Blocked previews carry no changes and set the blocked flag, so ApplyAsync rejects them.
    /// </summary>
    private static ConfigPreview Blocked(string transactionId, IReadOnlyList<ConfigTargetFile> targets, string reason)
        => new(transactionId, AdapterId, ProductId, targets, Array.Empty<ConfigFieldChange>(), "OpenCode Desktop 导入草稿已失败关闭。", false, null, Array.Empty<string>(), true, reason);

    private static string? ValidateBaseUrl(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "缺少 baseURL";
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)) return "baseURL 不是绝对 URL";
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return "baseURL 必须使用 HTTPS";
        if (!string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment)) return "baseURL 不得包含用户信息、查询参数或片段";
        return null;
    }

    /// <summary>
    /// Reports only whether a non-empty key exists, never any part of it.
    /// </summary>
    private static string ExistingSecretMask(string json) => TryReadScalar(json, ApiKeyField, out var value) && value.Length > 0 ? "***已脱敏***（已有值）" : "（空）";
    private static string ExistingBaseUrlPreview(string json) => TryReadScalar(json, BaseUrlField, out var value) ? SafeBaseUrlPreview(value) : "（不存在）";
    private static string SafeBaseUrlPreview(string value) => Uri.TryCreate(value, UriKind.Absolute, out var uri) ? $"{uri.Scheme}://{uri.IdnHost}{(uri.IsDefaultPort ? string.Empty : ":" + uri.Port)}/…" : "（已有值，已隐藏）";

    /// <summary>
    /// Walks the dotted path one segment at a time; a missing segment yields null and false, and
    /// parse or indexing errors of the three listed types also return false.
    /// </summary>
    private static bool TryReadScalar(string json, string path, out string value)
    {
        value = string.Empty;
        try
        {
            JsonNode? node = JsonNode.Parse(json);
            foreach (var part in path.Split('.')) node = node?[part];
            if (node is JsonValue scalar && scalar.TryGetValue<string>(out var text)) { value = text; return true; }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or ArgumentException) { }
        return false;
    }

    /// <summary>
    /// Summary and notes are not compared; targets and changes are compared element by element with
    /// their own equality.
    /// </summary>
    private static bool PreviewMatches(ConfigPreview actual, ConfigPreview expected)
        => string.Equals(actual.TransactionId, expected.TransactionId, StringComparison.Ordinal)
           && string.Equals(actual.AdapterId, expected.AdapterId, StringComparison.Ordinal)
           && string.Equals(actual.EntryId, expected.EntryId, StringComparison.Ordinal)
           && actual.Targets.SequenceEqual(expected.Targets)
           && actual.Changes.SequenceEqual(expected.Changes)
           && actual.Blocked == expected.Blocked;
    /// <summary>
    /// Produces uppercase hex, the same form the validator computes.
    /// </summary>
    private static string Sha256(byte[] bytes) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));

    private bool ReplacePending(PendingWrite next, long generation)
    {
        lock (_pendingSync)
        {
            if (_disposed || generation != _previewGeneration)
            {
                next.Dispose();
                return false;
            }
            _pending?.Dispose();
            _pending = next;
            return true;
        }
    }

    /// <summary>
    /// A caller must present a preview matching the last cached one to obtain the write.
    /// </summary>
    private PendingWrite? TryTakeMatchingPending(ConfigPreview preview)
    {
        lock (_pendingSync)
        {
            if (_pending is null
                || !string.Equals(_pending.Preview.TransactionId, preview.TransactionId, StringComparison.Ordinal)
                || !PreviewMatches(preview, _pending.Preview))
            {
                return null;
            }
            var result = _pending;
            _pending = null;
            return result;
        }
    }

    /// <summary>
    /// Moves the generation forward as well as clearing, so a preview still in flight cannot cache
    /// its plan afterwards.
    /// </summary>
    private void ClearPending()
    {
        lock (_pendingSync)
        {
            _previewGeneration++;
            _pending?.Dispose();
            _pending = null;
        }
    }

    private void ThrowIfDisposed()
    {
        lock (_pendingSync) { ThrowIfDisposedLocked(); }
    }

    private void ThrowIfDisposedLocked() => ObjectDisposedException.ThrowIf(_disposed, this);

    /// <summary>
    /// Repeated calls return early; like ClearPending it moves the generation forward so in-flight
    /// previews discard their plans.
    /// </summary>
    public void Dispose()
    {
        lock (_pendingSync)
        {
            if (_disposed) return;
            _disposed = true;
            _previewGeneration++;
            _pending?.Dispose();
            _pending = null;
        }
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Maps each JSON path to its draft slot: the key comes from the secret, the URL from the
    /// baseURL non-secret field.
    /// </summary>
    public static ConfigFieldMappingSet FieldMappings { get; } = new(AdapterId, ProductId, new[]
    {
        new ConfigFieldMapping(ApiKeyField, "secret", MappingValueKind.Secret, true, "用户主动输入的 Key；仅写入显式导入目标，预览和报告只显示掩码。"),
        new ConfigFieldMapping(BaseUrlField, BaseUrlSlot, MappingValueKind.NonSecret, true, "官方 provider options.baseURL 字段；这是用户主动提供的模型 API 端点，与下载分发服务器域名无关。")
    });
    /// <summary>
    /// Dispose zeroes only the content bytes in place; the preview and validator are kept as they
    /// are.
    /// </summary>
    private sealed record PendingWrite(ConfigPreview Preview, PlannedFileWrite Write, IConfigOutputValidator Validator) : IDisposable
    {
        public void Dispose() => System.Security.Cryptography.CryptographicOperations.ZeroMemory(Write.NewContent);
    }
}
