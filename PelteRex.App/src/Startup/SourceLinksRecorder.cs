namespace PelteRex.App.Startup;

/// <summary>程序化来源链接检查的记录器：只记下交给它的打开与复制请求，不打开浏览器、不碰剪贴板。</summary>
internal sealed class SourceLinksRecorder
{
    /// <summary>
    /// Each list keeps requests in call order. The runner's checks expect both lists to stay empty.
    /// </summary>
    private readonly List<string> _openRequests = new();
    private readonly List<string> _copyRequests = new();

    public IReadOnlyList<string> OpenRequests => _openRequests;

    public IReadOnlyList<string> CopyRequests => _copyRequests;

    public void RecordOpen(string url) => _openRequests.Add(url);

    public void RecordCopy(string url) => _copyRequests.Add(url);
}
