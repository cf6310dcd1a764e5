using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Jalviren.Connector.Config;

/// <summary>
/// All connector state lives here: shared settings on disk and a per-user device token.
/// </summary>
public sealed class LocalState
{
    // Historical marker from the machine-scoped token format. Changing it
    // changes the protected blob and strands you.
    private static readonly byte[] LegacyEntropy =
        Encoding.UTF8.GetBytes("Jalviren.Connector.DeviceToken.v1");
    // Distinct from the legacy DPAPI purpose. New-format v2 files are
    // CurrentUser-bound and carry a private container magic.
    private static readonly byte[] UserEntropy =
        Encoding.UTF8.GetBytes("Jalviren.Connector.DeviceToken.v2.CurrentUser");
    /// <summary>
    /// The v2 file is this four-byte header followed by the DPAPI blob. ReadCurrent rejects any
    /// file that does not begin with it, including a bare legacy blob copied into the user folder.
    /// </summary>
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("PRT2");

    private readonly Settings _settings;
    private readonly string _settingsPath;
    private readonly string _legacyTokenPath;
    private readonly string _tokenPath;

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private LocalState(Settings settings, string sharedDirectory, string userDirectory)
    {
        _settings = settings;
        _settingsPath = Path.Combine(sharedDirectory, "settings.json");
        _legacyTokenPath = Path.Combine(sharedDirectory, "device.token");
        _tokenPath = Path.Combine(userDirectory, "device.token");
    }

    public Guid InstallId => _settings.InstallId;
    public string ApiBaseUrl => _settings.ApiBaseUrl;
    public string RealtimeUrl => _settings.RealtimeUrl;
    public string PrinterName => _settings.PrinterName;
    public string? ColourPrinterName => _settings.ColourPrinterName;
    public string ShopName => _settings.ShopName;

    /// <summary>
    /// A local folder that stands in for the physical printer - loopback only, so a pointed-at
    /// production URL can never get one. Null in the field.
    /// </summary>
    public string? TestOutputFolder =>
        Uri.TryCreate(ApiBaseUrl, UriKind.Absolute, out var api) && api.IsLoopback
            ? _settings.TestOutputFolder
            : null;

    /// <summary>Why the address cannot be used, or null when it's fine.</summary>
    public string? EndpointProblem =>
        !IsTrustedEndpoint(ApiBaseUrl) ? $"The API address in settings.json is not a secure (https) address: {ApiBaseUrl}"
        : !IsTrustedEndpoint(RealtimeUrl) ? $"The realtime address in settings.json is not a secure (https) address: {RealtimeUrl}"
        : null;

    /// <summary>The device token rides in an Authorization header, so only an
    /// encrypted channel or loopback (local dev / tests) may carry it.</summary>
    public static bool IsTrustedEndpoint(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) && u.UserInfo.Length == 0 &&
        (u.Scheme == Uri.UriSchemeHttps ||
         u.Scheme == Uri.UriSchemeHttp && u.IsLoopback);

