namespace PelteRex.Core.Download;

/// <summary>一个冻结的发布者公钥（SubjectPublicKeyInfo 的 Base64）。</summary>
public sealed record PublisherKey(string KeyId, string Algorithm, string Publisher, string PublicKeySpkiBase64);

/// <summary>
/// 不可变的发布者信任库：只由构造时给出的冻结公钥组成，keyId 区分大小写且不得重复
/// （重复时无法确定以哪把钥匙为准）。本阶段没有任何官方公钥，生产信任库为空。
/// </summary>
public sealed class PublisherTrustStore
{
    private readonly Dictionary<string, PublisherKey> _keys = new(StringComparer.Ordinal);

    public PublisherTrustStore(IEnumerable<PublisherKey> keys)
    {
        ArgumentNullException.ThrowIfNull(keys);
        foreach (var key in keys)
        {
            ArgumentNullException.ThrowIfNull(key);
            if (!_keys.TryAdd(key.KeyId, key))
            {
                throw new ArgumentException($"发布者信任库里 keyId {key.KeyId} 重复。", nameof(keys));
            }
        }
    }

    public int Count => _keys.Count;

    public PublisherKey? Find(string keyId) =>
        keyId is not null && _keys.TryGetValue(keyId, out var key) ? key : null;
}
