using Hi.Common.PathUtils;
using SyleMex_webservice.Common;

namespace SyleMex.AiHands;

/// <summary>What <see cref="AiHandsHost"/> works with: the Admin directory and the path roots, the places no container
/// may reach, where the helper and the manifest are, and the test options.</summary>
public sealed class AiHandsHostOptions
{
    /// <summary>The Admin directory the container is given; empty when none is set (ProxyConfig:AdminDirectory).</summary>
    public string AdminDirectory { get; init; } = "";

    /// <summary>The path roots HiNC serves, the Admin directory among them; none may be a drive's top or hold a
    /// protected place.</summary>
    public required PathPolicy PathPolicy { get; init; }

    /// <summary>The places neither a path root nor a tool folder may hold.</summary>
    public IReadOnlyList<PathRootsStartup.ProtectedPlace> ProtectedPlaces { get; init; } = [];

    /// <summary>The folder of the helper, HiNC-AiHands.exe; the container is given read and execute on it.</summary>
    public required string HelperFolder { get; init; }

    /// <summary>The folder of the manifest journal (<see cref="AiHandsManifestStore.DefaultFolder"/>).</summary>
    public required string ManifestFolder { get; init; }

    /// <summary>This installation and environment's key among the profiles' owners (<see cref="AiHandsHost.InstanceKeyOf"/>).</summary>
    public required string InstanceKey { get; init; }

    /// <summary>HiNC:AiHandsAssumeAdminSetupForTest: the administrator's one-time setup counts as done. A test option only.</summary>
    public bool AssumeAdminSetup { get; init; }

    /// <summary>HiNC:AiHandsCmdShellForTest: the helper runs commands in cmd. A test option only.</summary>
    public bool CmdShell { get; init; }

    /// <summary>How long the container's connection to HiNC's address is tried in the one-time setup's check.</summary>
    public TimeSpan LoopbackTimeout { get; init; } = TimeSpan.FromSeconds(5);
}
