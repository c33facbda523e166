/*
 * Validates a user-supplied account access token and account ID, then makes two GET requests in
 * order. The first goes to the public status endpoint to learn how raw quota converts to a display
 * unit. The second goes to the signed-in self endpoint, whose quota is converted with those
 * factors. Expected failures come back as Failure results rather than exceptions, while
 * cancellation by the caller still propagates. The token is only placed on the outgoing request
 * and is never stored in a field.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelteRex.Core.Alpha;

/// <summary>Reads Alpha's public and signed-in account endpoints without retaining credentials.</summary>
public sealed class AlphaAccountClient
{
    public const string StatusEndpoint = "https://alpha.example/api/status";
    public const string SelfEndpoint = "https://alpha.example/api/user/self";
    public const string UnsupportedAccountBalanceMessage = "模型 API Key 不能查询账号余额；请使用官网系统访问令牌";
    /// <summary>
    /// Both requests of a balance query go through this one client, injected or created below.
    /// </summary>
    private readonly HttpClient _httpClient;

    public AlphaAccountClient(HttpClient? httpClient = null)
    {
        // With redirects disabled, a 3xx response is returned as-is, so it fails the 200 check and
        // the bearer token is never re-sent to another location.
        _httpClient = httpClient ?? new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
        })
        {
            // This timeout applies only to the default client; expiry surfaces as an
            // OperationCanceledException that the filtered catch below reports as a timeout.
            Timeout = TimeSpan.FromSeconds(10),
        };
    }

    public Task<AlphaAccountUsageResult> GetAccountUsageAsync(
        string apiKey,
        CancellationToken cancellationToken = default)
    {
        // A blank key gets a prompt, but every other key still fails without any network call,
        // because a model key cannot read the account balance.
        if (string.IsNullOrWhiteSpace(apiKey))
            return Task.FromResult(AlphaAccountUsageResult.Failure("请输入 Alpha API Key。"));
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(AlphaAccountUsageResult.Failure(UnsupportedAccountBalanceMessage));
    }

    public async Task<AlphaAccountBalanceResult> GetAccountBalanceAsync(
        string accountAccessToken,
        int userId,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(accountAccessToken))
            return AlphaAccountBalanceResult.Failure("请输入 Alpha 官网的系统访问令牌。");
        var token = accountAccessToken.Trim();
        // A model API key is recognised by its "sk-" prefix, in any letter case, and is rejected
        // before anything is sent.
        if (token.StartsWith("sk-", StringComparison.OrdinalIgnoreCase))
            return AlphaAccountBalanceResult.Failure("模型 API Key 不能查询账号余额；请使用官网的系统访问令牌。");
        // Limiting the length to 512 and forbidding whitespace and control characters keeps the
        // token a single header value; for example, a token pasted with an inner newline fails
        // here.
        if (token.Length > 512 || token.Any(char.IsWhiteSpace) || token.Any(char.IsControl))
            return AlphaAccountBalanceResult.Failure("系统访问令牌格式无法验证，请从官网重新复制。");
        // The ID must be positive because it is sent as a header and later compared with the ID
        // the server returns.
        if (userId <= 0)
            return AlphaAccountBalanceResult.Failure("请输入官网账号 ID（正整数）。");

        try
        {
            // The status request carries no credentials, so if the display unit cannot be
            // established the token is never sent at all.
            using var statusRequest = new HttpRequestMessage(HttpMethod.Get, StatusEndpoint);
            statusRequest.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            using var statusResponse = await _httpClient.SendAsync(
                statusRequest, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            if (statusResponse.StatusCode != HttpStatusCode.OK)
                return AlphaAccountBalanceResult.Failure("无法确认 Alpha 的额度展示单位，请稍后重试。");
            // An InvalidDataException from this read is reported by the catch below as an
            // oversized response.
            var statusJson = await AlphaQuotaClient.ReadBoundedBodyAsync(
                statusResponse, cancellationToken).ConfigureAwait(false);
            if (!TryReadDisplay(statusJson, out var divisor, out var multiplier, out var unit))
                return AlphaAccountBalanceResult.Failure("无法确认 Alpha 的额度展示单位，请到官网查看余额。");

            using var selfRequest = new HttpRequestMessage(HttpMethod.Get, SelfEndpoint);
            // The header value uses invariant culture so the ID is written as plain digits
            // whatever the current culture is.
            selfRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            selfRequest.Headers.TryAddWithoutValidation(
                "New-API-User",
                userId.ToString(System.Globalization.CultureInfo.InvariantCulture));
            selfRequest.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            using var selfResponse = await _httpClient.SendAsync(
                selfRequest, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            if (selfResponse.StatusCode != HttpStatusCode.OK)
                return AlphaAccountBalanceResult.Failure("账号授权未通过；请检查系统访问令牌与账号 ID。");
            var body = await AlphaQuotaClient.ReadBoundedBodyAsync(
                selfResponse, cancellationToken).ConfigureAwait(false);
            return ParseSelf(body, userId, divisor, multiplier, unit);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return AlphaAccountBalanceResult.Failure("账号余额查询超时，请稍后重试。");
        }
        catch (HttpRequestException)
        {
            return AlphaAccountBalanceResult.Failure("无法连接 Alpha 账号服务，请检查网络后重试。");
        }
        catch (JsonException)
        {
            return AlphaAccountBalanceResult.Failure("Alpha 账号响应无法验证，请到官网查看余额。");
        }
        catch (InvalidDataException)
        {
            return AlphaAccountBalanceResult.Failure("Alpha 账号响应过大，已停止读取。");
        }
    }
    /// <summary>
    /// Succeeds only when success is true, quota_per_unit is a positive number, and
    /// quota_display_type is USD or CNY, ignoring case. USD keeps a multiplier of 1, while CNY
    /// additionally requires a positive usd_exchange_rate to use as the multiplier.
    /// </summary>
    private static bool TryReadDisplay(string json, out decimal divisor, out decimal multiplier, out string unit)
    {
        divisor = 0;
        multiplier = 1;
        unit = string.Empty;
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("success", out var success) || success.ValueKind != JsonValueKind.True
            || !root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object
            || !data.TryGetProperty("quota_per_unit", out var perUnit) || perUnit.ValueKind != JsonValueKind.Number
            || !perUnit.TryGetDecimal(out divisor) || divisor <= 0
            || !data.TryGetProperty("quota_display_type", out var type) || type.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        var rawUnit = type.GetString();
        if (string.Equals(rawUnit, "USD", StringComparison.OrdinalIgnoreCase)) unit = "USD";
        else if (string.Equals(rawUnit, "CNY", StringComparison.OrdinalIgnoreCase))
        {
            if (!data.TryGetProperty("usd_exchange_rate", out var rate)
                || rate.ValueKind != JsonValueKind.Number || !rate.TryGetDecimal(out multiplier) || multiplier <= 0)
            {
                return false;
            }

            unit = "CNY";
        }
        else return false;
        return true;
    }

    private static AlphaAccountBalanceResult ParseSelf(
        string json,
        int userId,
        decimal divisor,
        decimal multiplier,
        string unit)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // The returned id must equal the requested userId, so a token belonging to another account
        // is not shown as this one; a negative quota is also rejected.
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("success", out var success)
            || success.ValueKind != JsonValueKind.True
            || !root.TryGetProperty("data", out var data)
            || data.ValueKind != JsonValueKind.Object
            || !data.TryGetProperty("id", out var id)
            || id.ValueKind != JsonValueKind.Number
            || !id.TryGetInt32(out var confirmedId)
            || confirmedId != userId
            || !data.TryGetProperty("quota", out var quota)
            || quota.ValueKind != JsonValueKind.Number
            || !quota.TryGetDecimal(out var rawRemaining)
            || rawRemaining < 0)
        {
            return AlphaAccountBalanceResult.Failure("Alpha 未返回可信的账号剩余额度，请到官网核对。");
        }

        try
        {
            // The raw quota is divided before multiplying; for example, quota 1,000,000 with
            // quota_per_unit 500,000 gives 2 USD, or 14.4 CNY at a rate of 7.2.
            return AlphaAccountBalanceResult.Success(new AlphaAccountBalance(
                Remaining: rawRemaining / divisor * multiplier,
                DisplayUnit: unit,
                RawQuotaRemaining: rawRemaining,
                ObservedAtUtc: DateTimeOffset.UtcNow));
        }
        catch (OverflowException)
        {
            return AlphaAccountBalanceResult.Failure("Alpha 账号额度超出可显示范围，请到官网核对。");
        }
    }
}
