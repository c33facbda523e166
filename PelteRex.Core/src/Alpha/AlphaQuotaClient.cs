/*
 * Queries the Alpha usage endpoint with a bearer key and turns the reply into a quota result.
 * GetQuotaAsync sends one GET and accepts only HTTP 200. It reads the body through a size-capped
 * reader and passes the text to Parse, which checks the JSON shape step by step. A blank key, bad
 * status, timeout, connection error, malformed JSON or oversized body each come back as a failed
 * result with a user-facing message.
 */
using System.Text;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace PelteRex.Core.Alpha;

public sealed record AlphaQuota(decimal TotalAvailable, bool UnlimitedQuota, DateTimeOffset RetrievedAt);

public sealed record AlphaQuotaResult(bool Succeeded, AlphaQuota? Quota, string ErrorMessage)
{
    public static AlphaQuotaResult Success(AlphaQuota quota) => new(true, quota, string.Empty);

    public static AlphaQuotaResult Failure(string message) => new(false, null, message);
}

/// <summary>
/// 只读取 Alpha 的额度用途端点，不创建中转请求，也不做成本预测。
/// </summary>
public sealed class AlphaQuotaClient
{
    public const string UsageEndpoint = "https://alpha.example/api/usage/token/";
    /// <summary>
    /// 256 × 1024 = 262,144 bytes; a body of exactly this size is accepted, and one byte more is
    /// rejected.
    /// </summary>
    public const int MaxResponseBytes = 256 * 1024;
    private readonly HttpClient _httpClient;

    public AlphaQuotaClient(HttpClient? httpClient = null)
    {
        // An injected client is used as given; the default one follows no redirects, sends no
        // cookies and times out after 10 seconds.
        _httpClient = httpClient ?? CreateDefaultClient();
    }

    public async Task<AlphaQuotaResult> GetQuotaAsync(string apiKey, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return AlphaQuotaResult.Failure("请输入 Alpha API Key。");
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, UsageEndpoint);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey.Trim());
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        try
        {
            using var response = await _httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false);
            // Any other status, including other 2xx codes, fails without reading the body.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                return AlphaQuotaResult.Failure("Alpha 额度查询未成功，请检查 Key 或稍后重试。");
            }

            string raw = await ReadBoundedBodyAsync(response, cancellationToken).ConfigureAwait(false);
            return Parse(raw);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return AlphaQuotaResult.Failure("Alpha 额度查询超时，请稍后重试。");
        }
        catch (HttpRequestException)
        {
            return AlphaQuotaResult.Failure("无法连接 Alpha 额度服务，请检查网络后重试。");
        }
        catch (JsonException)
        {
            return AlphaQuotaResult.Failure("Alpha 返回内容无法验证，请稍后重试。");
        }
        catch (InvalidDataException)
        {
            return AlphaQuotaResult.Failure("Alpha 返回内容过大，已停止读取。");
        }
    }

    /// <summary>
    /// Checks run in order. code must be the JSON literal true, so a string or 1 fails. data.object
    /// must be exactly token_usage. unlimited_quota is optional but must be boolean if present.
    /// Malformed JSON throws JsonException, which GetQuotaAsync converts to a result; direct
    /// callers must catch it.
    /// </summary>
    public static AlphaQuotaResult Parse(string json)
    {
        using var document = JsonDocument.Parse(json);
        JsonElement root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("code", out JsonElement code)
            || code.ValueKind != JsonValueKind.True)
        {
            return AlphaQuotaResult.Failure("Alpha 额度响应未通过成功校验。");
        }

        if (!root.TryGetProperty("data", out JsonElement data)
            || data.ValueKind != JsonValueKind.Object
            || !data.TryGetProperty("object", out JsonElement objectKind)
            || objectKind.ValueKind != JsonValueKind.String
            || !string.Equals(objectKind.GetString(), "token_usage", StringComparison.Ordinal))
        {
            return AlphaQuotaResult.Failure("Alpha 额度响应类型无法验证。");
        }

        if (data.TryGetProperty("unlimited_quota", out JsonElement unlimitedElement)
            && unlimitedElement.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            return AlphaQuotaResult.Failure("Alpha 返回的无限额度标记不是布尔值。");
        }

        // An absent property leaves a default element whose ValueKind is Undefined, so unlimited
        // is false.
        bool unlimited = unlimitedElement.ValueKind == JsonValueKind.True;
        // TryGetDecimal fails for numbers outside decimal range, such as 1e400. A negative value
        // passes only when unlimited: total_available -1 with unlimited_quota true succeeds, and
        // without it fails.
        if (!data.TryGetProperty("total_available", out JsonElement availableElement)
            || availableElement.ValueKind != JsonValueKind.Number
            || !availableElement.TryGetDecimal(out decimal available)
            || (!unlimited && available < 0m))
        {
            return AlphaQuotaResult.Failure("Alpha 返回的可用额度不是有效的非负数字。");
        }

        // RetrievedAt is the local clock at parse time, not a time taken from the response.
        return AlphaQuotaResult.Success(new AlphaQuota(available, unlimited, DateTimeOffset.UtcNow));
    }

    private static HttpClient CreateDefaultClient()
    {
        return new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false
        })
        {
            Timeout = TimeSpan.FromSeconds(10)
        };
    }

    internal static async Task<string> ReadBoundedBodyAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        long? declaredLength = response.Content.Headers.ContentLength;
        // A missing Content-Length gives null and skips this early check; the running count below
        // still applies.
        if (declaredLength is > MaxResponseBytes)
        {
            throw new InvalidDataException();
        }

        await using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var memory = new MemoryStream();
        byte[] buffer = new byte[8192];
        while (true)
        {
            int read = await stream.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }

            if (memory.Length + read > MaxResponseBytes)
            {
                throw new InvalidDataException();
            }

            memory.Write(buffer, 0, read);
        }

        // Decoded as UTF-8 whatever charset the response declares.
        return Encoding.UTF8.GetString(memory.ToArray());
    }
}
