/*
 * Exercises the Alpha quota and account clients against a stub HTTP handler that records every
 * request, then checks the capability matrix built from the shipped catalog. Each client test
 * gives the client an HttpClient over StubHandler, so the recorded URI, Authorization and
 * New-API-User headers show what is sent and in what order. Failure cases assert that the call
 * does not succeed, returns no data and carries an error text.
 */
using System.Net;
using System.Text;
using PelteRex.Core.Alpha;
using PelteRex.Core.Catalog;
using Xunit;

namespace PelteRex.Tests;

public sealed class AlphaTests
{
    /// <summary>
    /// Shared bodies: a key quota of 123.45; a status reply with quota_per_unit 500000, display
    /// type CNY and usd_exchange_rate 7; and a self reply for user 42 holding 1500000.
    /// </summary>
    private const string QuotaBody = "{\"code\":true,\"data\":{\"object\":\"token_usage\",\"total_available\":123.45,\"unlimited_quota\":false}}";
    private const string StatusCny = "{\"success\":true,\"data\":{\"quota_per_unit\":500000,\"quota_display_type\":\"CNY\",\"usd_exchange_rate\":7}}";
    private const string SelfBody = "{\"success\":true,\"data\":{\"id\":42,\"quota\":1500000}}";

    [Fact]
    public async Task KeyQuota_ReadFromUsageEndpoint()
    {
        var handler = new StubHandler(_ => Json(QuotaBody));

        // The key is passed with surrounding spaces, and the Authorization assertion below shows
        // it is trimmed before the Bearer header is built.
        var result = await new AlphaQuotaClient(new HttpClient(handler)).GetQuotaAsync("  sk-test-key ");

        Assert.True(result.Succeeded, result.ErrorMessage);
        Assert.Equal(123.45m, result.Quota!.TotalAvailable);
        var request = Assert.Single(handler.Requests);
        Assert.Equal(AlphaQuotaClient.UsageEndpoint, request.Uri);
        Assert.Equal("Bearer sk-test-key", request.Authorization);
    }

    /// <summary>
    /// Cases in order: an unauthorized status with a good body, a numeric code instead of true, a
    /// negative total, a different object type, a non-JSON body, and an oversized body.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, QuotaBody)]
    [InlineData(HttpStatusCode.OK, "{\"code\":1,\"data\":{\"object\":\"token_usage\",\"total_available\":1}}")]
    [InlineData(HttpStatusCode.OK, "{\"code\":true,\"data\":{\"object\":\"token_usage\",\"total_available\":-1,\"unlimited_quota\":false}}")]
    [InlineData(HttpStatusCode.OK, "{\"code\":true,\"data\":{\"object\":\"other\",\"total_available\":1}}")]
    [InlineData(HttpStatusCode.OK, "not json")]
    [InlineData(HttpStatusCode.OK, null)]
    public async Task KeyQuota_FailsClosed(HttpStatusCode status, string? body)
    {
        // A null body becomes MaxResponseBytes + 1 spaces, so the reply is one byte over the
        // client's size limit.
        var handler = new StubHandler(_ => Json(body ?? new string(' ', AlphaQuotaClient.MaxResponseBytes + 1), status));

        var result = await new AlphaQuotaClient(new HttpClient(handler)).GetQuotaAsync("sk-test-key");

        Assert.False(result.Succeeded);
        Assert.Null(result.Quota);
        Assert.False(string.IsNullOrWhiteSpace(result.ErrorMessage));
    }

    [Fact]
    public async Task AccountBalance_ConvertedWithStatusUnits()
    {
        // One handler serves both endpoints and picks the reply by the requested URI.
        var handler = new StubHandler(request => Json(request.RequestUri!.AbsoluteUri == AlphaAccountClient.StatusEndpoint ? StatusCny : SelfBody));

        var result = await new AlphaAccountClient(new HttpClient(handler)).GetAccountBalanceAsync("access-token", 42);

        Assert.True(result.Succeeded, result.ErrorMessage);
        // 21 follows from the stubs: 1500000 / 500000 = 3, times the rate 7.
        Assert.Equal(21m, result.Balance!.Remaining);
        Assert.Equal("CNY", result.Balance.DisplayUnit);
        Assert.Equal(1500000m, result.Balance.RawQuotaRemaining);
        // The status call goes first and has no credentials; only the self call carries the bearer
        // token and the user id header, here "42".
        Assert.Equal(new[] { "https://alpha.example/api/status", "https://alpha.example/api/user/self" }, handler.Requests.Select(r => r.Uri));
        Assert.Null(handler.Requests[0].Authorization);
        Assert.Equal("Bearer access-token", handler.Requests[1].Authorization);
        Assert.Equal("42", handler.Requests[1].User);
    }

