/*
 * Hosts a WPF panel that runs two separate one-shot lookups: a per-key quota through
 * AlphaQuotaClient, and an account balance through AlphaAccountClient from a token and a numeric
 * user ID. Each lookup copies its secret out of its input box and clears the box before awaiting
 * the client. It keeps the inputs locked until the call ends. Generation counters tie each awaited
 * result to the query that started it, so a result that arrives after a Reset or a newer query is
 * dropped. Loading, unloading, the access switch and the clear buttons all lead into Reset or
 * ResetAccount.
 */
using System;
using System.Windows;
using System.Globalization;
using System.Windows.Controls;
using PelteRex.Core.Alpha;

namespace PelteRex.App.Alpha;

/// <summary>
/// One-shot Alpha access/API balance input. Every input stays transient; successful read-only access does not store it.
/// </summary>
public partial class AlphaQuotaPanel : UserControl
{
    private readonly AlphaQuotaClient _quotaClient;
    private readonly AlphaAccountClient _accountClient;
    private readonly TimeSpan _cooldown;
    /// <summary>
    /// Token source of the quota query in flight, or null; Reset cancels it so a pending
    /// GetQuotaAsync can stop early.
    /// </summary>
    private System.Threading.CancellationTokenSource? _inflight;
    private System.Threading.CancellationTokenSource? _accountInflight;
    /// <summary>
    /// MinValue makes the first cooldown check pass, since UtcNow minus MinValue is far larger than
    /// any cooldown.
    /// </summary>
    private DateTimeOffset _lastQueryAt = DateTimeOffset.MinValue;
    private DateTimeOffset _lastAccountQueryAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Incremented by every Reset and every started quota query; an awaiting query compares its
    /// captured value to this one to learn whether it is still current.
    /// </summary>
    private long _generation;
    private long _accountGeneration;
    /// <summary>
    /// True while the code itself clears boxes, so the change handlers ignore those edits; without
    /// it, clearing ApiKeyBox inside RefreshAsync would hit the _refreshing branch of
    /// OnApiKeyChanged and Reset the query just started.
    /// </summary>
    private bool _clearing;
    private bool _refreshing;
    private bool _accountRefreshing;

    /// <summary>Creates the panel with a bounded one-shot refresh.</summary>
    public AlphaQuotaPanel() : this(new AlphaQuotaClient(), new AlphaAccountClient(), TimeSpan.FromSeconds(3)) { }
    /// <summary>
    /// The internal constructors let callers supply their own clients and cooldown; the shorter
    /// overloads fall back to a new AlphaAccountClient and a three-second cooldown.
    /// </summary>
    internal AlphaQuotaPanel(AlphaQuotaClient client) : this(client, new AlphaAccountClient(), TimeSpan.FromSeconds(3)) { }
    internal AlphaQuotaPanel(AlphaQuotaClient client, TimeSpan cooldown)
        : this(client, new AlphaAccountClient(), cooldown) { }

    /// <summary>
    /// The field initializer runs before any constructor body, so the Reset call in the constructor
    /// already sees true here.
    /// </summary>
    private bool _accessAllowed = true;

