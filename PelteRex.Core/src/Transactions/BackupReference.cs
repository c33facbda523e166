/*
 * Names a backup file by its relative path, expected SHA-256 value and byte length.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelteRex.Core.Transactions;

public sealed record BackupReference(string RelativePath, string ExpectedSha256, long Bytes);