    /// <summary>
    /// The last column is the number of requests still made. A model key or user id 0 stops before
    /// any call. A status reply without usd_exchange_rate stops after the first. A self reply for
    /// another id (7) or with a negative quota fails after both.
    /// </summary>
    [Theory]
    [InlineData("sk-model-key", 42, StatusCny, SelfBody, 0)]
    [InlineData("access-token", 0, StatusCny, SelfBody, 0)]
    [InlineData("access-token", 42, "{\"success\":true,\"data\":{\"quota_per_unit\":500000,\"quota_display_type\":\"CNY\"}}", SelfBody, 1)]
    [InlineData("access-token", 42, StatusCny, "{\"success\":true,\"data\":{\"id\":7,\"quota\":1500000}}", 2)]
    [InlineData("access-token", 42, StatusCny, "{\"success\":true,\"data\":{\"id\":42,\"quota\":-1}}", 2)]
    public async Task AccountBalance_FailsClosed(string token, int userId, string status, string self, int expectedCalls)
    {
        var handler = new StubHandler(request => Json(request.RequestUri!.AbsoluteUri == AlphaAccountClient.StatusEndpoint ? status : self));

        var result = await new AlphaAccountClient(new HttpClient(handler)).GetAccountBalanceAsync(token, userId);

        Assert.False(result.Succeeded);
        Assert.Null(result.Balance);
        Assert.Equal(expectedCalls, handler.Requests.Count);
        // The token is sent only after the status call has confirmed the display units.
        if (expectedCalls < 2) Assert.All(handler.Requests, r => Assert.Null(r.Authorization));
    }

    [Fact]
    public async Task AccountUsage_ModelKeyIsRefusedWithoutRequest()
    {
        var handler = new StubHandler(_ => Json(SelfBody));

        // Usage is refused for a model key with the dedicated message, and the handler sees no
        // request.
        var result = await new AlphaAccountClient(new HttpClient(handler)).GetAccountUsageAsync("sk-model-key");

        Assert.False(result.Succeeded);
        Assert.Null(result.Usage);
        Assert.Equal(AlphaAccountClient.UnsupportedAccountBalanceMessage, result.ErrorMessage);
        Assert.Empty(handler.Requests);
    }

    [Fact]
    public void CapabilityMatrix_FromShippedCatalog_ValidAndHonestText()
    {
        var shipped = Path.Combine(AppContext.BaseDirectory, "data", "PELTEREX_AGENT_CATALOG_v0.5.json");
        // Catalog! assumes the shipped file loads as ready against its pinned hash.
        var catalog = CatalogStartup.Load(shipped, CatalogContract.ExpectedSha256).Catalog!;

        var matrix = AlphaCapabilityMatrixFactory.FromExistingEvidence(catalog);

        Assert.Empty(AlphaCapabilityRules.Validate(matrix));
        Assert.Equal(CatalogContract.ExpectedItemCount, matrix.AgentCount);
        var lines = AlphaCapabilitySummary.ComposeUiLines(matrix);
        // Five UI lines are expected, the second reporting 0 of 22 entries with achieved evidence,
        // and ComposeUiText must equal those lines joined by a newline.
        Assert.Equal(5, lines.Count);
        Assert.StartsWith("Alpha 协议已验证", lines[0]);
        Assert.Contains("22 个条目中 0 个有已达成证据", lines[1]);
        Assert.StartsWith("计费未核对", lines[4]);
        Assert.Equal(string.Join("\n", lines), AlphaCapabilitySummary.ComposeUiText(matrix));
        // A null catalog still yields a matrix, and its second line reports the catalog as
        // unavailable.
        Assert.Contains("目录不可用", AlphaCapabilitySummary.ComposeUiLines(AlphaCapabilityMatrixFactory.FromExistingEvidence(null!))[1]);
    }

    [Fact]
    public void CapabilityMatrix_ClaimsWithoutLadderOrEvidenceAreRefused()
    {
        var matrix = AlphaCapabilityMatrixFactory.FromExistingEvidence(null!);
        var agent = new AgentAlphaCapability("CAT-01", "Meta AI", false, false, false, false, true, false, "", "", "声称成功");
        // Starts from the null-catalog matrix and adds claims: billing observed with a
        // whitespace-only evidence reference, CAT-01 with an empty evidence reference, and CAT-02
        // with an evidence reference but a rejected step.
        var claimed = matrix with
        {
            Service = matrix.Service with { BillingObserved = true, EvidenceReference = " " },
            Agents = new[] { agent, new AgentAlphaCapability("CAT-02", "Kimi", false, false, false, false, false, true, "ev", "2026-12-13", "声称无 VPN") },
        };

        var problems = AlphaCapabilityRules.Validate(claimed);

        // Validate must report all four problems together, not just the first; EnsureValid throws
        // for the same matrix.
        Assert.Contains(problems, p => p.Contains("AGENT_LOADED"));
        Assert.Contains(problems, p => p.StartsWith("billingObserved=true 但没有证据引用"));
        Assert.Contains(problems, p => p.Contains("没有证据引用") && p.StartsWith("CAT-01"));
        Assert.Contains(problems, p => p.StartsWith("CAT-02") && p.Contains("REQUEST_SUCCEEDED"));
        Assert.Throws<InvalidOperationException>(() => AlphaCapabilityRules.EnsureValid(claimed));
    }

    /// <summary>
    /// Wraps a body as UTF-8 application/json content with the given status, OK by default.
    /// </summary>
    private static HttpResponseMessage Json(string body, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    private sealed record Seen(string Uri, string? Authorization, string? User);

    /// <summary>
    /// Answers synchronously from the supplied function and appends one Seen per request in send
    /// order, so tests index Requests by call order.
    /// </summary>
    private sealed class StubHandler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
    {
        public List<Seen> Requests { get; } = new();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The user header is read with Single, so a repeated New-API-User header would throw
            // inside the handler; a missing header is recorded as null.
            Requests.Add(new Seen(request.RequestUri!.AbsoluteUri, request.Headers.Authorization?.ToString(),
                request.Headers.TryGetValues("New-API-User", out var user) ? user.Single() : null));
            return Task.FromResult(respond(request));
        }
    }
}
