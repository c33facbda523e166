using System.Windows;
using System.Windows.Controls;

namespace PelteRex.App.Updates;

/// <summary>软件库视图：只显示行、说明与状态，并把用户点击的动作交给 WindowsUpdateController；自身不下载、不写文件。</summary>
public partial class WindowsUpdateCenter : UserControl
{
    /// <summary>
    /// Render indexes this map with every key from EnabledActions, so each action listed there
    /// needs a button here.
    /// </summary>
    private readonly Dictionary<UpdateCenterAction, Button> _buttons;
    private IReadOnlyList<UpdateCenterRow> _rows = Array.Empty<UpdateCenterRow>();
    private string _status = string.Empty;
    private string _downloadDirectory = string.Empty;
    private string? _readOnlyReason;
    private bool _busy;
    private bool _progressIndeterminate;
    private double _progressPercent;
    private string _progressText = string.Empty;

    public WindowsUpdateCenter()
    {
        InitializeComponent();
        _buttons = new Dictionary<UpdateCenterAction, Button>
        {
            [UpdateCenterAction.Refresh] = RefreshButton,
            [UpdateCenterAction.Download] = DownloadButton,
            [UpdateCenterAction.Resume] = ResumeButton,
            [UpdateCenterAction.Pause] = PauseButton,
            [UpdateCenterAction.Cancel] = CancelButton,
            [UpdateCenterAction.SelectFolder] = SelectFolderButton,
            [UpdateCenterAction.OpenInstaller] = OpenInstallerButton,
        };
        foreach (var (action, button) in _buttons)
        {
            // Clicks go through TryTriggerAction, so the enable rules are checked again at the
            // moment of the click.
            button.Click += (_, _) => TryTriggerAction(action);
        }
        // Starts with no folder, which shows the placeholder text.
        SetDownloadDirectory(string.Empty);
        Render();
    }

    /// <summary>Raised only for actions that are enabled at the moment of the click.</summary>
    public event EventHandler<UpdateCenterActionRequestedEventArgs>? ActionRequested;

    /// <summary>Raised by 「查看配置步骤」 for the selected row.</summary>
    public event EventHandler<UpdateCenterSelectionChangedEventArgs>? ConfigurationRequested;

    public IReadOnlyList<UpdateCenterRow> Rows => _rows;

    private UpdateCenterRow? SelectedRow => RowsList.SelectedItem as UpdateCenterRow;

    /// <summary>
    /// The rows are copied, because callers pass a live dictionary view. The selection follows the
    /// selected id into the new rows.
    /// </summary>
    public void SetRows(IEnumerable<UpdateCenterRow> rows)
    {
        // The selected id is read before ItemsSource is replaced, because the replacement drops
        // the old selection. An id missing from the new rows leaves nothing selected.
        var selectedId = SelectedRow?.Id;
        _rows = rows.ToList().AsReadOnly();
        RowsList.ItemsSource = _rows;
        RowsList.SelectedItem = _rows.FirstOrDefault(row => row.Id == selectedId);
        Render();
    }

    public bool TrySelectRow(string id)
    {
        var row = _rows.FirstOrDefault(candidate => candidate.Id == id);
        if (row is null)
        {
            return false;
        }

        RowsList.SelectedItem = row;
        RowsList.ScrollIntoView(row);
        Render();
        return true;
    }

    public void SetStatus(string status)
    {
        _status = status;
        // Status text does not affect which actions are enabled, so no Render is needed.
        StatusText.Text = status;
    }

    /// <summary>A null reason makes the view writable again.</summary>
    public void SetReadOnly(string? reason)
    {
        _readOnlyReason = reason;
        ReadOnlyText.Text = reason ?? string.Empty;
        Render();
    }

    public void SetDownloadDirectory(string text)
    {
        _downloadDirectory = text;
        // Only the display shows the placeholder. CaptureUiState still reports the empty value.
        DownloadDirectoryText.Text = string.IsNullOrEmpty(text) ? "尚未选择文件夹" : text;
    }

    public void SetBusy(bool busy)
    {
        _busy = busy;
        // A busy view starts indeterminate at 0% until SetProgress supplies an expected size.
        _progressIndeterminate = busy;
        if (busy)
        {
            _progressPercent = 0;
            _progressText = "正在处理…";
        }
        Render();
    }

