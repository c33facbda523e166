/*
 * Builds the startup recovery session from production parts: a file-backed transaction journal,
 * real file operations, a backup material store with a cloud-sync detector, a fail-closed
 * permission guard and the physical path guard, all passed into one transaction engine. The media
 * probe comes from the Windows deployment settings.
 */
using PelteRex.Core.Flow;
using PelteRex.Core.Transactions;
using PelteRex.Platform.Windows;
using PelteRex.Platform.Windows.Media;

namespace PelteRex.App.Flow;

/// <summary>启动恢复生产工厂：真实事务日志、恢复材料、权限守卫与媒体探针配对。绝不注入假 Mock。</summary>
internal static class StartupRecoveryFactory
{
    public static StartupRecoverySession Create(PelteRex.Core.Paths.PelteRexPaths paths)
    {
        var journal = new FileTransactionJournalStore(paths.JournalDirectory);
        var files = RealFileOperations.Instance;
        var material = new RecoveryMaterialStore(
            files, paths.BackupsDirectory, new PelteRex.Platform.Windows.WindowsCloudSyncDetector());
        var guard = new FailClosedPermissionGuard();
        var engine = new ConfigTransactionEngine(journal, files, material, guard, null, WindowsPhysicalPathGuard.Instance);
        var probe = Distribution.WindowsDistributionDeployment.CreateMediaProbe();
        // The probe is created once. Each time the session calls the delegate, it blocks on
        // ProbeAsync through GetAwaiter().GetResult().
        var session = new StartupRecoverySession(engine, () => probe.ProbeAsync().GetAwaiter().GetResult(), false);
        return session;
    }
}
