namespace PelteRex.Core.Config;

/// <summary>
/// One product's native config adapter: it resolves its target files, builds a masked preview of a
/// draft, and applies or restores through the transaction engine.
/// </summary>
public interface INativeConfigAdapter
{
    AdapterBinding Binding { get; }

    Task<IReadOnlyList<ConfigTargetFile>> ResolveTargetsAsync(CancellationToken cancellationToken);

    Task<ConfigPreview> PreviewAsync(ConfigDraft draft, CancellationToken cancellationToken);

    Task<ApplyOutcome> ApplyAsync(ConfigPreview preview, CancellationToken cancellationToken);

    Task<RestoreOutcome> RestoreAsync(string transactionId, CancellationToken cancellationToken);
}

/// <summary>Checks the content read back from a written target file.</summary>
public interface IConfigOutputValidator
{
    ValidationResult Validate(string filePath, string content);
}
