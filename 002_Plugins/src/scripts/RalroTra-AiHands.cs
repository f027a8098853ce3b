/*
 * Defines the manifest data model that the AiHandsManifestJson source-generated context
 * serializes: a version plus optional lists of profiles, admin setups and Git installs. The
 * context writes indented JSON with camelCase names and leaves out null properties. Non-nullable
 * booleans, DateTimes and doubles are always written. No member here validates or links entries.
 */
using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyleMex.AiHands;

[JsonSourceGenerationOptions(WriteIndented = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(AiHandsManifest))]
public sealed partial class AiHandsManifestJson : JsonSerializerContext;

public sealed class AiHandsManifest
{
    public int Version { get; set; }

    /// <summary>
    /// Nothing initializes these lists, so a JSON document without the array leaves the property
    /// null rather than empty, and readers must check before iterating.
    /// </summary>
    public List<ManifestProfile>? Profiles { get; set; }

    public List<ManifestAdminSetup>? AdminSetups { get; set; }

    public List<ManifestGit>? Gits { get; set; }
}

public sealed class ManifestProfile
{
    public string? Name { get; set; }

    public string? Sid { get; set; }

    public string? Admin { get; set; }

    public string? State { get; set; }

    public DateTime? GrantedUtc { get; set; }

    public double? GrantSeconds { get; set; }

    public List<string>? Ungranted { get; set; }

    public List<string>? ToolFolders { get; set; }

    public List<string>? Owners { get; set; }

    public List<ManifestClaim>? Claims { get; set; }

    /// <summary>
    /// Reuses the claim shape of a process id, start time and owner as a single value, apart from
    /// the Claims list.
    /// </summary>
    public ManifestClaim? RemovingBy { get; set; }

    public string? RemovalProblem { get; set; }
}

public sealed class ManifestAdminSetup
{
    public string? Name { get; set; }

    public string? Sid { get; set; }

    public string? Admin { get; set; }

    public List<string>? AncestorsWithAce { get; set; }

    public bool LoopbackReachable { get; set; }

    /// <summary>
    /// Non-nullable, so an unset value is written as DateTime.MinValue rather than omitted.
    /// </summary>
    public DateTime CheckedUtc { get; set; }
}

public sealed class ManifestClaim
{
    public int Pid { get; set; }

    public DateTime StartedUtc { get; set; }

    public string? Owner { get; set; }
}

public sealed class ManifestGit
{
    public string? Folder { get; set; }

    public string? Version { get; set; }

    public string? Tag { get; set; }

    public string? Asset { get; set; }

    public string? Sha256 { get; set; }

    public DateTime InstalledUtc { get; set; }

    /// <summary>
    /// Unlike GrantSeconds on profiles, this is non-nullable and is written as 0 when unset.
    /// </summary>
    public double Seconds { get; set; }
}
