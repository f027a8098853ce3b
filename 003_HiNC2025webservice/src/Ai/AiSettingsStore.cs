using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging;

namespace SyleMex_webservice.Ai;

/// <summary>
/// The AI settings as they are in <c>AiSettings.json</c>, and how the key in them is encrypted
/// there. By default the file is in the working directory HiNC starts in.
/// </summary>
public sealed class AiSettingsStore
{
    /// <summary>The file name, as it appears on disk.</summary>
    public const string FileName = "AiSettings.json";

    /// <summary>The application name the AI key's data protection is scoped by, which makes
    /// stored keys unreadable to other consumers of the same key ring.</summary>
    public const string DataProtectionApplicationName = "HiNC.AiSettings";

    /// <summary>The purpose the AI key's protector is created with, under the key ring in
    /// <see cref="KeyRingDirectory"/>.</summary>
    private const string DataProtectionPurpose = "HiNC.AiSettings.ApiKey";

    private readonly ILogger<AiSettingsStore> _logger;
    private IDataProtectionProvider _dataProtection;
    private readonly object _gate = new();

    /// <param name="filePath">
    /// The file to read and write: by default <see cref="FileName"/> in the working directory.
    /// </param>
    /// <param name="keyProtection">
    /// How the key is encrypted. Defaults to <see cref="AiKeyProtection.Dpapi"/> on Windows and to
    /// <see cref="AiKeyProtection.DataProtection"/> on every other platform (see
    /// <see cref="AiKeyProtection"/>). Throws <see cref="PlatformNotSupportedException"/> for
    /// <see cref="AiKeyProtection.Dpapi"/> off Windows.
    /// </param>
    public AiSettingsStore(
        ILogger<AiSettingsStore> logger,
        string filePath = null,
        AiKeyProtection? keyProtection = null)
    {
        _logger = logger;
        // Resolved once, against the working directory at construction. A later change of working
        // directory does not move the file.
        FilePath = Path.GetFullPath(filePath ?? FileName);
        KeyProtection = keyProtection ??
                        (OperatingSystem.IsWindows() ? AiKeyProtection.Dpapi : AiKeyProtection.DataProtection);
        // Refused here, so a DPAPI store off Windows fails when it is made rather than at the
        // first save.
        if (KeyProtection == AiKeyProtection.Dpapi && !OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("A key is encrypted by DPAPI on Windows only.");
        }
    }

    /// <summary>The file that holds the settings, as a full path.</summary>
    public string FilePath { get; }

    /// <summary>How the key is encrypted when it is stored (see <see cref="AiKeyProtection"/>).</summary>
    public AiKeyProtection KeyProtection { get; }

    /// <summary>
    /// The folder holding the key ring that encrypts the AI key under Data Protection
    /// (<c>&lt;xdgDataHome&gt;/HiNC/ai-key-ring</c>), as a full path. Under Unix it is made
    /// owner-only (0700) when it is first used.
    /// </summary>
    public static string KeyRingDirectory
    {
        get
        {
            // the XDG base directory for user data, or its default
            var xdgDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // A relative XDG_DATA_HOME is ignored, as the XDG base directory rules require. Unset,
            // the ring is ~/.local/share/HiNC/ai-key-ring.
            var baseDirectory = !string.IsNullOrWhiteSpace(xdgDataHome) && Path.IsPathRooted(xdgDataHome)
                ? xdgDataHome
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
            return Path.Combine(baseDirectory, "HiNC", "ai-key-ring");
        }
    }

