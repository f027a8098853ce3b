/*
 * Fetches the latest Git for Windows release description from the GitHub API, picks the 64-bit
 * busybox MinGit zip by its name pattern, and streams it into a scratch folder beside the target
 * while hashing it. The hash is compared with the SHA-256 the release states, the archive is
 * unpacked, and its git executable must pass WinVerifyTrust. Only then is the target folder
 * renamed aside and the new tree moved into its place, with the old one moved back if that move
 * fails. Results come back as a MinGitInstallReport, while cancellation by the caller leaves
 * InstallAsync as an exception; the finally block removes the scratch folder either way.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace SyleMex.AiHands;

/// <summary>
/// Installs the AI's git. It asks GitHub for the latest Git for Windows release, downloads its 64-bit busybox MinGit
/// asset and puts it into the MinGit folder. The asset is SHA-256-checked against the digest the release names, and
/// the cmd\git.exe inside must carry a valid Authenticode signature. The asset name and size are taken from the
/// release, so a new version needs no code change. If anything fails, the existing folder stays as it was.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed partial class MinGitInstaller
{
    // ----- limits -----

    /// <summary>The largest asset that is downloaded.</summary>
    public const long MaxBytes = 300L * 1024 * 1024;

    /// <summary>Time for establishing a connection, in seconds.</summary>
    public const int ConnectTimeoutSeconds = 5;

    /// <summary>Time for asking for the release.</summary>
    public static readonly TimeSpan ReleaseTimeout = TimeSpan.FromSeconds(30);

    /// <summary>Time for the whole download of the asset.</summary>
    public static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(15);

    /// <summary>Latest release of Git for Windows.</summary>
    public static readonly Uri DefaultReleaseUrl = new("https://api.github.com/repos/git-for-windows/git/releases/latest");

    /// <summary>
    /// Action identifier passed to both WinVerifyTrust calls in VerifyAuthenticode, the verify call
    /// and the close call.
    /// </summary>
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    // ----- parts of the installation -----

    /// <summary>The MinGit folder that is installed.</summary>
    private readonly string target;
    private readonly Uri releaseUrl;
    /// <summary>
    /// Null means CreateClient builds its own SocketsHttpHandler and the client disposes it; a
    /// handler given here is not disposed.
    /// </summary>
    private readonly HttpMessageHandler? handler;
    private readonly ILogger logger;

    public MinGitInstaller(string minGitFolder, ILogger logger, Uri? releaseUrl = null, HttpMessageHandler? handler = null)
    {
        // Normalised so that GetDirectoryName yields the real parent and the length arithmetic for
        // the '.old-' name works, e.g. "C:\x\MinGit\" becomes "C:\x\MinGit".
        target = Path.TrimEndingDirectorySeparator(Path.GetFullPath(minGitFolder));
        this.logger = logger;
        this.releaseUrl = releaseUrl ?? DefaultReleaseUrl;
        this.handler = handler;
    }

    /// <summary>
    /// Installs the current MinGit into the folder. <see cref="MinGitInstallReport.Failure"/> and
    /// <see cref="MinGitInstallReport.Reason"/> tell why if it did not succeed; the existing folder then stays as it was.
    /// </summary>
    public async Task<MinGitInstallReport> InstallAsync(CancellationToken cancellationToken)
    {
        // Feeds Elapsed in both the success report and every Fail report.
        Stopwatch watch = Stopwatch.StartNew();
        string parent = Path.GetDirectoryName(target)!;
        // "MinGit.download-" is 16 characters, so cutting at 24 keeps 8 hex digits of the Guid,
        // e.g. "MinGit.download-3f2a9c1b". DeleteLeftovers removes folders with this prefix, so a
        // crashed run's scratch is cleared by the next one.
        string scratch = Path.Combine(parent, ("MinGit.download-" + Guid.NewGuid().ToString("N"))[..("MinGit".Length + 18)]);
        // Filled in as the steps progress and captured by Fail, so a failure report shows how far
        // the install got.
        string? tag = null, asset = null, sha = null;
        long bytes = 0;
        DeleteLeftovers(parent);

        using HttpClient client = CreateClient();
        try
        {
            // 1. which release and which MinGit asset belongs to it
            JsonDocument release;
            // Linking lets either the caller's token or the 30-second release timeout end the
            // request. A timeout surfaces as OperationCanceledException, which Unreached reports
            // as "unreachable" only while the caller's own token is not cancelled.
            using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                timeout.CancelAfter(ReleaseTimeout);
                try
                {
                    using HttpResponseMessage answer = await client.GetAsync(releaseUrl, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
                    if (!answer.IsSuccessStatusCode)
                        return Fail("other", $"GitHub answered HTTP {(int)answer.StatusCode} for {releaseUrl}.");
                    await using Stream body = await answer.Content.ReadAsStreamAsync(timeout.Token);
                    release = await JsonDocument.ParseAsync(body, cancellationToken: timeout.Token);
                }
                catch (Exception ex) when (Unreached(ex, cancellationToken))
                {
                    return Fail("unreachable", releaseUrl.Host + " could not be reached: " + ex.Message);
                }
                catch (JsonException ex)
                {
                    return Fail("other", $"The answer of {releaseUrl} is no JSON: {ex.Message}");
                }
            }

            Uri? download;
            string? digest;
            long size;
            // Everything needed is copied into strings and numbers here, because JsonElements
            // become unusable once the document is disposed.
            using (release)
            {
                JsonElement root = release.RootElement;
                tag = root.TryGetProperty("tag_name", out JsonElement tagElement) && tagElement.ValueKind == JsonValueKind.String
                    ? tagElement.GetString() : null;
                // With no matching asset, or no "assets" array, this is default(JsonElement),
                // whose ValueKind is Undefined; the check below catches both cases.
                JsonElement chosen = root.TryGetProperty("assets", out JsonElement assets) && assets.ValueKind == JsonValueKind.Array
                    ? assets.EnumerateArray().FirstOrDefault(a => a.TryGetProperty("name", out JsonElement n)
                        && n.ValueKind == JsonValueKind.String && AssetName().IsMatch(n.GetString()!))
                    : default;
                if (chosen.ValueKind != JsonValueKind.Object)
                    return Fail("other", "The latest release (" + (tag ?? "no tag") + ") has no MinGit-<version>-busybox-64-bit.zip.");
                // Safe: the predicate above already required a string "name".
                asset = chosen.GetProperty("name").GetString()!;
                string? link = chosen.TryGetProperty("browser_download_url", out JsonElement linkElement) && linkElement.ValueKind == JsonValueKind.String
                    ? linkElement.GetString() : null;
                if (!Uri.TryCreate(link, UriKind.Absolute, out download) || download.Scheme != Uri.UriSchemeHttps && download.Scheme != Uri.UriSchemeHttp)
                    return Fail("other", "The release states no download address for " + asset + ".");
                digest = chosen.TryGetProperty("digest", out JsonElement digestElement) && digestElement.ValueKind == JsonValueKind.String
                    ? digestElement.GetString() : null;
                // Exactly "sha256:" plus 64 characters, 71 in all. The value is lowercased next so
                // that it compares with the lowercase hex computed from the download.
                if (digest is null || !digest.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase)
                    || digest.Length != "sha256:".Length + 64)
                    return Fail("other", "The release states no SHA-256 for " + asset + ", so the download could not be checked.");
                digest = digest["sha256:".Length..].ToLowerInvariant();
                // A missing or non-integer size becomes 0, which passes the pre-check below. The
                // byte count while streaming still enforces MaxBytes.
                size = chosen.TryGetProperty("size", out JsonElement sizeElement) && sizeElement.TryGetInt64(out long s) ? s : 0;
            }
            if (size > MaxBytes)
                return Fail("other", $"{asset} is {size} bytes, more than the {MaxBytes} taken.");

            // 2. the download, hashed with SHA-256 on the way, into its own folder
            Directory.CreateDirectory(scratch);
            // CreateNew cannot overwrite anything, since the scratch folder was just created with
            // a random name.
            string zip = Path.Combine(scratch, "MinGit.zip");
            using (CancellationTokenSource downloadTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                downloadTimeout.CancelAfter(DownloadTimeout);
                try
                {
                    using HttpResponseMessage file = await client.GetAsync(download, HttpCompletionOption.ResponseHeadersRead, downloadTimeout.Token);
                    if (!file.IsSuccessStatusCode)
                        return Fail("other", $"The download of {asset} was answered HTTP {(int)file.StatusCode}.");
                    await using (Stream input = await file.Content.ReadAsStreamAsync(downloadTimeout.Token))
                    await using (FileStream output = new(zip, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
                    using (IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                    {
                        byte[] buffer = new byte[81920];
                        int count;
                        // Each chunk is counted, checked against the limit, hashed and then
                        // written. The chunk that crosses MaxBytes is never written, and returning
                        // here disposes the streams before finally removes the scratch folder.
                        while ((count = await input.ReadAsync(buffer, downloadTimeout.Token)) > 0)
                        {
                            bytes += count;
                            if (bytes > MaxBytes)
                                return Fail("other", $"The download of {asset} went past {MaxBytes} bytes.");
                            hash.AppendData(buffer, 0, count);
                            await output.WriteAsync(buffer.AsMemory(0, count), downloadTimeout.Token);
                        }
                        // Set only after the stream ends, so an aborted download leaves sha null
                        // in the report.
                        sha = Convert.ToHexStringLower(hash.GetHashAndReset());
                    }
                }
                catch (Exception ex) when (Unreached(ex, cancellationToken))
                {
                    return Fail("unreachable", download.Host + " could not be reached: " + ex.Message);
                }
            }

            // Both sides are lowercase hex, so a plain ordinal comparison suffices.
            if (sha != digest)
                return Fail("digestMismatch", $"The SHA-256 of the downloaded {asset} is {sha}, not the {digest} the release states.");

            // 3. unpack, then check cmd\git.exe and its signature
            string pack = Path.Combine(scratch, "MinGit");
            // Only these exception types become a report; any other kind leaves InstallAsync.
            try { ZipFile.ExtractToDirectory(zip, pack); }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
            { return Fail("other", asset + " could not be unpacked: " + ex.Message); }
            // Frees the archive's space before the swap; finally would remove it with the scratch
            // folder anyway.
            File.Delete(zip);
            string git = GitLocator.GitExeOf(pack);
            if (!File.Exists(git)) return Fail("other", asset + " holds no cmd\\git.exe.");
            int verification = VerifyAuthenticode(git);
            // The code is shown as eight hex digits, e.g. a result of -1 appears as 0xFFFFFFFF.
            if (verification != 0)
                return Fail("signatureInvalid", $"cmd\\git.exe of {asset} carries no valid signature (WinVerifyTrust 0x{verification:X8}).");

            // 4. swap it in: only now the existing folder is replaced
            string? old = null;
            try
            {
                if (Directory.Exists(target))
                {
                    // ".old-" plus 8 hex digits, e.g. "C:\x\MinGit" becomes
                    // "C:\x\MinGit.old-1a2b3c4d". Staying in the same parent keeps Directory.Move
                    // on one volume.
                    old = $"{target}.old-{Guid.NewGuid():N}"[..(target.Length + 13)];
                    Directory.Move(target, old);
                }
                // If this move fails, the previous installation is moved back before the exception
                // reaches the outer catch. The target is then as it was.
                try { Directory.Move(pack, target); }
                catch
                {
                    if (old is not null) Directory.Move(old, target);
                    throw;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { return Fail("other", target + " could not be replaced (a program of it may be running, the AI's commands among them): " + ex.Message); }
            // Removed only after the new tree is in place. If deletion fails, TryDelete logs it
            // and the next run's DeleteLeftovers tries again.
            if (old is not null) TryDelete(old);

            logger.LogInformation("AI's git: {Asset} ({Tag}, {Bytes} bytes, SHA-256 {Sha}) installed in {Folder} in {Seconds:0.0} s.",
                asset, tag, bytes, sha, target, watch.Elapsed.TotalSeconds);
            return new MinGitInstallReport { Tag = tag, Asset = asset, Sha256 = sha, Bytes = bytes, Elapsed = watch.Elapsed };
        }
        catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && !cancellationToken.IsCancellationRequested)
        {
            // Catches I/O errors not handled above, such as creating the scratch folder or writing
            // the zip. When the caller cancelled, these propagate instead.
            return Fail("other", ex.Message);
        }
        finally
        {
            // Runs on every exit, including failures and cancellation. After a successful swap the
            // unpacked tree has already been moved out, so only the emptied scratch folder
            // remains.
            TryDelete(scratch);
        }

        // Logs a warning and returns a report with the failure kind plus every value gathered so
        // far, e.g. a digest mismatch carries both the asset name and the computed hash.
        MinGitInstallReport Fail(string failure, string reason)
        {
            logger.LogWarning("AI's git: not installed ({Failure}) -- {Reason}", failure, reason);
            return new MinGitInstallReport
            {
                Failure = failure, Reason = reason, Tag = tag, Asset = asset, Sha256 = sha, Bytes = bytes, Elapsed = watch.Elapsed
            };
        }
    }

    /// <summary>Whether <paramref name="ex"/> means the host could not be reached, rather than that <paramref name="cancellationToken"/> ended the install.</summary>
    private static bool Unreached(Exception ex, CancellationToken cancellationToken)
        => !cancellationToken.IsCancellationRequested && ex is HttpRequestException { StatusCode: null } or OperationCanceledException
           or IOException { InnerException: SocketException };

    private HttpClient CreateClient()
    {
        HttpMessageHandler transport = handler ?? new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(ConnectTimeoutSeconds),
            UseProxy = true,
            AutomaticDecompression = DecompressionMethods.None, // the bytes are hashed as served
        };
        // No overall client timeout, because the linked tokens in InstallAsync bound each phase:
        // 30 seconds for the release, 15 minutes for the download.
        HttpClient client = new(transport, disposeHandler: handler is null) { Timeout = Timeout.InfiniteTimeSpan };
        // GitHub's API requires a User-Agent header. TryAddWithoutValidation avoids a format
        // exception on an unusual product name.
        client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", Product.ShortName);
        // Covers both requests the client makes: the API's JSON and the binary asset.
        client.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "application/vnd.github+json, application/octet-stream");
        return client;
    }

    /// <summary>Removes folders left behind by interrupted installations.</summary>
    private void DeleteLeftovers(string parent)
    {
        if (!Directory.Exists(parent)) return;
        foreach (string other in Directory.EnumerateDirectories(parent, "MinGit.*"))
        {
            string name = Path.GetFileName(other);
            // The prefix check leaves alone anything else the wildcard matches.
            if (name.StartsWith("MinGit.download-", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("MinGit.old-", StringComparison.OrdinalIgnoreCase))
                TryDelete(other);
        }
    }

    /// <summary>Removes a folder if possible, clearing file attributes first; a failure is logged.</summary>
    private void TryDelete(string dir)
    {
        if (!Directory.Exists(dir)) return;
        try
        {
            // Read-only files make a recursive Directory.Delete fail, so attributes are reset
            // first.
            foreach (string file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                File.SetAttributes(file, FileAttributes.Normal);
            Directory.Delete(dir, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { logger.LogWarning("AI's git: {Folder} could not be deleted ({Message}); the next install tries again.", dir, ex.Message); }
    }

    // ----- authenticode -----

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint Size;
        [MarshalAs(UnmanagedType.LPWStr)] public string FilePath;
        /// <summary>
        /// Left zero, so WinVerifyTrust opens the file by the path above.
        /// </summary>
        public IntPtr FileHandle;
        public IntPtr KnownSubject;
    }

    /// <summary>
    /// Mirrors WINTRUST_DATA field by field in declaration order; a struct's default layout is
    /// sequential, so order and types must not change.
    /// </summary>
    private struct WinTrustData { public uint Size; public IntPtr PolicyCallbackData, SipClientData; public uint UiChoice, RevocationChecks, UnionChoice; public IntPtr File; public uint StateAction; public IntPtr StateData, UrlReference; public uint ProvFlags, UiContext; public IntPtr SignatureSettings; }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid actionId, ref WinTrustData data);

    /// <summary>
    /// WinVerifyTrust over 'file' (WINTRUST_ACTION_GENERIC_VERIFY_V2) without any user interface: 0 means the signature
    /// chains back to a trusted root and the file is unchanged since it was signed; otherwise the error code.
    /// </summary>
    public static int VerifyAuthenticode(string file)
    {
        WinTrustFileInfo info = new()
        {
            Size = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
            FilePath = file,
        };
        // Needed because WinTrustData.File is a raw pointer to a WINTRUST_FILE_INFO.
        IntPtr infoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            // Marshals FilePath into a native string owned by this buffer; DestroyStructure in
            // finally releases it before the buffer itself is freed.
            Marshal.StructureToPtr(info, infoPtr, false);
            WinTrustData data = new()
            {
                Size = (uint)Marshal.SizeOf<WinTrustData>(),
                UiChoice = 2,          // WTD_UI_NONE
                RevocationChecks = 0,  // WTD_REVOKE_NONE
                UnionChoice = 1,       // WTD_CHOICE_FILE
                File = infoPtr,
                StateAction = 1,       // WTD_STATEACTION_VERIFY
                ProvFlags = 0x00000010 // WTD_REVOCATION_CHECK_NONE
            };
            IntPtr actionId = new(-1); // INVALID_HANDLE_VALUE: no window to interact with
            // Kept before the close call, whose own result is discarded.
            int result = WinVerifyTrust(actionId, GenericVerifyV2, ref data);
            data.StateAction = 2;      // WTD_STATEACTION_CLOSE, releases the state data
            // The state-releasing close call is made whatever the verify call returned.
            WinVerifyTrust(actionId, GenericVerifyV2, ref data);
            return result;
        }
        finally
        {
            Marshal.DestroyStructure<WinTrustFileInfo>(infoPtr);
            Marshal.FreeHGlobal(infoPtr);
        }
    }

    /// <summary>The name of the 64-bit busybox MinGit asset of a Git for Windows release.</summary>
    [GeneratedRegex(@"^MinGit-\d+(?:\.\d+)+-busybox-64-bit\.zip$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex AssetName();
}
