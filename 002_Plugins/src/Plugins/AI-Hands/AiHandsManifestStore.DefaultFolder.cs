using System.IO;

namespace SyleMex.AiHands;

public sealed partial class AiHandsManifestStore
{
    /// <summary>
    ///     Where the Windows user's record of the AI hands lives:
    ///     %LOCALAPPDATA%\HiNC\AiHands. One record serves every HiNC
    ///     installation of the user, as the containers it lists may be shared.
    /// </summary>
    public static string DefaultFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HiNC", "AiHands");
}
