/*
 * Runs repeatable checks of the WPF quota panel against in-memory HTTP handlers, so the UI can be
 * exercised without a network or real credentials. RunAsync calls each check in a fixed sequence
 * on the STA thread, and each check builds its own panel and handler, so no state carries over
 * from one check to the next. A check drives the panel by setting controls found by name, raising
 * routed events or calling its refresh methods, then reads CaptureUiState and handler counters. It
 * records one pass/fail entry with a diagnostic detail string. Deferred handlers hold a response
 * open, so access can be revoked while a request is still in flight.
 */
namespace PelteRex.App.Startup;

using System.Net;
using System.Net.Http;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using PelteRex.App.Alpha;
using PelteRex.Core.Alpha;

/// <summary>
/// 有界 Key 额度与独立账号余额的可重复检查；仅在测试夹具中使用假凭据和本地 mock 响应。
/// </summary>
internal static class AlphaQuotaUiChecks
{
    /// <summary>
    /// Both values are fixture strings whose text marks them as not real; later checks assert that
    /// neither appears in status, input-state or detail text.
    /// </summary>
    private const string FakeKey = "fixture-key-not-real";
    private const string FakeAccountToken = "fixture-account-token-not-real";
    /// <summary>
    /// Key-usage response with total_available 123.45 and unlimited_quota false; the checks expect
    /// exactly "123.45" as the shown quota after a successful refresh, and expect it absent from
    /// account text.
    /// </summary>
    private const string ValidBody = "{\"code\":true,\"data\":{\"object\":\"token_usage\",\"total_available\":123.45,\"unlimited_quota\":false}}";
    /// <summary>
    /// Status and self responses are paired: self quota 1500000 over quota_per_unit 500000 gives
    /// the 3 USD that check 13 asserts.
    /// </summary>
    private const string AccountStatusBody = "{\"success\":true,\"data\":{\"quota_display_type\":\"USD\",\"quota_per_unit\":500000}}";
    private const string AccountSelfBody = "{\"success\":true,\"data\":{\"id\":7,\"quota\":1500000}}";

    /// <summary>
    /// Returns the checks in the order they run, each with a fixed id from 01 to 17. Awaited checks
    /// finish before the next one starts, so deferred handlers never overlap.
    /// </summary>
    public static async Task<IReadOnlyList<AlphaQuotaUiCheck>> RunAsync()
    {
        // WPF controls must be created and touched on an STA thread, and every check constructs a
        // panel, so the method throws before any check runs.
        if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
        {
            throw new InvalidOperationException("AlphaQuotaUiChecks.RunAsync 必须从 WPF STA 线程调用。");
        }

        var checks = new List<AlphaQuotaUiCheck>();
        InitialState(checks);
        KeyLengthAndMasking(checks);
        await AccountQueryFailsClosed(checks);
        ShowHideNeverShowsPlaintext(checks);
        ClearAndUnload(checks);
        await ReadonlyMakesNoCalls(checks);
        ProgrammaticPlaintextIsCleared(checks);
        StaleDisplayIsCleared(checks);
        await KeyQuotaSucceedsWithoutClaimingAccountBalance(checks);
        await FailedKeyQuotaNeverDisplaysZero(checks);
        await LateResponseCannotReviveReadOnlyDisplay(checks);
        AccountInputIsMaskedAndExplicit(checks);
        await AccountBalanceUsesSeparateAuthorization(checks);
        await ModelKeyCannotQueryAccount(checks);
        await AccountReadOnlyMakesNoCalls(checks);
        await UnlimitedNegativeKeyShowsUnlimitedNotAccount(checks);
        await LateAccountResponseCannotReviveReadOnlyDisplay(checks);
        return checks;
    }

    /// <summary>
    /// A fresh panel must make no request, show "—" for both the key quota and the account amount,
    /// and keep both refresh buttons disabled until input exists.
    /// </summary>
    private static void InitialState(List<AlphaQuotaUiCheck> checks)
    {
        var handler = new CountingHandler(ValidBody);
        var panel = Panel(handler);
        var state = panel.CaptureUiState();
        Add(checks, "S10-ALPHA-UI-01",
            handler.Calls == 0 && !state.HasKey && state.Quota == "—" && state.QuotaState == "此 Key 额度未查询" && !state.RefreshEnabled && state.KeyInputState == "尚未输入 Key"
            && KeyBox(panel).IsEnabled && AccountDetail(panel).Contains("尚未查询", StringComparison.Ordinal)
            && !state.HasAccountToken && !state.AccountRefreshEnabled && state.AccountAmount == "—",
            $"calls={handler.Calls}; quotaState={state.QuotaState}; account={AccountDetail(panel)}");
    }

