/*
 * Sets up update servers that fail over to one another, for Velopack updates. Each configured
 * server becomes an UpdateServer that wraps either a web source or a folder source. InAttemptOrder
 * sorts the servers by priority and shuffles those of equal priority. FailoverUpdateSource walks
 * that list: it returns the first feed that loads, downloads from the feed's server first, and
 * gathers every server's error into one UpdateServersUnavailableException. RebuildProgress
 * estimates how far a package rebuild has got by watching files on disk. StallGuardDownloader
 * turns a download that stops receiving data into a TimeoutException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using HiNC;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Velopack;
using Velopack.Logging;
using Velopack.Sources;

namespace SyleMex.AppUpdate;

public sealed class UpdateServer
{
    /// <summary>
    /// Shared client with a 30-second limit, used here only to read version tables; package
    /// downloads go through Source instead.
    /// </summary>
    private static readonly HttpClient TableClient = new()
    {
        Timeout = TimeSpan.FromSeconds(30)
    };

    /// <summary>
    /// "http(s)" for a tree of files; "folder" for a UNC path or a local folder (both read as plain files).
    /// </summary>
    private readonly Uri? webBase;

    /// <summary>
    /// Set only for non-web servers. ReadVersionTableAsync branches on it, and exactly one of
    /// webBase and folder is non-null.
    /// </summary>
    private readonly string? folder;

    public string Name { get; }

    public string Url { get; }

    public int Priority { get; }

    public IUpdateSource Source { get; }

    public UpdateServer(string name, string url, int priority)
    {
        Name = name;
        Priority = priority;

        // Only absolute http or https URLs take the web branch; any other string is used as a
        // directory path.
        if (Uri.TryCreate(url, UriKind.Absolute, out Uri? parsed)
            && (parsed.Scheme == Uri.UriSchemeHttp || parsed.Scheme == Uri.UriSchemeHttps))
        {
            Url = url.EndsWith('/') ? url : url + '/';
            webBase = new Uri(Url);
            // Downloads use StallGuardDownloader, so a transfer that goes silent throws a
            // TimeoutException instead of hanging.
            Source = new SimpleWebSource(webBase, new StallGuardDownloader(), 30);
        }

        else
        {
            Url = url;
            folder = url;
            Source = new FolderUpdateSource(new DirectoryInfo(url));
        }
    }

    /// <summary>
    /// A missing table, either an absent file or an HTTP 404, gives an empty table rather than an
    /// error. Other HTTP errors throw from EnsureSuccessStatusCode, and parse errors propagate.
    /// </summary>
    public async Task<UpdateVersionTable> ReadVersionTableAsync(CancellationToken cancellationToken)
    {
        if (folder is not null)
        {
            string path = Path.Combine(folder, "hinc-versions.json");
            return File.Exists(path) ? UpdateVersionTable.Parse(await File.ReadAllTextAsync(path, cancellationToken)) : new UpdateVersionTable();
        }

        using HttpResponseMessage response = await TableClient.GetAsync(new Uri(webBase!, "hinc-versions.json"), cancellationToken);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return new UpdateVersionTable();
        }

        response.EnsureSuccessStatusCode();
        string json = await response.Content.ReadAsStringAsync(cancellationToken);
        return UpdateVersionTable.Parse(json);
    }

    /// <summary>
    /// Entries with a null value or a blank URL are skipped, and URLs are trimmed. Lower Priority
    /// values come first, and ties are shuffled anew on each call: {A:1, B:2, C:1} gives A and C in
    /// random order, then B. A null Servers map yields an empty list.
    /// </summary>
    public static List<UpdateServer> InAttemptOrder(AppUpdateConfig config)
    {
        return [.. (config.Servers ?? new Dictionary<string, UpdateServerConfig>())
            .Where(kv => !string.IsNullOrWhiteSpace(kv.Value?.Url))
            .Select(kv => new UpdateServer(kv.Key, kv.Value.Url!.Trim(), kv.Value.Priority))
            .GroupBy(s => s.Priority)
            .OrderBy(g => g.Key)
            .SelectMany(g => g.OrderBy(_ => Random.Shared.Next()))];
    }

    public override string ToString()
        => $"{Name} ({Url})";
}

/// <summary>
/// Wraps SimpleFileSource so that an unreachable folder or a feed with no assets throws.
/// FailoverUpdateSource then records these as failures and moves to the next server.
/// </summary>
sealed class FolderUpdateSource : IUpdateSource
{
    private DirectoryInfo folder;

    private readonly SimpleFileSource inner;

    public FolderUpdateSource(DirectoryInfo folder)
    {
        this.folder = folder;
        inner = new SimpleFileSource(folder);
    }

    public async Task<VelopackAssetFeed> GetReleaseFeed(IVelopackLogger logger, string? appId, string channel, Guid? stagingId = null, VelopackAsset? latestLocalRelease = null)
    {
        // DirectoryInfo caches Exists after its first read. Without Refresh, a share that went
        // offline after construction could still count as present.
        folder.Refresh();
        if (!folder.Exists)
        {
            throw new DirectoryNotFoundException($"The folder {folder.FullName} cannot be reached.");
        }

        VelopackAssetFeed feed = await inner.GetReleaseFeed(logger, appId, channel, stagingId, latestLocalRelease);
        // A null asset array counts as empty.
        if ((feed.Assets ?? []).Length == 0)
        {
            throw new InvalidDataException($"The folder {folder.FullName} holds no release.");
        }

        return feed;
    }

    public Task DownloadReleaseEntry(IVelopackLogger logger, VelopackAsset releaseEntry, string localFile, Action<int> progress, CancellationToken cancelToken = default)
        => inner.DownloadReleaseEntry(logger, releaseEntry, localFile, progress, cancelToken);
}

/// <summary>
/// The message joins each server's name and error message with "; ", and the inner exception is the
/// last failure's error. An empty failure list means no server was configured, and then there is no
/// inner exception.
/// </summary>
public sealed class UpdateServersUnavailableException : Exception
{ 
    public UpdateServersUnavailableException(string what, IReadOnlyList<(UpdateServer Server, Exception Error)> failures)
        : base(failures.Count == 0
            ? $"No update server is configured ({what})."
            : $"No update server delivered {what}: {string.Join("; ", failures.Select(f => $"{f.Server.Name}: {f.Error.Message}"))}", 
              failures.Count == 0 ? null : failures[^1].Error)
    {
    }
}

/// <summary>
/// Tries each server in list order and keeps the first that answers. It records which server
/// supplied the feed so that later downloads start there.
/// </summary>
public sealed class FailoverUpdateSource : IUpdateSource
{
    private readonly IReadOnlyList<UpdateServer> servers;

    public FailoverUpdateSource(IReadOnlyList<UpdateServer> servers)
    {
        this.servers = servers;
    }

    /// <summary>
    /// Server of the latest successful feed read or download. A failed call does not clear it.
    /// </summary>
    public UpdateServer? LastServer { get; private set; }

    /// <summary>
    /// Set only by a successful GetReleaseFeed, and kept through later failed attempts.
    /// </summary>
    public UpdateServer? FeedServer { get; private set; }

    /// <summary>
    /// When set, assets newer than this version are removed from the feed; an asset with an equal
    /// version is kept.
    /// </summary>
    public SemanticVersion? VersionCeiling { get; set; }

    public async Task<VelopackAssetFeed> GetReleaseFeed(IVelopackLogger logger, string? appId, string channel, Guid? stagingId = null, VelopackAsset? latestLocalRelease = null)
    {
        List<(UpdateServer Server, Exception Error)> failures = [];
        foreach (UpdateServer server in servers)
        {
            try
            {
                VelopackAssetFeed feed = await server.Source.GetReleaseFeed(logger, appId, channel, stagingId, latestLocalRelease);
                LastServer = server;
                FeedServer = server;
                if (VersionCeiling is not null)
                {
                    feed.Assets = [.. feed.Assets.Where(a => a.Version.CompareTo(VersionCeiling) <= 0)];
                }

                return feed;
            }
            catch (Exception error)
            {
                failures.Add((server, error));
            }
        }

        // Reached when every server failed, or when the list is empty.
        throw new UpdateServersUnavailableException("the release feed", failures);
    }

    public async Task DownloadReleaseEntry(IVelopackLogger logger, VelopackAsset releaseEntry, string localFile, Action<int> progress, CancellationToken cancelToken = default)
    {
        List<(UpdateServer Server, Exception Error)> failures = [];
        // The feed's server moves to the front and the rest keep their order, since OrderBy is
        // stable: servers [A, B, C] with FeedServer B are tried as [B, A, C].
        IReadOnlyList<UpdateServer> attempt = FeedServer is null
            ? servers
            : [.. servers.OrderBy(s => s == FeedServer ? 0 : 1)];
        foreach (UpdateServer server in attempt)
        {
            // Checked before each server, so a cancelled download does not start over on the next
            // one.
            cancelToken.ThrowIfCancellationRequested();
            try
            {
                await server.Source.DownloadReleaseEntry(logger, releaseEntry, localFile, progress, cancelToken);
                LastServer = server;
                return;
            }
            catch (OperationCanceledException) when (cancelToken.IsCancellationRequested)
            {
                // Only the caller's own cancellation propagates. Other cancellations, such as an
                // HttpClient timeout, fall through to the next catch and move on to the next
                // server.
                throw;
            }
            catch (Exception error)
            {
                failures.Add((server, error));
            }
        }

        throw new UpdateServersUnavailableException(releaseEntry.FileName, failures);
    }
}

/// <summary>
/// Estimates rebuild progress from file sizes on disk. During Unpack it compares the size of the
/// newest temporary work folder with the base package's unpacked size; during Repack it compares
/// the target's ".partial" file with the target size.
/// </summary>
public sealed class RebuildProgress
{
	private readonly string packagesDir;

	private readonly string partialPath;

	/// <summary>
	/// Sum of the uncompressed entry lengths in the base package, used as the 100% mark for
	/// unpacking.
	/// </summary>
	private readonly long baseUnpackedBytes;

	/// <summary>
	/// Size of the target asset, used as the 100% mark for the ".partial" file.
	/// </summary>
	private readonly long targetBytes;

	/// <summary>
	/// Work folders created before this moment are ignored as leftovers.
	/// </summary>
	private DateTime since;

	private DateTime measuredAt;

	/// <summary>
	/// Last result, returned between measurements and when reading the disk fails.
	/// </summary>
	private (AppUpdateRebuildStep? Step, int? Percent) last;

	private readonly object gate = new();

	private static readonly TimeSpan MeasureEvery = TimeSpan.FromMilliseconds(700);

	private RebuildProgress(string packagesDir, long baseUnpackedBytes, VelopackAsset target)
	{
		this.packagesDir = packagesDir;
		this.baseUnpackedBytes = baseUnpackedBytes;
		targetBytes = target.Size;
		partialPath = Path.Combine(packagesDir, target.FileName + ".partial");
	}

	/// <summary>
	/// Returns null when an argument or file name is missing, or when the base package cannot be
	/// opened as a zip; null means no progress can be tracked.
	/// </summary>
	public static RebuildProgress? TryCreate(string packagesDir, VelopackAsset baseRelease, VelopackAsset target)
	{
		if (packagesDir is null || baseRelease?.FileName is null || target?.FileName is null)
		{
			return null;
		}

		try
		{
			using ZipArchive archive = ZipFile.OpenRead(Path.Combine(packagesDir, baseRelease.FileName));
			return new RebuildProgress(packagesDir, archive.Entries.Sum(static e => e.Length), target);
		}

		catch (Exception)
		{
			return null;
		}

	}

	public void Start()
	{
		lock (gate)
		{
			// Moving the start 5 seconds back still counts a work folder created just before
			// Start. Resetting measuredAt makes the next Measure read the disk.
			since = DateTime.Now - TimeSpan.FromSeconds(5);
			measuredAt = default;
			last = (AppUpdateRebuildStep.Unpack, 0);
		}

	}

	public (AppUpdateRebuildStep? Step, int? Percent) Measure()
	{
		lock (gate)
		{
			// Reads the disk at most once every 700 ms and returns the cached result in between.
			if (DateTime.Now - measuredAt < MeasureEvery)
			{
				return last;
			}

			(AppUpdateRebuildStep? step, int? percent) = MeasureFiles();
			// If the new step compares lower than the previous one, the previous result is kept,
			// so the reported step never goes backwards in the enum's order.
			if (last.Step is { } previous && step is { } current && current < previous)
			{
				(step, percent) = last;
			}

			last = (step, percent);
			measuredAt = DateTime.Now;
			return (step, percent);
		}

	}

	private (AppUpdateRebuildStep? Step, int? Percent) MeasureFiles()
	{
		try
		{
			// A ".partial" file means repacking has begun, and its percentage is taken from the
			// bytes written so far.
			if (File.Exists(partialPath))
			{
				return (AppUpdateRebuildStep.Repack, Percent(WrittenLength(partialPath), targetBytes));
			}

			DirectoryInfo temp = new(Path.Combine(packagesDir, "VelopackTemp"));
			// Only the newest "tmp_*" folder created since Start is measured.
			DirectoryInfo? work = temp.Exists ? temp.EnumerateDirectories("tmp_*").Where(d => d.CreationTime >= since).OrderByDescending(static d => d.CreationTime).FirstOrDefault() : null;
			if (work is null)
			{
				return (AppUpdateRebuildStep.Unpack, 0);
			}

			long unpacked = work.EnumerateFiles("*", SearchOption.AllDirectories).Sum(static f => f.Length);
			int? unpackedPercent = Percent(unpacked, baseUnpackedBytes);
			// Because Percent caps at 99, reaching 99 counts as unpacking done: with 200 MB to
			// unpack and 198 MB present, this reports Repack with an unknown percentage until the
			// ".partial" file appears.
			return unpackedPercent is >= 99
				? (AppUpdateRebuildStep.Repack, null)
				: (AppUpdateRebuildStep.Unpack, unpackedPercent);
		}

		catch (Exception)
		{
			// Any I/O or access error leaves the last result unchanged.
			return last;
		}

	}

	/// <summary>
	/// Opening with ReadWrite and Delete sharing lets the length be read while the writer still
	/// holds the file. If opening fails with an IOException, it falls back to FileInfo.Length.
	/// </summary>
	private static long WrittenLength(string path)
	{
		try
		{
			using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
			return stream.Length;
		}

		catch (IOException)
		{
			return new FileInfo(path).Length;
		}

	}

	private static int? Percent(long part, long whole)
	{
		// Null when the whole is zero or negative. Otherwise it takes integer division clamped to
		// 0–99: 150 of 200 gives 75, and 250 of 200 gives 99.
		return whole <= 0 ? null : (int)Math.Clamp(part * 100 / whole, 0L, 99L);
	}
}

public sealed class StallGuardDownloader : HttpClientFileDownloader
{
	/// <summary>
	/// Write-only pass-through stream that calls written after each write completes. Read, Seek and
	/// SetLength throw.
	/// </summary>
	private sealed class WriteWatchStream : Stream
	{
		private readonly Stream inner;

		private readonly Action written;

		public override bool CanRead => false;

		public override bool CanSeek => false;

		public override bool CanWrite => true;

		public override long Length => inner.Length;

		public override long Position
		{
			get
			{
				return inner.Position;
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		public WriteWatchStream(Stream inner, Action written)
		{
			this.inner = inner;
			this.written = written;
		}

		public override void Flush()
		{
			inner.Flush();
		}

		public override Task FlushAsync(CancellationToken cancellationToken)
		{
			return inner.FlushAsync(cancellationToken);
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			inner.Write(buffer, offset, count);
			written();
		}

		public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
		{
			await inner.WriteAsync(buffer.AsMemory(offset, count), cancellationToken);
			written();
		}

		public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
		{
			await inner.WriteAsync(buffer, cancellationToken);
			written();
		}
	}

	public static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(60);

	/// <summary>
	/// The stall timer starts at 60 s and each write resets it, so only silence ends the download,
	/// not total time. A ten-minute download that writes every second passes; a 60-second gap
	/// cancels it.
	/// </summary>
	protected override async Task DownloadToStreamInternal(HttpClient client, string requestUri, Stream destination, Action<int>? progress = null, CancellationToken cancelToken = default)
	{
		using CancellationTokenSource stall = CancellationTokenSource.CreateLinkedTokenSource(cancelToken);
		stall.CancelAfter(StallTimeout);
		using WriteWatchStream watched = new(destination, () => stall.CancelAfter(StallTimeout));
		try
		{
			await base.DownloadToStreamInternal(client, requestUri, watched, progress, stall.Token);
		}

		catch (OperationCanceledException) when (!cancelToken.IsCancellationRequested && stall.IsCancellationRequested)
		{
			// Converted only when the stall timer fired and the caller did not cancel.
			// FailoverUpdateSource then records the TimeoutException and tries the next server,
			// while the caller's cancellation still propagates.
			throw new TimeoutException($"No data received from {requestUri} for {StallTimeout.TotalSeconds:0} s.");
		}

	}
}
