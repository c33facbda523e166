namespace PelteRex.Core.Config;

/// <summary>
/// One field change produced by <see cref="IProductConfig.MaterializeAsync(string, System.Text.Json.JsonElement, ExternalProductTargetContext, string)"/>.
/// Masked-before/after MUST come through <see cref="SensitiveDataRedactor"/>; sensitive diffs MUST be masked.
/// </summary>
public sealed record ConfigFieldChange(
    string FieldPath,
    string? BeforeMasked,
    string? AfterMasked,
    bool IsSecret);