    /// <summary>
    /// Only typing into the PasswordBox is done here, so zero calls proves that input alone never
    /// triggers a request; the input state may show the length (20 for the fixture key) but not the
    /// text.
    /// </summary>
    private static void KeyLengthAndMasking(List<AlphaQuotaUiCheck> checks)
    {
        var handler = new CountingHandler(ValidBody);
        var panel = Panel(handler);
        KeyBox(panel).Password = FakeKey;
        var state = panel.CaptureUiState();
        Add(checks, "S10-ALPHA-UI-02",
            handler.Calls == 0 && state.HasKey && state.RefreshEnabled && state.KeyInputState.Contains($"（{FakeKey.Length} 字符，已遮挡）", StringComparison.Ordinal)
            && !state.KeyInputState.Contains(FakeKey, StringComparison.Ordinal) && !state.IsKeyVisible && state.PlaintextLength == 0,
            $"calls={handler.Calls}; entered={state.HasKey}; enabled={state.RefreshEnabled}; visible={state.IsKeyVisible}");
    }

    /// <summary>
    /// Passing the model key to the account client must fail without sending anything: Calls stays
    /// 0 and Usage is null.
    /// </summary>
    private static async Task AccountQueryFailsClosed(List<AlphaQuotaUiCheck> checks)
    {
        var handler = new CountingHandler(ValidBody);
        var client = new AlphaAccountClient(new HttpClient(handler));
        var accountResult = await client.GetAccountUsageAsync(FakeKey);
        // The single-handler Panel overload builds no account client, and its account detail must
        // still read as not queried and never show the key's 123.45.
        var panel = Panel(handler);
        var accountStatus = AccountDetail(panel);
        Add(checks, "S10-ALPHA-UI-03", !accountResult.Succeeded && accountResult.Usage == null && handler.Calls == 0
            && accountStatus.Contains("尚未查询", StringComparison.Ordinal) && !accountStatus.Contains("123.45", StringComparison.Ordinal),
            $"calls={handler.Calls}; accountSucceeded={accountResult.Succeeded}; accountUsageAbsent={accountResult.Usage == null}");
    }

    /// <summary>
    /// Clicking Show must neither reveal the key nor fill the plaintext box, and it leaves the Show
    /// button disabled.
    /// </summary>
    private static void ShowHideNeverShowsPlaintext(List<AlphaQuotaUiCheck> checks)
    {
        var panel = Panel(new CountingHandler(ValidBody));
        KeyBox(panel).Password = FakeKey;
        var show = (Button)panel.FindName("ShowKeyButton");
        // Raising ClickEvent directly runs the same handlers a mouse click would, without needing
        // a visible window.
        show.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        var visible = panel.CaptureUiState();
        Add(checks, "S10-ALPHA-UI-04", visible.HasKey && !visible.IsKeyVisible && visible.PlaintextLength == 0 && !show.IsEnabled,
            $"entered={visible.HasKey}; visible={visible.IsKeyVisible}; plaintextLength={visible.PlaintextLength}");
    }

    /// <summary>
    /// Covers two separate clearing paths: the Clear button, then a fresh key followed by Unloaded.
    /// </summary>
    private static void ClearAndUnload(List<AlphaQuotaUiCheck> checks)
    {
        var panel = Panel(new CountingHandler(ValidBody));
        KeyBox(panel).Password = FakeKey;
        ((Button)panel.FindName("ClearKeyButton")).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        var cleared = panel.CaptureUiState();
        // The key is re-entered so the Unloaded event, not the earlier Clear, is what must empty
        // the box.
        KeyBox(panel).Password = FakeKey;
        panel.RaiseEvent(new RoutedEventArgs(FrameworkElement.UnloadedEvent));
        var unloaded = panel.CaptureUiState();
        Add(checks, "S10-ALPHA-UI-05",
            !cleared.HasKey && cleared.Quota == "—" && !cleared.RefreshEnabled && !unloaded.HasKey && unloaded.Quota == "—" && !unloaded.RefreshEnabled
            && !unloaded.IsKeyVisible && unloaded.PlaintextLength == 0,
            $"cleared={cleared.HasKey}; unloaded={unloaded.HasKey}; plaintextLength={unloaded.PlaintextLength}");
    }

