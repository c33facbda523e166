/*
 * Signs and verifies a catalog of desktop release downloads and keeps a replay checkpoint for it.
 * The codec serializes a catalog, signs its exact UTF-8 bytes with an ECDSA key and wraps payload
 * and signature in a base64 envelope. Verify undoes this: it checks the signature against a single
 * matching trust anchor, validates every release and compares sequence and payload hash with the
 * last checkpoint. The client downloads the envelope over HTTPS under size and time limits, then
 * hands it to Verify. A caller passes CatalogCheckpointStore.Read into Verify and calls Save only
 * with an accepted result.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using PelteRex.Core.Paths;
namespace PelteRex.Core.Distribution;
public static class DistributionCatalogCodec
{
    /// <summary>
    /// The signed bytes repeat the Domain text literally, so the two must stay equal.
    /// MaximumEnvelopeBytes is 2 MiB (2 × 1024 × 1024). Verify counts UTF-8 bytes of the text, and
    /// the client counts raw downloaded bytes.
    /// </summary>
    public const string Domain="PELTEREX-DISTRIBUTION-V1";public const int MaximumEnvelopeBytes=2097152;
    /// <summary>
    /// These options serve envelopes, catalogs and checkpoints alike. Names are camelCase and
    /// case-sensitive, unknown members throw, and nesting stops at depth 32, so any extra or
    /// misspelled field fails deserialization.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions=new(){PropertyNamingPolicy=JsonNamingPolicy.CamelCase,PropertyNameCaseInsensitive=false,UnmappedMemberHandling=System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,WriteIndented=true,MaxDepth=32};
    public static string Serialize(DistributionCatalog catalog)=>JsonSerializer.Serialize(catalog,JsonOptions);
    /// <summary>
    /// The payload travels as base64 so that the verifier checks the very bytes that were signed
    /// rather than a re-serialized copy.
    /// </summary>
    public static string Sign(DistributionCatalog catalog,ECDsa privateKey,string keyId){var payload=Encoding.UTF8.GetBytes(Serialize(catalog));var sig=privateKey.SignData(SigningBytes(keyId,payload),HashAlgorithmName.SHA256);return JsonSerializer.Serialize(new DistributionEnvelope(Domain,keyId,Convert.ToBase64String(payload),Convert.ToBase64String(sig)),JsonOptions);}
    /// <summary>
    /// Any failure returns a rejection code instead of throwing. The order is fixed: size,
    /// duplicate names, envelope, anchor, signature, payload parse, content rules, replay. No
    /// payload JSON is parsed before its signature checks out.
    /// </summary>
    public static CatalogVerification Verify(string envelopeJson,IReadOnlyCollection<DistributionTrustAnchor> anchors,DateTimeOffset now,CatalogCheckpoint? checkpoint=null)
    {
        try{
            if(string.IsNullOrWhiteSpace(envelopeJson)||Encoding.UTF8.GetByteCount(envelopeJson)>MaximumEnvelopeBytes)return Reject("CATALOG_SIZE","目录为空或超过大小上限。");
            // A duplicate name throws JsonException, which becomes MALFORMED_CATALOG. This leaves
            // each name with a single value before typed deserialization.
            RejectDuplicateProperties(envelopeJson);
            var envelope=JsonSerializer.Deserialize<DistributionEnvelope>(envelopeJson,JsonOptions);
            if(envelope is null||envelope.Domain!=Domain||string.IsNullOrWhiteSpace(envelope.KeyId))return Reject("CATALOG_SCHEMA","目录格式或签名域不匹配。");
            // Zero anchors or several anchors with this key id both reject, so a key id must map
            // to exactly one public key.
            var candidates=anchors.Where(a=>a.KeyId==envelope.KeyId).ToArray();if(candidates.Length!=1)return Reject("UNKNOWN_TRUST_KEY","没有唯一的内置信任公钥；尚未接入发布服务。");
            var anchor=candidates[0];var payload=Convert.FromBase64String(envelope.PayloadBase64);
            var signature=Convert.FromBase64String(envelope.SignatureBase64);using var key=ECDsa.Create();key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(anchor.PublicKeySpkiBase64),out var read);
            // The imported length must equal the whole SPKI blob, so trailing bytes after the key
            // are refused.
            if(read!=Convert.FromBase64String(anchor.PublicKeySpkiBase64).Length||!key.VerifyData(SigningBytes(envelope.KeyId,payload),signature,HashAlgorithmName.SHA256))return Reject("BAD_DISTRIBUTION_SIGNATURE","分发目录签名无效，未启用下载。");
            // The decoder is set to throw on invalid UTF-8. Its exception derives from
            // ArgumentException and is caught below.
            var json=new UTF8Encoding(false,true).GetString(payload);RejectDuplicateProperties(json);
            var catalog=JsonSerializer.Deserialize<DistributionCatalog>(json,JsonOptions);
            var v=ValidateCatalog(catalog,anchor.AllowedOrigins,now);if(v is not null)return v;
            // The lowercase hex of the raw payload bytes uses the same format the checkpoint store
            // demands.
            var sha=Convert.ToHexString(SHA256.HashData(payload)).ToLowerInvariant();
            // Take checkpoint sequence 7 with hash H. Sequence 6 is rejected, and so is sequence 7
            // with a different hash. Sequence 7 with H, or sequence 8, passes.
            if(checkpoint is not null&&(catalog!.Sequence<checkpoint.Sequence||(catalog.Sequence==checkpoint.Sequence&&sha!=checkpoint.PayloadSha256)))return Reject("CATALOG_REPLAY","目录序号回退或同一序号内容发生变化。");
            return new(true,"VERIFIED_DISTRIBUTION_CATALOG","分发目录签名、期限、来源和发行物身份核对通过；不等于原厂签名或 Alpha 兼容通过。",catalog,sha){
                SignedEnvelope=envelopeJson
            };
        }catch(Exception ex) when(ex is JsonException or FormatException or CryptographicException or ArgumentException or InvalidOperationException or NullReferenceException)
        {return Reject("MALFORMED_CATALOG","目录或信任资料无效，已拒绝；没有修改原有文件。");}
    }
    /// <summary>
    /// Returns the first failing rule as a rejection, or null when every release passes.
    /// </summary>
    public static CatalogVerification? ValidateCatalog(DistributionCatalog? c,IReadOnlyCollection<string> allowedOrigins,DateTimeOffset now)
    {
        if(c is null||c.SchemaVersion!=1||c.Channel!="stable"||c.Sequence<=0||c.Releases is null||c.Releases.Length is<1 or>200)return Reject("CATALOG_SCHEMA","目录结构、通道、序号或条目数量无效。");
        // Up to 5 minutes of clock skew is tolerated on the issue time, and the lifetime is capped
        // at 31 days. A catalog issued now that expires in 32 days is rejected.
        if(c.IssuedAtUtc>now.AddMinutes(5)||c.ExpiresAtUtc<=now||c.ExpiresAtUtc<=c.IssuedAtUtc||c.ExpiresAtUtc-c.IssuedAtUtc>TimeSpan.FromDays(31))return Reject("CATALOG_EXPIRED","目录已过期、尚未生效或有效期过长；请获取新的签名目录。");
        var identities=new HashSet<string>(StringComparer.Ordinal);
        foreach(var r in c.Releases)
        {
            if(r is null||!Token(r.ProductId)||!Token(r.Version)||string.IsNullOrWhiteSpace(r.Name)||r.Name.Length>128||r.Platform is not("windows"or"macos")||r.Architecture is not("x64"or"x86"or"arm64"or"universal"))return Reject("RELEASE_IDENTITY","软件、平台、版本或架构不明确。");
            if(r.Platform=="windows"&&r.Architecture=="universal")return Reject("RELEASE_ARCH","Windows 发行物不能使用 Mac Universal 架构。");
            // 32L keeps the 32 GiB cap (34,359,738,368 bytes) in long arithmetic. The hash must be
            // exactly 64 lowercase hex characters.
            if(!SafeFileName(r.FileName)||r.SizeBytes<=0||r.SizeBytes>32L*1024*1024*1024||r.Sha256 is null||!Regex.IsMatch(r.Sha256,"^[a-f0-9]{64}$",RegexOptions.CultureInvariant))return Reject("RELEASE_FILE","文件名、大小或 SHA-256 不合法。");
            var ext=Path.GetExtension(r.FileName).ToLowerInvariant();
            if(!(r.Platform=="windows"?new[]{".exe",".msi",".msix",".msixbundle",".appx",".appxbundle",".zip"}:new[]{".dmg",".pkg",".zip"}).Contains(ext,StringComparer.Ordinal))return Reject("NOT_DESKTOP_PACKAGE","不是受支持的完整桌面软件包类型。");
            if(r.Platform=="windows"){
                // "10.0.19041" passes. "10.0" fails because Build is -1 when there are two parts,
                // and "10.0.19041.1" fails because its revision is 1.
                if(!Version.TryParse(r.MinimumWindowsVersion,out var windowsVersion)||windowsVersion.Major<10||windowsVersion.Build<0||windowsVersion.Revision>0)return Reject("WINDOWS_VERSION_REQUIRED","Windows 发行物必须签名绑定明确的最低系统版本（major.minor.build）。");
                // This comes after the extension check, so MSIX and APPX files that passed the
                // Windows list are still rejected here.
                if(r.InstallationContract!="SINGLE_FILE_SELF_CONTAINED"||ext is ".msix" or".msixbundle" or".appx" or".appxbundle")return Reject("MULTI_FILE_NOT_SUPPORTED","当前仅交付已明确批准的单文件自包含安装包；依赖或许可证组合尚未实现，已拒绝上架。");
            }
            if(!r.FullDesktopPackage||!r.RedistributionApproved||string.IsNullOrWhiteSpace(r.ApprovalReference)||string.IsNullOrWhiteSpace(r.Publisher)||!Uri.TryCreate(r.UpstreamEvidenceUrl,UriKind.Absolute,out var ev)||ev.Scheme!="https")return Reject("UNAPPROVED_RELEASE","完整包、分发授权或上游来源证据尚未确认，不能上架。");
            // The list may be empty but holds at most 16 names, none of them blank.
            if(r.InstalledDisplayNames is null||r.InstalledDisplayNames.Length>16||r.InstalledDisplayNames.Any(string.IsNullOrWhiteSpace))return Reject("DISCOVERY_IDENTITY","已安装软件的识别条件无效。");
            if(!identities.Add(Identity(r)))return Reject("DUPLICATE_RELEASE","目录中存在重复的产品/平台/架构/版本。");
            // This counts every release sharing product, platform and architecture. Two versions
            // of one product for windows/x64 fail even though their identities differ.
            if(c.Releases.Count(x=>x is not null&&x.ProductId==r.ProductId&&x.Platform==r.Platform&&x.Architecture==r.Architecture)!=1)return Reject("AMBIGUOUS_RECOMMENDATION","同一产品/平台/架构存在多个推荐版本。");
            if(r.DownloadUrls is null||r.DownloadUrls.Length is<1 or>5||r.DownloadUrls.Distinct(StringComparer.Ordinal).Count()!=r.DownloadUrls.Length)return Reject("RELEASE_URLS","下载地址为空、重复或超过上限。");
            // IsAllowedUrl runs first, so new Uri cannot fail. The path suffix ties each URL to
            // the product, platform, architecture, version, hash and file name of its release.
            foreach(var u in r.DownloadUrls)
                if(!IsAllowedUrl(u,allowedOrigins)||!new Uri(u).AbsolutePath.EndsWith("/"+RelativePackagePath(r),StringComparison.Ordinal))return Reject("UNTRUSTED_DOWNLOAD_ORIGIN","下载源不是内置允许的 HTTPS 来源，或未绑定不可变发行物路径。");
        }return null;
    }
    /// <summary>
    /// The URL must be HTTPS with no user info, query or fragment. An origin counts only if it is a
    /// bare HTTPS root. Scheme, host and port are compared case-insensitively through the authority
    /// part.
    /// </summary>
    public static bool IsAllowedUrl(string value,IReadOnlyCollection<string> allowedOrigins)
    {
        if(!Uri.TryCreate(value,UriKind.Absolute,out var u)||u.Scheme!="https"||u.UserInfo.Length>0||u.Fragment.Length>0||u.Query.Length>0)return false;
        return allowedOrigins.Any(o=>Uri.TryCreate(o,UriKind.Absolute,out var a)&&a.Scheme=="https"&&a.AbsolutePath=="/"&&a.UserInfo.Length==0&&a.Query.Length==0&&a.Fragment.Length==0&&string.Equals(u.GetLeftPart(UriPartial.Authority),a.GetLeftPart(UriPartial.Authority),StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Builds packages/product/platform/architecture/version/sha256/escaped-file-name. Download
    /// URLs must end with this path.
    /// </summary>
    public static string RelativePackagePath(DesktopRelease r)=>string.Join('/',"packages",r.ProductId,r.Platform,r.Architecture,r.Version,r.Sha256,Uri.EscapeDataString(r.FileName));
    public static string Identity(DesktopRelease r)=>$"{r.ProductId}/{r.Platform}/{r.Architecture}/{r.Version}";
    /// <summary>
    /// The name starts with a letter or digit, has at most 180 characters and does not end in a
    /// dot. The part before the first dot may not be a Windows device name: "con.txt" fails, while
    /// "console.exe" passes.
    /// </summary>
    public static bool SafeFileName(string? value)=>value!=null&&Regex.IsMatch(value,"^[A-Za-z0-9][A-Za-z0-9._-]{0,179}$",RegexOptions.CultureInvariant)&&!value.EndsWith('.')&&!Regex.IsMatch(value.Split('.')[0],"^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])$",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
    private static bool Token(string? value)=>value!=null&&Regex.IsMatch(value,"^[A-Za-z0-9][A-Za-z0-9._-]{0,79}$",RegexOptions.CultureInvariant)&&value!="."&&value!="..";
    /// <summary>
    /// Rejections never carry a catalog or hash.
    /// </summary>
    private static CatalogVerification Reject(string code,string message)=>new(false,code,message,null,null);
    /// <summary>
    /// The signed bytes are the fixed domain line, then the key id prefixed by its length, then the
    /// payload. Signing the key id stops an envelope from being relabelled with another key, and
    /// the length prefix keeps the key id and payload boundary unambiguous. For key id "k1" the
    /// prefix is "PELTEREX-DISTRIBUTION-V1\n2:k1\n". Sign and Verify must build exactly these bytes.
    /// </summary>
    private static byte[] SigningBytes(string keyId,byte[] payload){var prefix=Encoding.UTF8.GetBytes("PELTEREX-DISTRIBUTION-V1\n"+keyId.Length+":"+keyId+"\n");var r=new byte[prefix.Length+payload.Length];Buffer.BlockCopy(prefix,0,r,0,prefix.Length);Buffer.BlockCopy(payload,0,r,prefix.Length,payload.Length);return r;}
    /// <summary>
    /// Walks every object and array recursively. Names compare ordinally, so "a" and "A" do not
    /// clash.
    /// </summary>
    public static void RejectDuplicateProperties(string json){using var doc=JsonDocument.Parse(json,new(){MaxDepth=32});Walk(doc.RootElement);static void Walk(JsonElement e){if(e.ValueKind==JsonValueKind.Object){var seen=new HashSet<string>(StringComparer.Ordinal);foreach(var p in e.EnumerateObject()){if(!seen.Add(p.Name))throw new JsonException("Duplicate property");Walk(p.Value);}}else if(e.ValueKind==JsonValueKind.Array)foreach(var v in e.EnumerateArray())Walk(v);}}
}
public sealed class DistributionCatalogClient(HttpClient client)
{
    public async Task<CatalogVerification> FetchAsync(Uri endpoint,IReadOnlyCollection<DistributionTrustAnchor> anchors,DateTimeOffset now,CatalogCheckpoint? checkpoint,CancellationToken token)
    {
        // Before any request, the endpoint is checked against the union of all anchors' origins.
        // Once the signing key is known, the check narrows to that key's anchor.
        if(!DistributionCatalogCodec.IsAllowedUrl(endpoint.AbsoluteUri,anchors.SelectMany(a=>a.AllowedOrigins).ToArray()))return new(false,"ENDPOINT_NOT_TRUSTED","尚未设置受信任的发布地址；没有发起网络请求。",null,null);
        // The caller's token and a 30-second deadline both cancel. The catch tells them apart by
        // checking the caller's token.
        using var deadline=CancellationTokenSource.CreateLinkedTokenSource(token);deadline.CancelAfter(TimeSpan.FromSeconds(30));
        try{
            using var request=new HttpRequestMessage(HttpMethod.Get,endpoint);
            using var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,deadline.Token).ConfigureAwait(false);
            // A non-200 status, or a final URI that differs from the request after a redirect, is
            // refused.
            if(response.StatusCode!=System.Net.HttpStatusCode.OK||(response.RequestMessage?.RequestUri is {} finalUri&&finalUri!=endpoint))return new(false,"CATALOG_HTTP","发布目录不可用或发生跳转，未采用新的目录。",null,null);
            // This checks a declared length early. Without the header, the read loop enforces the
            // same cap.
            if(response.Content.Headers.ContentLength is>DistributionCatalogCodec.MaximumEnvelopeBytes)return new(false,"CATALOG_TOO_LARGE","发布目录超过大小限制。",null,null);
            await using var input=await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);using var output=new MemoryStream();var buffer=new byte[32768];int n;
            // Reading stops as soon as the running total would pass the cap, so at most 2 MiB is
            // buffered.
            while((n=await input.ReadAsync(buffer,deadline.Token).ConfigureAwait(false))>0){if(output.Length+n>DistributionCatalogCodec.MaximumEnvelopeBytes)return new(false,"CATALOG_TOO_LARGE","发布目录超过大小限制。",null,null);await output.WriteAsync(buffer.AsMemory(0,n),deadline.Token).ConfigureAwait(false);}
            var json=new UTF8Encoding(false,true).GetString(output.ToArray());
            var result=DistributionCatalogCodec.Verify(json,anchors,now,checkpoint);
            if(!result.Accepted)return result;
            // Verify accepted the envelope, so parsing succeeds here and Single finds exactly one
            // anchor.
            var envelope=JsonSerializer.Deserialize<DistributionEnvelope>(json,DistributionCatalogCodec.JsonOptions)!;
            var anchor=anchors.Single(a=>a.KeyId==envelope.KeyId);
            // This blocks a catalog served from one anchor's origin but signed by another anchor's
            // key.
            if(!DistributionCatalogCodec.IsAllowedUrl(endpoint.AbsoluteUri,anchor.AllowedOrigins))return new(false,"ENDPOINT_KEY_MISMATCH","目录地址与签名公钥的授权来源不一致，未采用该目录。",null,null);
            return result;
        }catch(OperationCanceledException){return new(false,token.IsCancellationRequested?"CANCELLED":"CATALOG_TIMEOUT","已取消或获取目录超时；原目录不变。",null,null);}
        catch(Exception ex) when(ex is HttpRequestException or IOException or ArgumentException){return new(false,"CATALOG_NETWORK","无法安全读取发布目录，请稍后重试；原目录不变。",null,null);}
    }
}
public sealed class CatalogCheckpointStore(string path,IPhysicalPathGuard? guard=null)
{
    private readonly IPhysicalPathGuard _guard=guard??ReparseAwarePathGuard.Instance;
    /// <summary>
    /// A missing file means no checkpoint yet. An oversized or malformed file throws instead of
    /// returning null, so corruption cannot switch off the replay check.
    /// </summary>
    public CatalogCheckpoint? Read(){Check(path);if(!File.Exists(path))return null;if(new FileInfo(path).Length>4096)throw new IOException("目录检查点过大，已停止更新。");var j=File.ReadAllText(path);DistributionCatalogCodec.RejectDuplicateProperties(j);var r=JsonSerializer.Deserialize<CatalogCheckpoint>(j,DistributionCatalogCodec.JsonOptions);if(r is null||r.Sequence<=0||r.PayloadSha256 is null||!Regex.IsMatch(r.PayloadSha256,"^[a-f0-9]{64}$"))throw new IOException("目录检查点损坏，不能绕过反回放检查。");return r;}
    /// <summary>
    /// The same rule as in Verify, checked again against the stored checkpoint, keeps Save from
    /// moving backwards. The data goes to a unique temp file opened with CreateNew and is flushed
    /// to disk, then moved over the target. Paths are re-inspected right before each use, and the
    /// finally block removes any temp file left behind.
    /// </summary>
    public void Save(CatalogVerification accepted){if(!accepted.Accepted||accepted.Catalog is null||accepted.PayloadSha256 is null)throw new ArgumentException("只能保存已验证的目录。");var prior=Read();if(prior is not null&&(accepted.Catalog.Sequence<prior.Sequence||(accepted.Catalog.Sequence==prior.Sequence&&accepted.PayloadSha256!=prior.PayloadSha256)))throw new IOException("拒绝目录检查点回退。");var dir=Path.GetDirectoryName(Path.GetFullPath(path))!;Check(dir);Directory.CreateDirectory(dir);Check(path);var tmp=path+"."+Guid.NewGuid().ToString("N")+".tmp";try{Check(tmp);using(var f=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){JsonSerializer.Serialize(f,new CatalogCheckpoint(accepted.Catalog.Sequence,accepted.PayloadSha256),DistributionCatalogCodec.JsonOptions);f.Flush(true);}Check(path);Check(tmp);File.Move(tmp,path,true);}finally{if(_guard.Inspect(tmp).Ok&&File.Exists(tmp))File.Delete(tmp);}}
    /// <summary>
    /// Any path the guard does not report as Ok stops the operation with an IOException.
    /// </summary>
    private void Check(string value){if(!_guard.Inspect(value).Ok)throw new IOException("目录检查点路径不安全。");}
}
