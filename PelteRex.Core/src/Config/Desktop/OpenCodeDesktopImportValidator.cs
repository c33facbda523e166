/*
 * Reads back a written import file and accepts it only when it is a JSON object whose
 * provider.openai.options holds a non-empty apiKey and an absolute HTTPS baseURL with no user
 * info, query or fragment. It also requires the text's SHA-256 to equal the hash of the content
 * given at construction. Missing properties or wrong value types end in a failure result instead
 * of an exception.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelteRex.Core.Config;

namespace PelteRex.Core.Config.Desktop
{
    internal sealed class OpenCodeDesktopImportValidator : IConfigOutputValidator
    {
        private readonly string _expectedSha256;

        public OpenCodeDesktopImportValidator(string expectedContent)
        {
            // Hashes the UTF-8 encoding of the expected text, matching how Validate hashes the
            // content it reads.
            _expectedSha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(expectedContent)));
        }

        public ValidationResult Validate(string filePath, string content)
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(content);

                JsonElement root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                    return ValidationResult.Fail("OpenCode 导入根节点不是 JSON 对象。");

                // A missing property at any level throws KeyNotFoundException, which the catch
                // below turns into a failure.
                JsonElement options = root.GetProperty("provider").GetProperty("openai").GetProperty("options");

                JsonElement apiKeyElement = options.GetProperty("apiKey");
                // A non-string apiKey makes GetString throw InvalidOperationException, which is
                // also caught.
                string? apiKey = apiKeyElement.GetString();
                if (string.IsNullOrEmpty(apiKey))
                    return ValidationResult.Fail("apiKey 写回为空。");

                JsonElement baseUrlElement = options.GetProperty("baseURL");
                if (!Uri.TryCreate(baseUrlElement.GetString(), UriKind.Absolute, out Uri? baseUrl))
                    return ValidationResult.Fail("baseURL 写回不合法。");

                if (baseUrl.Scheme != Uri.UriSchemeHttps
                    || !string.IsNullOrEmpty(baseUrl.UserInfo)
                    || !string.IsNullOrEmpty(baseUrl.Query)
                    || !string.IsNullOrEmpty(baseUrl.Fragment))
                {
                    return ValidationResult.Fail("baseURL 写回不合法。");
                }

                // Whitespace or ordering differences alone are enough to fail this comparison,
                // even when the fields above pass.
                string actualSha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content)));

                return string.Equals(actualSha256, _expectedSha256, StringComparison.Ordinal)
                    ? ValidationResult.Pass("OpenCode JSON 语法、目标字段与完整预期字节均已读回。")
                    : ValidationResult.Fail("写回内容与预览计划不一致。");
            }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
            {
                return ValidationResult.Fail("OpenCode JSON 写回无法按官方字段结构解析。");
            }
        }
    }
}
