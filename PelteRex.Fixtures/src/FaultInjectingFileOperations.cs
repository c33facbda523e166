/*
 * Wraps another IFileOperations so that tests can fail chosen reads, writes or atomic replaces.
 * Each hook is a per-path callback that returns an exception to throw, or null to pass the call
 * through to the wrapped instance. Counters record only the calls that get past their hook.
 * AfterReplace runs only after the wrapped replace returns, which lets a test fail a later step,
 * such as a rollback, once the target has already changed. Calls that have no hook forward
 * directly.
 */
using PelteRex.Core.Transactions;

namespace PelteRex.Fixtures;

/// <summary>
/// 夹具：可注入故障的文件操作包装器。包装真实操作完成一切真实工作，
/// 仅在配置点上以注入的异常替代原操作，用于校验事务、备份、原子替换与回滚。
/// </summary>
public sealed class FaultInjectingFileOperations : IFileOperations
{
    /// <summary>在每次写入前调用，可返回异常（传入路径）。</summary>
    public Func<string, Exception?>? WriteFailure { get; set; }
    /// <summary>在每次原子替换前调用，可返回异常（传入路径）。</summary>
    public Func<string, Exception?>? ReplaceFailure { get; set; }
    /// <summary>在每次读取前调用，可返回异常（传入路径）。</summary>
    public Func<string, Exception?>? ReadFailure { get; set; }
    /// <summary>替换成功后回调（用于模拟回滚过程中的失败）。</summary>
    public Action<string>? AfterReplace { get; set; }

    /// <summary>
    /// WriteCount covers both WriteAllBytes and WriteSecretFile. It is incremented before the
    /// wrapped write, so a write that the wrapped instance then throws on is still counted.
    /// </summary>
    public int WriteCount { get; private set; }
    public int ReplaceCount { get; private set; }
    public int DeleteCount { get; private set; }

    public bool FileExists(string path) => _inner.FileExists(path);
    public byte[] ReadAllBytes(string path)
    {
        Exception? error = ReadFailure?.Invoke(path);
        if (error is not null) throw error;
        return _inner.ReadAllBytes(path);
    }
    public void WriteAllBytes(string path, byte[] bytes)
    {
        Exception? error = WriteFailure?.Invoke(path);
        if (error is not null) throw error;
        WriteCount++;
        _inner.WriteAllBytes(path, bytes);
    }
    public void EnsureDirectory(string path) => _inner.EnsureDirectory(path);
    public void WriteSecretFile(string path, byte[] bytes)
    {
        // Secret-file writes share WriteFailure with plain writes, so one hook can fail both
        // kinds.
        Exception? error = WriteFailure?.Invoke(path);
        if (error is not null) throw error;
        WriteCount++;
        _inner.WriteSecretFile(path, bytes);
    }
    public void VerifySecretFileProtection(string path) => _inner.VerifySecretFileProtection(path);
    public void ReplaceAtomically(string stagingPath, string targetPath)
    {
        // The hook receives the target path, not the staging path, so tests key replace failures
        // on the final file.
        Exception? error = ReplaceFailure?.Invoke(targetPath);
        if (error is not null) throw error;
        ReplaceCount++;
        _inner.ReplaceAtomically(stagingPath, targetPath);
        AfterReplace?.Invoke(targetPath);
    }
    public void MoveFile(string source, string destination, bool overwrite)
        => _inner.MoveFile(source, destination, overwrite);
    /// <summary>
    /// DeleteCount has no failure hook and is incremented before the wrapped delete runs.
    /// </summary>
    public void DeleteFile(string path) { DeleteCount++; _inner.DeleteFile(path); }
    public IReadOnlyList<string> EnumerateFiles(string directory) => _inner.EnumerateFiles(directory);
    public IReadOnlyList<string> EnumerateDirectories(string directory) => _inner.EnumerateDirectories(directory);
    public DateTimeOffset GetLastWriteTime(string path) => _inner.GetLastWriteTime(path);

    private readonly IFileOperations _inner;
    /// <summary>
    /// If no inner instance is given, every forwarded call reaches RealFileOperations.Instance,
    /// which means the real disk.
    /// </summary>
    public FaultInjectingFileOperations(IFileOperations? inner = null) => _inner = inner ?? RealFileOperations.Instance;
}
