/*
 * Puts the file-system calls used by the transaction code behind an interface, with a real
 * implementation that forwards to System.IO. Two members have default bodies that throw
 * NotSupportedException, so a provider must override them to write or check secret files. The real
 * provider adds its own rules on top of the raw calls: a staged replacement must sit in the
 * target's directory, deleting an absent file does nothing, and listing a missing directory gives
 * an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PelteRex.Core.Transactions;

public interface IFileOperations
{
    bool FileExists(string path);
    byte[] ReadAllBytes(string path);
    void WriteAllBytes(string path, byte[] bytes);
    void EnsureDirectory(string path);
    void ReplaceAtomically(string stagingPath, string targetPath);
    void MoveFile(string source, string destination, bool overwrite);
    void DeleteFile(string path);
    IReadOnlyList<string> EnumerateFiles(string directory);
    IReadOnlyList<string> EnumerateDirectories(string directory);
    DateTimeOffset GetLastWriteTime(string path);
    void WriteSecretFile(string path, byte[] bytes) => throw new NotSupportedException("This file provider does not support secure creation.");
    void VerifySecretFileProtection(string path) => throw new NotSupportedException("This file provider cannot verify secret file protection.");
}

public sealed class RealFileOperations : IFileOperations
{
    /// <summary>
    /// Shared instance, since the class holds no state.
    /// </summary>
    public static readonly RealFileOperations Instance = new();
    public bool FileExists(string path) => File.Exists(path);
    public byte[] ReadAllBytes(string path) => File.ReadAllBytes(path);
    public void WriteAllBytes(string path, byte[] bytes) => File.WriteAllBytes(path, bytes);
    public void WriteSecretFile(string path, byte[] bytes)
    {
        WindowsPrivateFile.WriteNew(path, bytes);
    }
    public void VerifySecretFileProtection(string path)
    {
        WindowsPrivateFile.Verify(path);
    }
    public void EnsureDirectory(string path) => Directory.CreateDirectory(path);

    public void ReplaceAtomically(string stagingPath, string targetPath)
    {
        ArgumentNullException.ThrowIfNull(stagingPath);
        ArgumentNullException.ThrowIfNull(targetPath);
        // Both paths are made absolute before comparing, so relative and absolute forms of one
        // folder are equal. The comparison also ignores case, so C:\Data and c:\data match.
        var stagingDirectory = Path.GetDirectoryName(Path.GetFullPath(stagingPath));
        var targetDirectory = Path.GetDirectoryName(Path.GetFullPath(targetPath));
        if (!string.Equals(stagingDirectory, targetDirectory, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("暂存文件必须与目标在同一目录，才能做安全替换。");
        }
        // File.Replace needs an existing target, so a first write falls back to a move. No backup
        // copy is kept, and metadata errors do not fail the swap.
        if (File.Exists(targetPath))
        {
            File.Replace(stagingPath, targetPath, null, ignoreMetadataErrors: true);
        }
        else
        {
            File.Move(stagingPath, targetPath);
        }
    }

    public void MoveFile(string source, string destination, bool overwrite) => File.Move(source, destination, overwrite);
    public void DeleteFile(string path) { if (File.Exists(path)) File.Delete(path); }

    public IReadOnlyList<string> EnumerateFiles(string directory)
    {
        // A missing directory returns an empty list instead of throwing.
        if (!Directory.Exists(directory)) return Array.Empty<string>();
        var list = new List<string>();
        // Copying into a list ends the lazy enumeration here, so the caller gets a fixed snapshot.
        list.AddRange(Directory.EnumerateFiles(directory));
        return list.AsReadOnly();
    }

    public IReadOnlyList<string> EnumerateDirectories(string directory)
    {
        if (!Directory.Exists(directory)) return Array.Empty<string>();
        var list = new List<string>();
        list.AddRange(Directory.EnumerateDirectories(directory));
        return list.AsReadOnly();
    }

    /// <summary>
    /// The UTC DateTime becomes a DateTimeOffset with zero offset.
    /// </summary>
    public DateTimeOffset GetLastWriteTime(string path) => File.GetLastWriteTimeUtc(path);
}