    internal AlphaQuotaPanel(AlphaQuotaClient client, AlphaAccountClient accountClient, TimeSpan cooldown)
    {
        _quotaClient = client ?? throw new ArgumentNullException(nameof(client));
        _accountClient = accountClient ?? throw new ArgumentNullException(nameof(accountClient));
        // A zero cooldown is accepted and turns off the throttle, because elapsed time is then
        // never below it.
        if (cooldown < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(cooldown));
        }
        _cooldown = cooldown;
        // InitializeComponent must run before Reset, which reads and writes the named controls it
        // creates.
        InitializeComponent();
        // Resetting on Loaded and Unloaded means no typed key, token or shown result outlives the
        // panel leaving and rejoining the visual tree.
        Loaded += (_, _) => Reset();
        Unloaded += (_, _) => Reset();
        Reset();
    }

    /// <summary>Allows or disables one-shot key input and remote balance checks from a loaded read-only model.</summary>
    public void SetAccessAllowed(bool accessAllowed)
    {
        // Resets even when the value is unchanged, so any call drops typed input and cancels both
        // queries.
        _accessAllowed = accessAllowed;
        Reset();
    }

    private void Reset()
    {
        // Bumping both generations makes every pending query skip its result and its finally
        // clean-up, since those belong to this reset now.
        _generation++;
        _inflight?.Cancel();
        _inflight = null;
        _accountGeneration++;
        _accountInflight?.Cancel();
        _accountInflight = null;
        _refreshing = false;
        _accountRefreshing = false;
        _clearing = true;
        try
        {
            ApiKeyBox.Clear();
            VisibleKeyBox.Clear();
            AccountTokenBox.Clear();
            AccountUserIdBox.Clear();
            VisibleKeyBox.Visibility = Visibility.Collapsed;
            ApiKeyBox.IsEnabled = _accessAllowed;
            AccountTokenBox.IsEnabled = AccountUserIdBox.IsEnabled = _accessAllowed;
            // VisibleKeyBox and its show button start disabled in every state, including when
            // access is allowed.
            VisibleKeyBox.IsEnabled = ShowKeyButton.IsEnabled = false;
            ClearKeyButton.IsEnabled = RefreshButton.IsEnabled = false;
            AccountClearButton.IsEnabled = AccountRefreshButton.IsEnabled = false;
            QuotaText.Text = "—";
            AccountAmountText.Text = "—";
            QuotaStateText.Text = "此 Key 额度未查询";
            KeyInputStateText.Text = _accessAllowed ? "尚未输入 Key" : "只读状态，不接收 Key";
            AccountInputStateText.Text = _accessAllowed ? "尚未输入账号授权" : "只读状态，不接收账号授权";
            AccountDetailText.Text = "账号剩余额度尚未查询";
            StatusText.Text = _accessAllowed
                ? "不读取浏览器登录信息；PelteRex 不主动保存此 Key。"
                : "目录或授权门禁未通过，当前为只读状态；不会发送查询请求。";
        }
        finally
        {
            _clearing = false;
        }
    }

    private void OnApiKeyChanged(object sender, RoutedEventArgs e)
    {
        if (_clearing)
        {
            return;
        }
        // Any key edit while read-only or while a query runs throws away all state, cancelling
        // that query.
        if (!_accessAllowed || _refreshing)
        {
            Reset();
            return;
        }
        using System.Security.SecureString secure = ApiKeyBox.SecurePassword;
        int length = secure.Length;
        KeyInputStateText.Text = length == 0 ? "尚未输入 Key" : $"已输入 Key（{length} 字符，已遮挡）";
        RefreshButton.IsEnabled = ClearKeyButton.IsEnabled = length > 0;
        // Any change to the key hides the earlier quota, because it may belong to another key.
        QuotaText.Text = "—";
        QuotaStateText.Text = "此 Key 额度未查询";
    }

    private void OnVisibleKeyChanged(object sender, TextChangedEventArgs e)
    {
        // Any text that reaches VisibleKeyBox is wiped at once, so that box stays empty; the
        // clear's own change event returns early on the empty text.
        if (_clearing || VisibleKeyBox.Text.Length == 0)
        {
            return;
        }
        _clearing = true;
        try { VisibleKeyBox.Clear(); }
        finally { _clearing = false; }
    }

    private void OnAccountTokenChanged(object sender, RoutedEventArgs e) => UpdateAccountInputState();
    private void OnAccountUserIdChanged(object sender, TextChangedEventArgs e) => UpdateAccountInputState();

    /// <summary>
    /// Both account inputs share this check: it enables the query button only for a token and a
    /// positive ID, and hides any earlier balance.
    /// </summary>
    private void UpdateAccountInputState()
    {
        if (_clearing)
        {
            return;
        }
        if (!_accessAllowed || _accountRefreshing)
        {
            ResetAccount();
            return;
        }
        using System.Security.SecureString secure = AccountTokenBox.SecurePassword;
        bool hasToken = secure.Length > 0;
        // NumberStyles.None accepts digits only: "42" passes, while " 42", "+42" and "1,000" fail;
        // "0" parses but is rejected by id > 0, and values past int.MaxValue fail TryParse.
        bool hasId = int.TryParse(AccountUserIdBox.Text, NumberStyles.None, CultureInfo.InvariantCulture, out int id) && id > 0;
        AccountRefreshButton.IsEnabled = hasToken && hasId;
        // Clear is enabled once either field holds text, even when the ID is not valid.
        AccountClearButton.IsEnabled = hasToken || AccountUserIdBox.Text.Length > 0;
        AccountInputStateText.Text = !hasToken ? "尚未输入系统访问令牌" : hasId ? "账号授权已填写（令牌已遮挡）" : "已输入令牌（已遮挡）；请填写账号 ID";
        AccountAmountText.Text = "—";
        AccountDetailText.Text = "账号剩余额度尚未查询";
    }

    /// <summary>
    /// Resets only the account half; the key, its quota and _generation are left as they are.
    /// </summary>
    private void ResetAccount()
    {
        _accountGeneration++;
        _accountInflight?.Cancel();
        _accountInflight = null;
        _accountRefreshing = false;
        _clearing = true;
        try
        {
            AccountTokenBox.Clear();
            AccountUserIdBox.Clear();
            AccountTokenBox.IsEnabled = AccountUserIdBox.IsEnabled = _accessAllowed;
            AccountRefreshButton.IsEnabled = AccountClearButton.IsEnabled = false;
            AccountInputStateText.Text = _accessAllowed ? "尚未输入账号授权" : "只读状态，不接收账号授权";
            AccountAmountText.Text = "—";
            AccountDetailText.Text = "账号剩余额度尚未查询";
        }
        finally { _clearing = false; }
    }

    /// <summary>
    /// The show button only empties VisibleKeyBox; no key text is ever copied into it.
    /// </summary>
    private void OnShowKeyClick(object sender, RoutedEventArgs e) => VisibleKeyBox.Clear();

    private void OnClearClick(object sender, RoutedEventArgs e) => Reset();

    private void OnAccountClearClick(object sender, RoutedEventArgs e) => ResetAccount();

    /// <summary>
    /// async void is needed for the event signature; RefreshAsync catches the client's exceptions
    /// itself.
    /// </summary>
    private async void OnRefreshClick(object sender, RoutedEventArgs e) => await RefreshAsync();

    private async void OnAccountRefreshClick(object sender, RoutedEventArgs e) => await RefreshAccountAsync();

    /// <summary>
    /// Guards run in order: read-only access resets everything, a running query makes the click do
    /// nothing, then the cooldown, then an empty key. With a 3 s cooldown, a query at t=0 makes a
    /// click at t=2 show the wait message, while a click at t=3 goes ahead.
    /// </summary>
    internal async System.Threading.Tasks.Task RefreshAsync()
    {
        if (!_accessAllowed)
        {
            Reset();
            return;
        }
        if (_refreshing)
        {
            return;
        }
        if (DateTimeOffset.UtcNow - _lastQueryAt < _cooldown)
        {
            StatusText.Text = "请稍候再查询，避免重复请求。";
            return;
        }

        // The key is copied out and the box cleared before the await, so the box is empty while
        // the request runs.
        string key = ApiKeyBox.Password;
        if (string.IsNullOrWhiteSpace(key))
        {
            StatusText.Text = "请先输入 Alpha API Key。";
            return;
        }

        long generation = ++_generation;
        System.Threading.CancellationTokenSource cancellation = new();
        _inflight = cancellation;
        _refreshing = true;
        // The cooldown clock starts only once a non-empty key passes every guard, and it counts
        // from the start of the query, not its end.
        _lastQueryAt = DateTimeOffset.UtcNow;
        _clearing = true;
        try { ApiKeyBox.Clear(); }
        finally { _clearing = false; }
        ApiKeyBox.IsEnabled = false;
        RefreshButton.IsEnabled = false;
        // While the query runs, Clear acts as cancel: OnClearClick calls Reset, which cancels this
        // token and bumps the generation.
        ClearKeyButton.IsEnabled = true;
        KeyInputStateText.Text = "Key 已从输入框清除";
        QuotaText.Text = "—";
        QuotaStateText.Text = "此 Key 额度查询中";
        StatusText.Text = "正在查询此 Key 的额度，不读取账号登录态。";

        try
        {
            AlphaQuotaResult outcome = await _quotaClient.GetQuotaAsync(key, cancellation.Token);
            // A Reset or newer query since the await makes this result stale, so it is dropped
            // without touching the display.
            if (generation != _generation)
            {
                return;
            }
            if (!outcome.Succeeded || outcome.Quota is null)
            {
                QuotaStateText.Text = "此 Key 额度未读出";
                StatusText.Text = outcome.ErrorMessage;
                return;
            }

            // "0.##" keeps at most two decimals and drops trailing zeros: 12.50 shows as "12.5"
            // and 7 as "7".
            QuotaText.Text = outcome.Quota.UnlimitedQuota ? "无限（此 Key）" : outcome.Quota.TotalAvailable.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            QuotaStateText.Text = "此 Key 剩余额度（非账号余额）";
            StatusText.Text = "数字单位以 Alpha 官网为准；账号余额请在下方使用官网账号授权查询。";
        }
        catch (OperationCanceledException)
        {
            // Status is written only when no Reset has happened since the await; otherwise the
            // text Reset wrote is kept.
            if (generation == _generation)
            {
                StatusText.Text = "查询已取消。";
            }
        }
        catch (Exception)
        {
            if (generation == _generation)
            {
                QuotaStateText.Text = "此 Key 额度未读出";
                StatusText.Text = "查询失败，请稍后重试。";
            }
        }
        finally
        {
            // Releases the local reference to the key once the request is over.
            key = string.Empty;
            cancellation.Dispose();
            // Only a query that is still current restores the input; otherwise a later Reset or
            // query now owns these fields.
            if (generation == _generation)
            {
                _inflight = null;
                _refreshing = false;
                // RefreshButton stays off here; OnApiKeyChanged turns it on again once a new key
                // is typed.
                ApiKeyBox.IsEnabled = _accessAllowed;
                ClearKeyButton.IsEnabled = false;
            }
        }
    }

    /// <summary>
    /// Mirrors RefreshAsync for the account half, using _accountGeneration, _accountInflight and
    /// its own cooldown clock.
    /// </summary>
    internal async System.Threading.Tasks.Task RefreshAccountAsync()
    {
        // Read-only access calls the full Reset, not ResetAccount, so the key half is cleared too.
        if (!_accessAllowed)
        {
            Reset();
            return;
        }
        if (_accountRefreshing)
        {
            return;
        }
        if (DateTimeOffset.UtcNow - _lastAccountQueryAt < _cooldown)
        {
            AccountDetailText.Text = "请稍候再查询账号余额，避免重复请求。";
            return;
        }
        string accessToken = AccountTokenBox.Password;
        // Uses the same digit-only, positive-ID rule as UpdateAccountInputState, checked again
        // here for callers that skip the button.
        if (string.IsNullOrWhiteSpace(accessToken) || !int.TryParse(AccountUserIdBox.Text, NumberStyles.None, CultureInfo.InvariantCulture, out int userId) || userId <= 0)
        {
            AccountDetailText.Text = "请填写系统访问令牌和官网账号 ID。";
            return;
        }
        long generation = ++_accountGeneration;
        System.Threading.CancellationTokenSource cancellation = new();
        _accountInflight = cancellation;
        _accountRefreshing = true;
        _lastAccountQueryAt = DateTimeOffset.UtcNow;
        _clearing = true;
        try { AccountTokenBox.Clear(); AccountUserIdBox.Clear(); }
        finally { _clearing = false; }
        AccountTokenBox.IsEnabled = AccountUserIdBox.IsEnabled = false;
        AccountRefreshButton.IsEnabled = false;
        AccountClearButton.IsEnabled = true;
        AccountInputStateText.Text = "账号令牌已从输入框清除";
        AccountAmountText.Text = "—";
        AccountDetailText.Text = "正在查询 Alpha 账号剩余额度，不使用模型 API Key。";
        try
        {
            AlphaAccountBalanceResult outcome = await _accountClient.GetAccountBalanceAsync(accessToken, userId, cancellation.Token);
            if (generation != _accountGeneration)
            {
                return;
            }
            if (!outcome.Succeeded || outcome.Balance is null)
            {
                AccountDetailText.Text = outcome.ErrorMessage;
                return;
            }
            // Remaining is formatted like the key quota and followed by the unit, so 25.5 with
            // unit U shows "25.5 U".
            AccountAmountText.Text = outcome.Balance.Remaining.ToString("0.##", CultureInfo.InvariantCulture) + " " + outcome.Balance.DisplayUnit;
            AccountDetailText.Text = "Alpha 账号剩余额度（含赠送及充值；非可提现现金）。";
        }
        catch (OperationCanceledException)
        {
            if (generation == _accountGeneration) { AccountDetailText.Text = "账号余额查询已取消。"; }
        }
        catch (Exception)
        {
            if (generation == _accountGeneration) { AccountDetailText.Text = "账号余额查询失败，请到 Alpha 官网核对。"; }
        }
        finally
        {
            accessToken = string.Empty;
            cancellation.Dispose();
            if (generation == _accountGeneration)
            {
                _accountInflight = null;
                _accountRefreshing = false;
                AccountTokenBox.IsEnabled = AccountUserIdBox.IsEnabled = _accessAllowed;
                AccountClearButton.IsEnabled = false;
            }
        }
    }

    /// <summary>
    /// Builds a snapshot in which the secrets appear only as presence flags from SecurePassword
    /// lengths and the length of VisibleKeyBox's text; both SecureString copies are disposed on
    /// return.
    /// </summary>
    internal AlphaQuotaUiState CaptureUiState()
    {
        using System.Security.SecureString secure = ApiKeyBox.SecurePassword;
        using System.Security.SecureString accountSecure = AccountTokenBox.SecurePassword;
        return new AlphaQuotaUiState(
            secure.Length > 0,
            QuotaText.Text,
            QuotaStateText.Text,
            StatusText.Text,
            KeyInputStateText.Text,
            RefreshButton.IsEnabled,
            _accessAllowed,
            _refreshing,
            VisibleKeyBox.IsVisible,
            VisibleKeyBox.Text.Length,
            accountSecure.Length > 0,
            AccountRefreshButton.IsEnabled,
            _accountRefreshing,
            AccountAmountText.Text,
            AccountDetailText.Text,
            AccountInputStateText.Text);
    }
}

/// <summary>
/// Snapshot of the panel for the checks: secrets appear only as presence flags and lengths.
/// </summary>
internal sealed record AlphaQuotaUiState(
    bool HasKey,
    string Quota,
    string QuotaState,
    string Status,
    string KeyInputState,
    bool RefreshEnabled,
    bool AccessAllowed,
    bool IsRefreshing,
    bool IsKeyVisible,
    int PlaintextLength,
    bool HasAccountToken,
    bool AccountRefreshEnabled,
    bool IsAccountRefreshing,
    string AccountAmount,
    string AccountDetail,
    string AccountInputState);