    /// <summary>
    /// What <c>AiSettings.json</c> says: <c>null</c> where there is no file, empty settings where
    /// its text is not settings, and <c>false</c> where it could not be read now. The endpoint is
    /// taken as it is in the file.
    /// </summary>
    /// <remarks>
    /// A stored key that does not decrypt under this file's endpoint identity is taken as absent,
    /// with a warning naming why.
    /// </remarks>
    public bool TryRead(out AiConfig config)
    {
        config = null;

        lock (_gate)
        {
            StoredSettings stored;
            try
            {
                // An absent file is a successful read of nothing. config stays null, and the
                // installation's settings apply.
                if (!File.Exists(FilePath))
                {
                    return true;
                }

                // Empty text throws JsonException, and the literal null deserializes to null. Both
                // end as the empty settings below.
                stored = JsonSerializer.Deserialize<StoredSettings>(File.ReadAllText(FilePath), FileJson);
            }
            catch (JsonException)
            {
                stored = null;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Only IO and access failures count as "not now"; any other exception propagates.
                _logger.LogWarning(
                    "The AI settings file {File} could not be read now ({Reason}); it is read again at the next use.",
                    FilePath, e.GetType().Name);
                return false;
            }

            if (stored is null)
            {
                _logger.LogWarning(
                    "The text of the AI settings file {File} is not AI settings: AI is off while the file is there. Save the settings again in AI Assistant Settings, or delete the file (Revert to the settings file) to use the installation's settings.", FilePath);
                // Empty, not null: AI is off while the file is there, rather than falling back to
                // the installation's settings.
                config = new AiConfig("", "", "", "", "");
                return true;
            }

            var apiKey = "";
            // A null or empty key means none was stored, and it is absent with no warning.
            if (!string.IsNullOrEmpty(stored.Key))
            {
                apiKey = Decrypt(stored.Key, stored.Protocol, stored.Endpoint, stored.UpstreamHost);
                // An empty result is taken as a failure to decrypt. The two warnings differ in
                // what the key was bound to: a key ring, or a Windows user.
                if (apiKey.Length == 0 && KeyProtection == AiKeyProtection.DataProtection)
                {
                    _logger.LogWarning(
                        "The key in the AI settings file {File} does not decrypt and is taken as absent: the file's endpoint, protocol or upstream host changed after the key was stored, or the key ring {KeyRing} that encrypted it is gone or another one. Enter the key again in AI Assistant Settings.",
                        FilePath, KeyRingDirectory);
                }
                else if (apiKey.Length == 0)
                {
                    _logger.LogWarning(
                        "The key in the AI settings file {File} does not decrypt and is taken as absent: the file's endpoint, protocol or upstream host changed after the key was stored, or the file was written by another Windows user or on another computer. Enter the key again in AI Assistant Settings.", FilePath);
                }
            }

            config = new AiConfig(stored.Protocol ?? "", stored.Endpoint ?? "", stored.Model ?? "",
                apiKey, stored.UpstreamHost ?? "");
            return true;
        }
    }

    /// <summary>
    /// Writes <paramref name="config"/> to <c>AiSettings.json</c> whole, creating the file or
    /// replacing everything in it: the protocol in its canonical form, the endpoint, upstream host
    /// and model as given, and the key encrypted (see <see cref="KeyProtection"/>) or left out.
    /// The file is first written beside it and moved over it, so that it is never read
    /// half-written.
    /// </summary>
    public void Write(AiConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);

        // Trimmed first, so a key of whitespace only counts as no key and is left out of the file.
        var key = config.ApiKey?.Trim() ?? "";
        // A key is encrypted bound to its endpoint identity, so a key without one is refused.
        var keyed = AiEndpointIdentity.TryCreate(
            config.Protocol, config.Endpoint, config.UpstreamHost, out var identity);
        // With no key, no identity is needed, so keyless settings can be saved however incomplete
        // their endpoint is.
        if (key.Length > 0 && !keyed)
        {
            throw new ArgumentException("A key is stored only with an endpoint identity.", nameof(config));
        }

        lock (_gate)
        {
            // A protocol with no canonical form is stored as given rather than dropped.
            var stored = new StoredSettings
            {
                Protocol = AiConfig.CanonicalProtocol(config.Protocol) ?? config.Protocol ?? "",
                Endpoint = config.Endpoint ?? "",
                UpstreamHost = config.UpstreamHost ?? "",
                Model = config.Model ?? "",
                Key = key.Length == 0 ? null : Encrypt(key, identity)
            };

            // Beside the file first, under another name, so that it is never read half-written.
            var temporary = $"{FilePath}.{Guid.NewGuid():N}.tmp";
            // The GUID name and CreateNew mean no two writers ever share a temporary file.
            try
            {
                // Owner-only under Unix; the mode goes with the file when it is moved.
                var options = new FileStreamOptions
                {
                    Mode = FileMode.CreateNew,
                    Access = FileAccess.Write,
                    Share = FileShare.None
                };
                if (!OperatingSystem.IsWindows())
                {
                    options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
                }

                // UTF-8 with no byte order mark.
                using (var writer = new StreamWriter(
                           new FileStream(temporary, options), new UTF8Encoding(false)))
                {
                    writer.Write(JsonSerializer.Serialize(stored, FileJson));
                }

                File.Move(temporary, FilePath, true);
            }
            finally
            {
                // After a successful move the temporary name is gone, so this deletes only what a
                // failed write left behind.
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
        }
    }

    /// <summary>
    /// The file's state that <c>AiSettingsProvider</c> uses to notice it changed since last
    /// looked at: whether it exists, its last write and its size, as a tuple <c>(Exists,
    /// LastWriteUtc, Length)</c>. An absent file, and one that cannot be looked at now
    /// (<see cref="IOException"/>, <see cref="UnauthorizedAccessException"/>), both give the
    /// default.
    /// </summary>
    public (bool Exists, DateTime LastWriteUtc, long Length) Stamp()
    {
        try
        {
            var info = new FileInfo(FilePath);
            // An absent file gives (false, default, default), the same tuple as a failed look. The
            // two compare equal.
            return info.Exists
                ? (true, info.LastWriteTimeUtc, info.Length)
                : (false, default, default);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return default;
        }
    }

