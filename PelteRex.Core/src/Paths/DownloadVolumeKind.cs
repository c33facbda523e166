namespace PelteRex.Core.Paths;

/// <summary>本机卷的种类；只有已就绪的本机固定磁盘可以存放下载。</summary>
public enum DownloadVolumeKind
{
    Unknown,
    FixedLocal,
    Removable,
    Network,
    OpticalDisc,
    RamDisk
}