    /// <summary>
    /// Read-only mode must win even when a key was already typed: refresh sends nothing, the key is
    /// dropped and the key box is disabled.
    /// </summary>
    private static async Task ReadonlyMakesNoCalls(List<AlphaQuotaUiCheck> checks)
    {
        var handler = new CountingHandler(ValidBody);
        var panel = Panel(handler);
        KeyBox(panel).Password = FakeKey;
        panel.SetAccessAllowed(false);
        await panel.RefreshAsync();
        var state = panel.CaptureUiState();
        Add(checks, "S10-ALPHA-UI-06", handler.Calls == 0 && !state.RefreshEnabled && !state.AccessAllowed && state.Quota == "—" && !state.HasKey
            && !KeyBox(panel).IsEnabled && state.Status.Contains("只读", StringComparison.Ordinal),
            $"calls={handler.Calls}; enabled={state.RefreshEnabled}; entered={state.HasKey}");
    }

    /// <summary>
    /// Writes to the plaintext TextBox in code rather than through the Show button; the panel must
    /// still end with an empty box and no visible key.
    /// </summary>
    private static void ProgrammaticPlaintextIsCleared(List<AlphaQuotaUiCheck> checks)
    {
        var panel = Panel(new CountingHandler(ValidBody));
        var visibleBox = (TextBox)panel.FindName("VisibleKeyBox");
        visibleBox.Text = "fixture-programmatic-only";
        var state = panel.CaptureUiState();
        Add(checks, "S10-ALPHA-UI-07", state.PlaintextLength == 0 && !state.IsKeyVisible && visibleBox.Text.Length == 0,
            $"plaintextLength={state.PlaintextLength}; visible={state.IsKeyVisible}");
    }

    /// <summary>
    /// Simulates a stale amount left in QuotaText; both SetAccessAllowed(true) and Unloaded must
    /// reset it to "—" and to the not-queried state, with no request made.
    /// </summary>
    private static void StaleDisplayIsCleared(List<AlphaQuotaUiCheck> checks)
    {
        var handler = new CountingHandler(ValidBody);
        var panel = Panel(handler);
        ((TextBlock)panel.FindName("QuotaText")).Text = "123.45";
        panel.SetAccessAllowed(true);
        var reset = panel.CaptureUiState();
        ((TextBlock)panel.FindName("QuotaText")).Text = "123.45";
        panel.RaiseEvent(new RoutedEventArgs(FrameworkElement.UnloadedEvent));
        var unloaded = panel.CaptureUiState();
        Add(checks, "S10-ALPHA-UI-08", handler.Calls == 0 && reset.Quota == "—" && unloaded.Quota == "—" && reset.QuotaState == "此 Key 额度未查询" && unloaded.QuotaState == reset.QuotaState,
            $"calls={handler.Calls}; reset={reset.Quota}; unloaded={unloaded.Quota}");
    }

    /// <summary>
    /// One successful refresh must send exactly one Bearer request to the usage endpoint carrying
    /// the key. It must show 123.45 labelled as not an account balance, then clear the key box and
    /// leave the account section untouched.
    /// </summary>
    private static async Task KeyQuotaSucceedsWithoutClaimingAccountBalance(List<AlphaQuotaUiCheck> checks)
    {
        var handler = new CountingHandler(ValidBody);
        var panel = Panel(handler);
        KeyBox(panel).Password = FakeKey;
        await panel.RefreshAsync();
        var state = panel.CaptureUiState();
        Add(checks, "S10-ALPHA-UI-09", handler.Calls == 1 && handler.LastUri == AlphaQuotaClient.UsageEndpoint
            && handler.LastAuthScheme == "Bearer" && handler.LastAuthValue == FakeKey && state.Quota == "123.45" && state.QuotaState.Contains("非账号余额", StringComparison.Ordinal)
            && !state.HasKey && !state.RefreshEnabled && state.PlaintextLength == 0 && !state.Status.Contains(FakeKey, StringComparison.Ordinal)
            && AccountDetail(panel).Contains("尚未查询", StringComparison.Ordinal),
            $"calls={handler.Calls}; quota={state.Quota}; state={state.QuotaState}; keyCleared={!state.HasKey}");
    }