    /// <summary>
    /// Deletes <c>AiSettings.json</c> so that the settings revert to what the installation's
    /// settings hold, or to none. <c>true</c> if the file was there, <c>false</c> if it was not.
    /// </summary>
    public bool Delete()
    {
        lock (_gate)
        {
            if (!File.Exists(FilePath))
            {
                return false;
            }

            File.Delete(FilePath);
            return true;
        }
    }

    private string Encrypt(string key, string identity)
    {
        if (KeyProtection == AiKeyProtection.DataProtection)
        {
            // Data Protection with the key ring in KeyRingDirectory, scoped by both the
            // application name and the endpoint identity.
            return Protector(identity).Protect(key);
        }

        // ProtectedData is Windows-only. The constructor already refuses DPAPI elsewhere, so a
        // constructed store does not reach this throw.
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("A key is encrypted by DPAPI on Windows only.");
        }

        // The endpoint identity is the DPAPI entropy, so the key decrypts only under the same
        // identity and Windows user. Base64 lets the bytes sit in a JSON string.
        var encrypted = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(key),
            Encoding.UTF8.GetBytes(identity),
            DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(encrypted);
    }

    /// <summary>
    /// Returns the key, or the empty string when it does not decrypt: under another endpoint
    /// identity, with another key ring or Windows user, or a DPAPI key off Windows. Absent rather
    /// than an exception.
    /// </summary>
    private string Decrypt(string storedKey, string protocol, string endpoint, string upstreamHost)
    {
        // A key is encrypted only with an identity, so without one it is taken as absent.
        if (!AiEndpointIdentity.TryCreate(protocol, endpoint, upstreamHost, out var identity))
        {
            return "";
        }

        try
        {
            if (KeyProtection == AiKeyProtection.DataProtection)
            {
                // Another identity, purpose or key ring makes Unprotect throw
                // CryptographicException, which is caught below.
                return Protector(identity).Unprotect(storedKey);
            }

            if (!OperatingSystem.IsWindows())
            {
                return "";
            }

            var bytes = ProtectedData.Unprotect(
                Convert.FromBase64String(storedKey),
                Encoding.UTF8.GetBytes(identity),
                DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Only an unreadable key ring is logged here. A key that does not decrypt is reported
            // by TryRead.
            _logger.LogWarning(
                "The AI key ring {KeyRing} could not be read ({Reason}).",
                KeyRingDirectory, e.GetType().Name);
            return "";
        }
        catch (Exception e) when (e is CryptographicException or FormatException)
        {
            // A wrong key or text that is not Base64 gives an absent key.
            return "";
        }
    }

    private IDataProtector Protector(string identity)
    {
        // Made once, on first use. Every caller holds _gate, so two threads never create it twice.
        if (_dataProtection is null)
        {
            var keyRing = KeyRingDirectory;
            if (OperatingSystem.IsWindows())
            {
                // On Windows the folder takes on the protection of the folder within which it is
                // created.
                Directory.CreateDirectory(keyRing);
            }
            else
            {
                // Owner-only under Unix: made so when it is created, and set so where it already
                // is there with another mode.
                Directory.CreateDirectory(keyRing, UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
                try
                {
                    // Only exactly 0700 is left alone; any wider or narrower mode is reset.
                    if (File.GetUnixFileMode(keyRing) !=
                        (UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead))
                    {
                        File.SetUnixFileMode(keyRing, UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
                    }
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // A folder that cannot be made owner-only is refused where others may write
                    // in it, and otherwise used as it is, with a warning.
                    var unixMode = File.GetUnixFileMode(keyRing);
                    // Write access for group or others refuses the folder. Read access alone gets
                    // only a warning.
                    if ((unixMode & (UnixFileMode.OtherWrite | UnixFileMode.GroupWrite)) != 0)
                    {
                        throw new UnauthorizedAccessException(
                            $"The AI key ring folder {keyRing} is open to others' writing and could not be made its owner's alone ({e.GetType().Name}).");
                    }

                    _logger.LogWarning(
                        "The AI key ring folder {KeyRing} could not be made its owner's alone ({Reason}); others may not write in it, so it is used as it is.",
                        keyRing, e.GetType().Name);
                }
            }

            // The application name keeps this ring's protected keys apart from other consumers of
            // it.
            _dataProtection = DataProtectionProvider.Create(
                new DirectoryInfo(keyRing), builder => { builder.SetApplicationName(DataProtectionApplicationName); });
            _logger.LogInformation(
                "The AI key is encrypted by ASP.NET Core Data Protection with the key ring {KeyRing}.", keyRing);
        }

        // The identity is a sub-purpose. Changing protocol, endpoint or upstream host therefore
        // makes a stored key undecryptable.
        return _dataProtection.CreateProtector(DataProtectionPurpose, identity);
    }

    private static readonly JsonSerializerOptions FileJson = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        // A hand-edited file may name its properties in any case
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private sealed class StoredSettings
    {
        public string Protocol { get; set; }

        public string Endpoint { get; set; }

        public string UpstreamHost { get; set; }

        public string Model { get; set; }

        public string Key { get; set; }
    }
}
