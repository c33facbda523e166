/*
 * Defines the result records for config checks and field edits: a validation outcome, a single
 * dotted-path edit, and an edit outcome whose factories keep the success and failure states
 * consistent.
 */
using System.Text.Json;

namespace PelteRex.Core.Config;

/// <summary>校验结果：是否通过及中文说明。</summary>
public sealed record ValidationResult(bool Ok, string ChineseMessage)
{
    public static ValidationResult Pass(string message = "校验通过。") => new(true, message);

    public static ValidationResult Fail(string message) => new(false, message);
}

/// <summary>一次字段编辑：把点式路径（dotted JsonPath）置为一个 JSON 值。</summary>
public sealed record FieldEdit(string Path, string NewValue);

/// <summary>
/// 一次确定性写入的结果：要么成功并给出新内容（含被改动的字段路径），要么失败并给出中文原因，
/// 保留原内容不变（最小化编辑 / 保留无关字段）。
/// </summary>
public sealed record EditResult(
    bool Ok,
    string UpdatedContent,
    IReadOnlyList<string> AppliedFields,
    string FailureChinese)
{
    /// <summary>
    /// On failure the original content is returned as UpdatedContent with an empty applied list, so
    /// callers can write it back unchanged.
    /// </summary>
    public static EditResult Failure(string original, string reason) =>
        new(Ok: false, UpdatedContent: original, AppliedFields: Array.Empty<string>(), FailureChinese: reason);

    public static EditResult Success(string updated, IReadOnlyList<string> applied) =>
        new(Ok: true, UpdatedContent: updated, AppliedFields: applied, FailureChinese: string.Empty);
}