    /// <summary>
    /// A 401 with an empty JSON object must leave "—" and the not-read state rather than a parsed
    /// zero, and the key is cleared even on failure.
    /// </summary>
    private static async Task FailedKeyQuotaNeverDisplaysZero(List<AlphaQuotaUiCheck> checks)
    {
        var handler = new CountingHandler("{}", HttpStatusCode.Unauthorized);
        var panel = Panel(handler);
        KeyBox(panel).Password = FakeKey;
        await panel.RefreshAsync();
        var state = panel.CaptureUiState();
        Add(checks, "S10-ALPHA-UI-10", handler.Calls == 1 && state.Quota == "—" && state.QuotaState == "此 Key 额度未读出"
            && !state.Status.Contains(FakeKey, StringComparison.Ordinal) && !state.HasKey,
            $"calls={handler.Calls}; quota={state.Quota}; state={state.QuotaState}");
    }

    /// <summary>
    /// The request is started before access is revoked and answered after, so the check proves a
    /// late success cannot repaint the quota or re-enable input.
    /// </summary>
    private static async Task LateResponseCannotReviveReadOnlyDisplay(List<AlphaQuotaUiCheck> checks)
    {
        var handler = new DeferredHandler();
        var panel = Panel(handler);
        KeyBox(panel).Password = FakeKey;
        // Not awaited here: DeferredHandler keeps the request pending until Complete, so awaiting
        // now would never finish.
        var refresh = panel.RefreshAsync();
        panel.SetAccessAllowed(false);
        handler.Complete(ValidBody);
        await refresh;
        var state = panel.CaptureUiState();
        Add(checks, "S10-ALPHA-UI-11", handler.Calls == 1 && !state.AccessAllowed && state.Quota == "—"
            && !state.HasKey && !state.RefreshEnabled && !KeyBox(panel).IsEnabled,
            $"calls={handler.Calls}; quota={state.Quota}; access={state.AccessAllowed}");
    }

    /// <summary>
    /// Typing an account token and user id alone makes no account request; the token is only
    /// reported as masked, and the key quota stays "—".
    /// </summary>
    private static void AccountInputIsMaskedAndExplicit(List<AlphaQuotaUiCheck> checks)
    {
        var account = new AccountHandler();
        var panel = Panel(new CountingHandler(ValidBody), account);
        AccountTokenBox(panel).Password = FakeAccountToken;
        AccountUserIdBox(panel).Text = "7";
        var state = panel.CaptureUiState();
        Add(checks, "S10-ALPHA-UI-12",
            account.Calls == 0 && state.HasAccountToken && state.AccountRefreshEnabled && state.AccountInputState.Contains("已遮挡", StringComparison.Ordinal)
            && !state.AccountInputState.Contains(FakeAccountToken, StringComparison.Ordinal) && state.AccountAmount == "—" && state.Quota == "—",
            $"账号令牌已输入={state.HasAccountToken};账号按钮={state.AccountRefreshEnabled};网络请求={account.Calls}");
    }

    /// <summary>
    /// Expects two account requests: the status request without Authorization, and the self request
    /// carrying the account token and user id 7. The amount must read 3 USD, the token box is
    /// cleared afterwards, and the key quota is not touched.
    /// </summary>
    private static async Task AccountBalanceUsesSeparateAuthorization(List<AlphaQuotaUiCheck> checks)
    {
        var account = new AccountHandler();
        var panel = Panel(new CountingHandler(ValidBody), account);
        AccountTokenBox(panel).Password = FakeAccountToken;
        AccountUserIdBox(panel).Text = "7";
        await panel.RefreshAccountAsync();
        var state = panel.CaptureUiState();
        Add(checks, "S10-ALPHA-UI-13",
            account.Calls == 2 && account.SelfAuthorization == FakeAccountToken && account.SelfUserId == "7"
            && account.StatusAuthorization == null && state.AccountAmount == "3 USD"
            && state.AccountDetail.Contains("账号剩余额度", StringComparison.Ordinal) && !state.HasAccountToken && !state.AccountRefreshEnabled && !state.IsAccountRefreshing
            && state.AccountInputState.Contains("已从输入框清除", StringComparison.Ordinal)
            && !state.AccountDetail.Contains(FakeAccountToken, StringComparison.Ordinal) && state.Quota == "—",
            $"账号请求数={account.Calls};账号显示={state.AccountAmount};令牌已清空={!state.HasAccountToken};Key额度={state.Quota}");
    }