    public static LocalState Load() =>
        Load(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Jalviren"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jalviren"));

    public static LocalState Load(string sharedDirectory, string userDirectory)
    {
        Directory.CreateDirectory(sharedDirectory);
        Directory.CreateDirectory(userDirectory);
        var settingsPath = Path.Combine(sharedDirectory, "settings.json");

        Settings settings;
        try
        {
            settings = File.Exists(settingsPath)
                ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(settingsPath)) ?? new Settings()
                : new Settings();
        }
        catch (JsonException)
        {
            // The file is ours; if it's damaged, keep it aside (never delete
            // what we can't read) rather than crash-looping.
            File.Move(settingsPath, settingsPath + ".damaged", overwrite: true);
            settings = new Settings();
        }
        // A missing or zero id gets a fresh one. Save below then persists it, so the id stays
        // stable across runs.
        if (settings.InstallId == Guid.Empty)
            settings.InstallId = Guid.NewGuid();

        var state = new LocalState(settings, sharedDirectory, userDirectory);
        // Save also writes back the defaults and any newly generated InstallId.
        state.Save(); // ensure the file exists even on first run
        return state;
    }

    private sealed class Settings
    {
        public string ApiBaseUrl { get; set; } = Constants.DefaultApiBaseUrl;
        public string RealtimeUrl { get; set; } = Constants.DefaultRealtimeUrl;
        public Guid InstallId { get; set; }
        public string? PrinterName { get; set; }
        public string? ColourPrinterName { get; set; }
        public string? ShopName { get; set; }
        public string? TestOutputFolder { get; set; }
    }

    public void SetPrinter(string printerName)
    {
        _settings.PrinterName = printerName;
        Save();
    }

    public void SetColourPrinter(string? printerName)
    {
        _settings.ColourPrinterName = printerName;
        Save();
    }

    public void SetShopName(string shopName)
    {
        _settings.ShopName = shopName;
        Save();
    }

    public string? ReadToken()
    {
        // The notice describes only the most recent ReadToken call, so it is reset first.
        LastTokenNotice = null;
        var current = ReadCurrent();
        if (current is not null)
            return current;

        var legacy = ReadLegacy();
        if (legacy is null)
        {
            // This tells "never paired" (null notice) apart from "a token file exists but neither
            // format decodes". Either way the caller gets null.
            LastTokenNotice = File.Exists(_tokenPath) || File.Exists(_legacyTokenPath)
                ? "token.unreadable"
                : null;
            return null;
        }

        try
        {
            WriteCurrent(legacy);
            // A read-back that does not match means the new file cannot be trusted. The legacy
            // file is kept and the token still returned, so the connector keeps working and
            // migration is retried on the next read.
            if (ReadCurrent() != legacy)
            {
                LastTokenNotice = "token.migration_unverified";
                return legacy;
            }
            // The legacy file is deleted only after the per-user copy has been read back and
            // matches.
            File.Delete(_legacyTokenPath);
            LastTokenNotice = "token.migrated";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            // Any failure during migration leaves the legacy file in place, so no token is lost.
            // The token that was read is still returned.
            LastTokenNotice = "token.migration_failed";
        }
        return legacy;
    }

    public void WriteToken(string token)
    {
        WriteCurrent(token);
        // A device may be deliberately re-claimed. The former machine-shared
        // token must not survive and revive its stale grant.
        TryDelete(_legacyTokenPath);
    }

    public void ClearToken()
    {
        // Both locations are cleared so that an old machine-wide token cannot be migrated back in
        // on the next read.
        TryDelete(_tokenPath);
        TryDelete(_legacyTokenPath);
    }

    public string? LastTokenNotice { get; private set; }

    private string? ReadCurrent()
    {
        // An absent file returns null without raising, so ReadToken can fall through to the legacy
        // path.
        if (!File.Exists(_tokenPath)) return null;
        try
        {
            var all = File.ReadAllBytes(_tokenPath);
            // A file no longer than the header has no encrypted payload, so it is treated as
            // absent. The header check runs before Unprotect.
            if (all.Length <= Magic.Length || !all.AsSpan(0, Magic.Length).SequenceEqual(Magic))
                return null;
            var plain = ProtectedData.Unprotect(all[Magic.Length..], UserEntropy, DataProtectionScope.CurrentUser);
            return Decode(plain);
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private string? ReadLegacy()
    {
        if (!File.Exists(_legacyTokenPath)) return null;
        try
        {
            var plain = ProtectedData.Unprotect(
                File.ReadAllBytes(_legacyTokenPath), LegacyEntropy, DataProtectionScope.LocalMachine);
            return Decode(plain);
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException)
        {
            // Damaged or unreadable: treat it as absent so the shopkeeper is
            // re-paired instead of the connector failing forever.
            return null;
        }
    }

    private void WriteCurrent(string token)
    {
        var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(token), UserEntropy,
            DataProtectionScope.CurrentUser);
        var tempPath = _tokenPath + ".tmp";
        // The new file is written to a temp file and then renamed, so a crash never leaves a
        // half-written token at _tokenPath.
        File.WriteAllBytes(tempPath, [.. Magic, .. protectedBytes]);
        File.Move(tempPath, _tokenPath, overwrite: true);
    }

    private static string? Decode(byte[] plain)
    {
        var token = Encoding.UTF8.GetString(plain);
        // Only 1 to 4096 printable ASCII characters, with no spaces or controls, are accepted.
        // This keeps a bad decrypt from becoming a header value. For example, "abc\n" is rejected.
        return token.Length is > 0 and <= 4096 && token.All(c => c is > ' ' and < (char)127)
            ? token
            : null;
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Best effort; a file that cannot be removed is left in place.
        }
    }

    private void Save()
    {
        var tempPath = _settingsPath + ".tmp";
        // Same temp-then-rename pattern as the token, so settings.json is always either the old or
        // the new content.
        File.WriteAllText(tempPath, JsonSerializer.Serialize(_settings, JsonOptions));
        File.Move(tempPath, _settingsPath, overwrite: true);
    }

    /// <summary>
    /// This writes the machine-scoped legacy format so the migration path in ReadToken can be
    /// exercised.
    /// </summary>
    internal static void WriteLegacyTokenForTests(string sharedDirectory, string token) =>
        File.WriteAllBytes(Path.Combine(sharedDirectory, "device.token"), ProtectedData.Protect(
            Encoding.UTF8.GetBytes(token), LegacyEntropy, DataProtectionScope.LocalMachine));
}
