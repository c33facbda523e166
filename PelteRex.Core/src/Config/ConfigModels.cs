/*
 * Immutable records passed through the config flow: a draft holds non-secret fields plus the
 * secret, a preview lists target files and field changes before writing, and the apply and restore
 * outcomes report per-file journal results.
 */
using PelteRex.Core.Secrets;
using PelteRex.Core.Transactions;

namespace PelteRex.Core.Config;

public sealed record ConfigPreview(
    string TransactionId,
    string AdapterId,
    string EntryId,
    IReadOnlyList<ConfigTargetFile> Targets,
    IReadOnlyList<ConfigFieldChange> Changes,
    string ChineseSummary,
    bool RequiresPlaintextDisclosure,
    string? PlaintextDisclosureText,
    IReadOnlyList<string> Warnings,
    bool Blocked = false,
    string BlockReason = "")
{
    public bool HasTargets => Targets.Count > 0;

    public bool HasChanges => Changes.Count > 0;
}

public sealed record ApplyOutcome(
    ApplyOutcomeKind Kind,
    string TransactionId,
    IReadOnlyList<JournalFileOutcome> Files,
    string ChineseMessage)
{
    /// <summary>
    /// Only the ConfigWritten kind counts as written, and every other kind yields false.
    /// </summary>
    public bool IsConfigWritten => Kind == ApplyOutcomeKind.ConfigWritten;
}

public sealed record RestoreOutcome(
    ApplyOutcomeKind Kind,
    string TransactionId,
    TransactionPhase AggregatePhase,
    IReadOnlyList<JournalFileOutcome> Files,
    string ChineseMessage);

public sealed record ConfigDraft(
    string EntryId,
    string AdapterId,
    string PresetKey,
    string ServiceKind,
    IReadOnlyDictionary<string, string> NonSecretFields,
    SecretValue Secret);