    /// <summary>
    /// A token in the sk- model-key style must be refused before any request, with the detail text
    /// naming the model API key and the token box still cleared.
    /// </summary>
    private static async Task ModelKeyCannotQueryAccount(List<AlphaQuotaUiCheck> checks)
    {
        var account = new AccountHandler();
        var panel = Panel(new CountingHandler(ValidBody), account);
        AccountTokenBox(panel).Password = "sk-fixture-not-real";
        AccountUserIdBox(panel).Text = "7";
        await panel.RefreshAccountAsync();
        var state = panel.CaptureUiState();
        Add(checks, "S10-ALPHA-UI-14", account.Calls == 0 && state.AccountAmount == "—" && state.AccountDetail.Contains("模型 API Key", StringComparison.Ordinal)
            && !state.HasAccountToken,
            $"网络请求={account.Calls};账号余额={state.AccountAmount};令牌已清空={!state.HasAccountToken}");
    }

    /// <summary>
    /// Read-only mode set after the account inputs are filled must drop the token, disable both
    /// account inputs and send no request.
    /// </summary>
    private static async Task AccountReadOnlyMakesNoCalls(List<AlphaQuotaUiCheck> checks)
    {
        var account = new AccountHandler();
        var panel = Panel(new CountingHandler(ValidBody), account);
        AccountTokenBox(panel).Password = FakeAccountToken;
        AccountUserIdBox(panel).Text = "7";
        panel.SetAccessAllowed(false);
        await panel.RefreshAccountAsync();
        var state = panel.CaptureUiState();
        Add(checks, "S10-ALPHA-UI-15", account.Calls == 0 && !state.HasAccountToken && !state.AccountRefreshEnabled && state.AccountAmount == "—"
            && !AccountTokenBox(panel).IsEnabled && !AccountUserIdBox(panel).IsEnabled,
            $"网络请求={account.Calls};账号输入启用={AccountTokenBox(panel).IsEnabled};账号余额={state.AccountAmount}");
    }

    /// <summary>
    /// A negative total_available paired with unlimited_quota true must show the unlimited label
    /// for this key, not the negative number, and must not fill the account amount.
    /// </summary>
    private static async Task UnlimitedNegativeKeyShowsUnlimitedNotAccount(List<AlphaQuotaUiCheck> checks)
    {
        const string unlimited = "{\"code\":true,\"data\":{\"object\":\"token_usage\",\"total_available\":-15400499,\"unlimited_quota\":true}}";
        var panel = Panel(new CountingHandler(unlimited), new AccountHandler());
        KeyBox(panel).Password = FakeKey;
        await panel.RefreshAsync();
        var state = panel.CaptureUiState();
        Add(checks, "S10-ALPHA-UI-16",
            state.Quota == "无限（此 Key）" && state.QuotaState.Contains("非账号余额", StringComparison.Ordinal)
            && state.AccountAmount == "—" && state.AccountDetail.Contains("尚未查询", StringComparison.Ordinal),
            $"Key额度={state.Quota};账号余额={state.AccountAmount};账号状态={state.AccountDetail}");
    }

    /// <summary>
    /// The status request is answered immediately and only the self request waits, so Calls reaches
    /// 2 even though access is revoked between start and completion.
    /// </summary>
    private static async Task LateAccountResponseCannotReviveReadOnlyDisplay(List<AlphaQuotaUiCheck> checks)
    {
        var account = new DeferredAccountHandler();
        // Built directly because the two-handler Panel helper only accepts AccountHandler, not
        // DeferredAccountHandler.
        var panel = new AlphaQuotaPanel(new AlphaQuotaClient(new HttpClient(new CountingHandler(ValidBody))), new AlphaAccountClient(new HttpClient(account)), TimeSpan.Zero);
        AccountTokenBox(panel).Password = FakeAccountToken;
        AccountUserIdBox(panel).Text = "7";
        var refresh = panel.RefreshAccountAsync();
        panel.SetAccessAllowed(false);
        account.Complete();
        await refresh;
        var state = panel.CaptureUiState();
        Add(checks, "S10-ALPHA-UI-17", account.Calls == 2 && !state.AccessAllowed && state.AccountAmount == "—"
            && !state.HasAccountToken && !state.AccountRefreshEnabled && !AccountTokenBox(panel).IsEnabled,
            $"账号请求数={account.Calls};门禁={state.AccessAllowed};账号余额={state.AccountAmount};令牌已清空={!state.HasAccountToken}");
    }

    /// <summary>
    /// Uses the constructor without an account client; checks built this way only look at the
    /// account section's initial text.
    /// </summary>
    private static AlphaQuotaPanel Panel(HttpMessageHandler handler) =>
        new(new AlphaQuotaClient(new HttpClient(handler)), TimeSpan.Zero);

    private static AlphaQuotaPanel Panel(HttpMessageHandler quotaHandler, AccountHandler accountHandler) =>
        new(new AlphaQuotaClient(new HttpClient(quotaHandler)), new AlphaAccountClient(new HttpClient(accountHandler)), TimeSpan.Zero);

