namespace PelteRex.Core.Config;

/// <summary>
/// One field change produced by <see cref="INativeConfigAdapter.PreviewAsync(ConfigDraft, System.Threading.CancellationToken)"/>.
/// Masked-before/after MUST come through <see cref="PelteRex.Core.Secrets.SecretMasker"/>; sensitive diffs MUST be masked.
/// </summary>
public sealed record ConfigFieldChange(
    string FieldPath,
    string? BeforeMasked,
    string? AfterMasked,
    bool IsSecret);
