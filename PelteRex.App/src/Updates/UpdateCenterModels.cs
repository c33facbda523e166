/*
 * Holds the display models for an update-center view. UpdateCenterRow stores one agent's package
 * facts and init-only capability flags, and works out every caption, icon and colour from them, so
 * the view binds to computed properties instead of formatting values itself. The two
 * event-argument classes carry either a requested action with the selected row id, or just a new
 * selection id. UpdateCenterUiState is an immutable snapshot of the whole panel, including which
 * actions are enabled.
 */
namespace PelteRex.App.Updates;

/// <summary>WPF 行模型。安装核验不由下载安装包存在或缓存摘要推断，避免未知状态变成虚假的“完整可用”。</summary>
public sealed record UpdateCenterRow(string Id, string Name, string InstalledVersion, string RecommendedVersion,
    string Architecture, long PackageSize, string DownloadState, string ConfigState)
{
    public string InstallVerificationState { get; init; } = "尚未验证安装";
    /// <summary>
    /// Defaults to false. It alone yields the "已下载" caption and the green status colours, so it
    /// must be set explicitly once the cached package is verified.
    /// </summary>
    public bool IsCachedPackageVerified { get; init; } = false;
    public string AlphaCompatibilityState { get; init; } = "未验证（不能由安装包存在推断）";
    public bool CanDownload { get; init; } = true;
    public bool CanPause { get; init; }
    public bool CanResume { get; init; }
    public bool CanCancelDelete { get; init; }
    /// <summary>
    /// Computed again through AgentGuide.For on every read, so RowDescription calls it once for the
    /// comparison and again for the text.
    /// </summary>
    public AgentGuide Guide => AgentGuide.For(Id);
    public string IconPath => OfficialAgentIcons.SourceFor(Id) ?? string.Empty;
    /// <summary>
    /// Any size of zero or less counts as unknown and shows the pending text instead of a formatted
    /// size.
    /// </summary>
    public string PackageSizeText => PackageSize > 0 ? FormatBytes(PackageSize) : "待核验";
    /// <summary>
    /// Names match exactly and case-sensitively. Any other name uses its first character, and a
    /// null or empty name falls back to "A".
    /// </summary>
    public string IconText => Name switch
    {
        "ChatGPT" => "G",
        "Claude" => "C",
        "DeepSeek" => "D",
        "Gemini" => "✦",
        "Meta AI" => "M",
        "豆包" => "豆",
        "通义千问" => "Q",
        "Kimi" => "K",
        "Ollama" => "O",
        "workbuddy" => "W",
        _ => string.IsNullOrEmpty(Name) ? "A" : Name[..1],
    };
    public string IconBackground => Name switch
    {
        "ChatGPT" => "#173F34",
        "Claude" => "#F1E1D6",
        "DeepSeek" => "#346AC5",
        "豆包" => "#D9EDE4",
        "通义千问" => "#E8DFFD",
        "Meta AI" => "#E1EDFF",
        "Gemini" => "#E3EAFB",
        "Kimi" => "#292F32",
        "Ollama" => "#E6E8E5",
        "workbuddy" => "#F9EAAE",
        _ => "#E8EDEC",
    };
    public string IconForeground => Name switch
    {
        "ChatGPT" or "DeepSeek" or "Kimi" => "#FFFFFF",
        "Claude" => "#93553E",
        "豆包" => "#246D56",
        "通义千问" => "#6549AB",
        "Meta AI" => "#2862BA",
        "Gemini" => "#4F65B3",
        "workbuddy" => "#7C651E",
        _ => "#3E5D52",
    };
    public string InstalledVersionCaption => InstalledVersion == "尚未检测" ? "未检测" : InstalledVersion;
    /// <summary>
    /// Both checks are ordinal: a value that starts with "等待" or contains "无适用" is replaced by
    /// "待上架".
    /// </summary>
    public string RecommendedVersionCaption => RecommendedVersion.StartsWith("等待", StringComparison.Ordinal)
        || RecommendedVersion.Contains("无适用", StringComparison.Ordinal) ? "待上架" : RecommendedVersion;
    /// <summary>
    /// For example, "x64" becomes "Windows · x64", while plain "Windows" is not repeated.
    /// </summary>
    public string PlatformCaption => Architecture == "Windows" ? "Windows" : $"Windows · {Architecture}";
    public string RowDescription => Guide != AgentGuide.Unknown
        ? Guide.ShortDescription
        : PackageSize <= 0 ? "桌面版安装包待核验" : $"Windows 桌面版 · {PackageSizeText}";
    /// <summary>
    /// Checks run in priority order: verified, then resumable (paused), then pausable
    /// (downloading), then downloadable. A row with none of these reads as not yet listed.
    /// </summary>
    public string DownloadStatusCaption => IsCachedPackageVerified ? "已下载"
        : CanResume ? "已暂停"
        : CanPause ? "下载中"
        : CanDownload ? "可下载"
        : "待上架";
    /// <summary>
    /// A verified package wins. Otherwise a row that can download or pause gets the same active
    /// background.
    /// </summary>
    public string StatusBackground => IsCachedPackageVerified ? "#E7F5EF" : CanDownload || CanPause ? "#EDF0FF" : "#F1F3F7";
    public string StatusForeground => IsCachedPackageVerified ? "#1F7458" : CanDownload || CanPause ? "#276F57" : "#6C7972";
    private static string FormatBytes(long bytes)
    {
        var units = new[] { "B", "KB", "MB", "GB", "TB" };
        double value = bytes; int index = 0;
        // Divides by 1024 until the value drops below 1024 or TB is reached. For example, 1536
        // becomes 1.5 and prints "1.5 KB".
        while (value >= 1024 && index < units.Length - 1) { value /= 1024; index++; }
        return $"{value:0.##} {units[index]}";
    }
}

public sealed class UpdateCenterActionRequestedEventArgs : EventArgs
{
    public UpdateCenterActionRequestedEventArgs(UpdateCenterAction action, string selectedId)
    {
        Action = action; SelectedId = selectedId;
    }
    public UpdateCenterAction Action { get; }
    public string SelectedId { get; }
}

public sealed class UpdateCenterSelectionChangedEventArgs : EventArgs
{
    public UpdateCenterSelectionChangedEventArgs(string selectedId) => SelectedId = selectedId;
    public string SelectedId { get; }
}

/// <summary>传给控件的显示状态快照。</summary>
public sealed record UpdateCenterUiState(int RowCount, string SelectedId, string Status, string DownloadDirectory,
    bool IsBusy, bool IsReadOnly, string ReadOnlyReason, bool IsProgressIndeterminate, double ProgressPercent, string ProgressText,
    IReadOnlyDictionary<UpdateCenterAction, bool> EnabledActions);

/// <summary>软件库视图可请求的动作。</summary>
public enum UpdateCenterAction { Refresh, Download, Resume, Pause, Cancel, SelectFolder, OpenInstaller }