    private static PasswordBox KeyBox(AlphaQuotaPanel panel) => (PasswordBox)panel.FindName("ApiKeyBox");

    private static PasswordBox AccountTokenBox(AlphaQuotaPanel panel) => (PasswordBox)panel.FindName("AccountTokenBox");

    private static TextBox AccountUserIdBox(AlphaQuotaPanel panel) => (TextBox)panel.FindName("AccountUserIdBox");

    private static string AccountDetail(AlphaQuotaPanel panel) => ((TextBlock)panel.FindName("AccountDetailText")).Text;

    /// <summary>
    /// Every detail string passes only counts, flags and displayed text, never the fixture key or
    /// token values themselves.
    /// </summary>
    private static void Add(List<AlphaQuotaUiCheck> checks, string id, bool passed, string detail) =>
        checks.Add(new AlphaQuotaUiCheck(id, passed, detail));

    /// <summary>
    /// Answers every request with the same body and status, and keeps only the last request's URI
    /// and Authorization parts, so checks asserting these expect exactly one call.
    /// </summary>
    private sealed class CountingHandler(string body, HttpStatusCode status = HttpStatusCode.OK) : HttpMessageHandler
    {
        public int Calls { get; private set; }

        public string? LastUri { get; private set; }

        public string? LastAuthScheme { get; private set; }

        public string? LastAuthValue { get; private set; }

        /// <summary>
        /// A new response object is created per call because HttpClient takes ownership of each
        /// response it receives.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Calls++;
            LastUri = request.RequestUri?.AbsoluteUri;
            LastAuthScheme = request.Headers.Authorization?.Scheme;
            LastAuthValue = request.Headers.Authorization?.Parameter;
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
        }
    }

    /// <summary>
    /// Returns one shared pending task to every request until Complete is called; a second Complete
    /// has no effect because TrySetResult is used.
    /// </summary>
    private sealed class DeferredHandler : HttpMessageHandler
    {
        /// <summary>
        /// RunContinuationsAsynchronously stops the awaiting panel code from running inline inside
        /// Complete, so Complete returns first and the check controls when the response is seen.
        /// </summary>
        private readonly TaskCompletionSource<HttpResponseMessage> _response = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public int Calls { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Calls++;
            return _response.Task;
        }

        public void Complete(string body) => _response.TrySetResult(new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        });
    }

    /// <summary>
    /// Routes by exact URI match: the status endpoint gets the status body, and any other URI is
    /// treated as the self request. Authorization and user id are recorded separately for each.
    /// </summary>
    private sealed class AccountHandler : HttpMessageHandler
    {
        public int Calls { get; private set; }

        public string? StatusAuthorization { get; private set; }

        public string? SelfAuthorization { get; private set; }

        public string? SelfUserId { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Calls++;
            // Comparison is ordinal on AbsoluteUri, so a different query string or casing would
            // fall into the self branch.
            var status = request.RequestUri?.AbsoluteUri == AlphaAccountClient.StatusEndpoint;
            if (status)
            {
                StatusAuthorization = request.Headers.Authorization?.Parameter;
            }
            else
            {
                SelfAuthorization = request.Headers.Authorization?.Parameter;
                // SingleOrDefault throws if the header was added more than once, which would fail
                // the check rather than pick one value.
                SelfUserId = request.Headers.TryGetValues("New-API-User", out var ids) ? ids.SingleOrDefault() : null;
            }
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(status ? AccountStatusBody : AccountSelfBody, Encoding.UTF8, "application/json")
            });
        }
    }

    /// <summary>
    /// Like AccountHandler but holds only the self request open; the status request completes at
    /// once.
    /// </summary>
    private sealed class DeferredAccountHandler : HttpMessageHandler
    {
        private readonly TaskCompletionSource<HttpResponseMessage> _self = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public int Calls { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Calls++;
            if (request.RequestUri?.AbsoluteUri == AlphaAccountClient.StatusEndpoint)
            {
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StringContent(AccountStatusBody, Encoding.UTF8, "application/json")
                });
            }
            // Every non-status request shares this one task, so a repeated self request would
            // receive the same response object.
            return _self.Task;
        }

        /// <summary>
        /// Completes the pending self request with the user id 7 and quota 1500000 body.
        /// </summary>
        public void Complete() => _self.TrySetResult(new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent(AccountSelfBody, Encoding.UTF8, "application/json")
        });
    }
}