    /// <summary>An unknown or non-positive expected size shows an indeterminate bar.</summary>
    public void SetProgress(long bytesReceived, long? expectedBytes)
    {
        // For example, 512 of 2048 bytes gives 25%. Bytes beyond the expected size are capped at
        // 100%.
        _progressIndeterminate = expectedBytes is not > 0;
        _progressPercent = expectedBytes is > 0 ? Math.Min(100, bytesReceived * 100.0 / expectedBytes.Value) : 0;
        _progressText = expectedBytes is > 0
            ? $"已接收 {bytesReceived} / {expectedBytes} 字节（{_progressPercent:0}%）"
            : $"已接收 {bytesReceived} 字节";
        Render();
    }

    public UpdateCenterUiState CaptureUiState() => new(
        _rows.Count,
        SelectedRow?.Id ?? string.Empty,
        _status,
        _downloadDirectory,
        _busy,
        _readOnlyReason is not null,
        _readOnlyReason ?? string.Empty,
        _progressIndeterminate,
        _progressPercent,
        _progressText,
        EnabledActions());

    /// <summary>Raises ActionRequested and returns true only when the action is enabled now.</summary>
    public bool TryTriggerAction(UpdateCenterAction action)
    {
        // An action missing from the map reads as disabled.
        if (!EnabledActions().GetValueOrDefault(action))
        {
            return false;
        }

        // With no selected row the id is an empty string.
        ActionRequested?.Invoke(this, new UpdateCenterActionRequestedEventArgs(action, SelectedRow?.Id ?? string.Empty));
        return true;
    }

    /// <summary>
    /// Read-only enables nothing. While busy only Pause and Cancel of the selected row stay
    /// reachable; otherwise each row action follows its row flag, and Refresh and SelectFolder are
    /// always enabled.
    /// </summary>
    private Dictionary<UpdateCenterAction, bool> EnabledActions()
    {
        var row = SelectedRow;
        var writable = _readOnlyReason is null;
        // Pause and Cancel depend on writable rather than idle, so they stay usable during a busy
        // download.
        var idle = writable && !_busy;
        return new Dictionary<UpdateCenterAction, bool>
        {
            [UpdateCenterAction.Refresh] = idle,
            [UpdateCenterAction.SelectFolder] = idle,
            [UpdateCenterAction.Download] = idle && row is { CanDownload: true },
            [UpdateCenterAction.Resume] = idle && row is { CanResume: true },
            [UpdateCenterAction.OpenInstaller] = idle && row is { IsCachedPackageVerified: true },
            [UpdateCenterAction.Pause] = writable && row is { CanPause: true },
            [UpdateCenterAction.Cancel] = writable && row is { CanCancelDelete: true },
        };
    }

    private void Render()
    {
        foreach (var (action, enabled) in EnabledActions())
        {
            _buttons[action].IsEnabled = enabled;
        }

        // The bar is indeterminate only while busy. After SetBusy(false) the last percent stays
        // shown.
        DownloadProgress.IsIndeterminate = _busy && _progressIndeterminate;
        DownloadProgress.Value = _progressPercent;
        ProgressText.Text = _progressText;

        var row = SelectedRow;
        var guide = row?.Guide;
        GuideName.Text = row?.Name ?? "请在左侧选择一个软件";
        GuideManufacturer.Text = guide?.Manufacturer ?? string.Empty;
        GuideWhatItDoes.Text = guide?.WhatItDoes ?? string.Empty;
        GuideBestFor.Text = guide?.BestFor ?? string.Empty;
        GuideWhyChoose.Text = guide?.WhyChoose ?? string.Empty;
        GuideBeforeYouStart.Text = guide?.BeforeYouStart ?? string.Empty;
        // Viewing configuration steps needs only a selected row, even when the view is read-only
        // or busy.
        ConfigureSelectedButton.IsEnabled = row is not null;
        TechnicalDetailsText.Text = row is null ? string.Empty : string.Join("\n",
            "已安装版本：" + row.InstalledVersionCaption,
            "推荐版本：" + row.RecommendedVersionCaption,
            "平台：" + row.PlatformCaption,
            "安装包大小：" + row.PackageSizeText,
            "下载：" + row.DownloadState,
            "安装：" + row.InstallVerificationState,
            "配置：" + row.ConfigState,
            "Alpha 兼容：" + row.AlphaCompatibilityState);
    }

    private void OnRowSelectionChanged(object sender, SelectionChangedEventArgs e) => Render();

    private void OnConfigureSelectedClick(object sender, RoutedEventArgs e)
    {
        if (SelectedRow is { } row)
        {
            ConfigurationRequested?.Invoke(this, new UpdateCenterSelectionChangedEventArgs(row.Id));
        }
    }
}
