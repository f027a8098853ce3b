/*
 * Holds two data shapes with init-only properties. AppUpdateStatus is a snapshot of the updater:
 * version, last check, offer, phase, progress, rebuild step and retry schedule.
 * AppUpdateVersionInfo describes one version entry together with its status and size.
 */
using System;

using Velopack;

namespace SyleMex.AppUpdate;

public sealed class AppUpdateStatus
{
    public string? CurrentVersion { get; init; }
    public bool Installed { get; init; }
    public bool ServersConfigured { get; init; }
    public bool ScanEnabled { get; init; }
    public UpdateTrack Track { get; init; }
    public bool Checking { get; init; }
    public DateTimeOffset? LastCheckedAt { get; init; }
    public bool? LastCheckSucceeded { get; init; }
    public string? LastError { get; init; }
    public string? LastServer { get; init; }
    public string? NewestOffered { get; init; }
    public bool UpdateAvailable { get; init; }
    public bool CurrentRecalled { get; init; }
    public string? CurrentNote { get; init; }
    public AppUpdatePhase Phase { get; init; }
    public string? TargetVersion { get; init; }
    public int Progress { get; init; }
    public AppUpdateStage? Stage { get; init; }
    public AppUpdateRebuildStep? RebuildStep { get; init; }
    public int? RebuildPercent { get; init; }
    public int Attempt { get; init; }
    public DateTimeOffset? NextRetryAt { get; init; }
}

public sealed class AppUpdateVersionInfo
{
    /// <summary>
    /// Defaults to an empty string, so it is never null even when left unset.
    /// </summary>
    public string Version { get; init; } = "";
    public UpdateVersionStatus Status { get; init; }
    public string? Date { get; init; }
    public string? Note { get; init; }
    public long FullSize { get; init; }
    public bool Downloadable { get; init; }
    public bool Offered { get; init; }
    public bool IsCurrent { get; init; }
}
