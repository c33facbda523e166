namespace PelteRex.Core.Paths;

/// <summary>专属目录的类别，决定它能否落在云同步根内。</summary>
public enum PathClass
{
    /// <summary>本机普通：日志、诊断、下载等，不做同步根检查。</summary>
    Local,

    /// <summary>本机私有：设置、日志记录、状态；落在同步根内只记说明。</summary>
    Private,

    /// <summary>可能含秘密：备份与暂存；落在同步根内则阻止写入秘密。</summary>
    SecretBearing
}
