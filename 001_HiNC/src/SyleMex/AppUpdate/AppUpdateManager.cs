using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace SyleMex.AppUpdate;

/// <summary>
/// Velopack 的 <see cref="UpdateManager"/> 派生類別。<br />
/// 清理套件時，若指定保留的安裝包不存在，改為保留本機最新的完整套件。
/// </summary>
public sealed class AppUpdateManager : UpdateManager {
    /// <summary>
    /// 建立 <see cref="AppUpdateManager"/> 實例
    /// </summary>
    /// <param name="source">更新來源</param>
    /// <param name="options">更新選項（可為 null）</param>
    /// <param name="locator">Velopack 位置定位器</param>
    public AppUpdateManager(IUpdateSource source, UpdateOptions? options, IVelopackLocator locator) : base(source, options, locator) {
    }

    /// <summary>
    /// 清除未使用的套件。<br />
    /// 此方法會檢查保留檔案是否存在；若不存在，則改為保留本機最新的完整套件。
    /// </summary>
    /// <param name="assetToKeep">要保留的套件路徑</param>
    protected override void CleanPackagesExcept(string? assetToKeep) {
        // A null target or an existing file goes to the base cleanup unchanged; only a named file
        // that is missing on disk triggers the fallback below.
        if ( assetToKeep == null || File.Exists(assetToKeep) ) {
            base.CleanPackagesExcept(assetToKeep);
            return;
        }
        var full = Locator.GetLatestLocalFullPackage();
        // With no local full package, null is passed, the same as a null assetToKeep above.
        base.CleanPackagesExcept(full != null ? Path.Combine(Locator.PackagesDir, full.FileName) : null);
    }
}
