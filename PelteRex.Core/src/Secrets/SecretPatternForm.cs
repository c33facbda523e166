namespace PelteRex.Core.Secrets;

/// <summary><see cref="SecretPatternScanner"/> 识别的疑似秘密形态。</summary>
public enum SecretPatternForm
{
    /// <summary>sk- 开头的 OpenAI 风格密钥。</summary>
    OpenAiStyleKey,

    /// <summary>Authorization: Bearer 请求头的值。</summary>
    BearerHeader,

    /// <summary>x-api-key / x-goog-api-key 请求头的值。</summary>
    ApiKeyHeader,

    /// <summary>Cookie 请求头的值。</summary>
    CookieHeader,

    /// <summary>URL 查询参数中的 token/key。</summary>
    QueryParameter,

    /// <summary>整段请求头被贴进文本（两个及以上不同的敏感头行）。</summary>
    CompleteRequestHeaders,

    /// <summary>已知秘密原文的 SHA-256 十六进制摘要。</summary>
    SecretSha256
}
