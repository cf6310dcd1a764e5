/*
 * Loads LocalState from the Workspace's shared and user folders. Checks how the device token is
 * stored, migrated and read when damaged, how broken settings are handled, and how endpoint
 * addresses are judged.
 */
using Jalviren.Connector.Config;

namespace Jalviren.Connector.Tests;

public sealed class LocalStateTests : IDisposable
{
    private readonly Workspace _space = new();

    public void Dispose() => _space.Dispose();

    private LocalState Load() => LocalState.Load(_space.Shared, _space.User);

    [Fact]
    public void The_token_is_kept_protected_and_read_back()
    {
        var state = Load();
        Assert.Null(state.ReadToken());
        Assert.Null(state.LastTokenNotice);

        state.WriteToken("device-token-1");

        // The token file starts with a four-byte marker, and the token text does not appear in it
        // as plain text.
        var file = File.ReadAllBytes(Path.Combine(_space.User, "device.token"));
        Assert.Equal("PRT2"u8.ToArray(), file[..4]);
        Assert.DoesNotContain("device-token-1", System.Text.Encoding.UTF8.GetString(file));
        // Reading through a fresh Load shows that the token is read back from the file.
        Assert.Equal("device-token-1", Load().ReadToken());

        state.ClearToken();
        Assert.Null(Load().ReadToken());
    }

    [Fact]
    public void The_old_machine_wide_token_moves_to_the_user_once()
    {
        var state = Load();
        // The legacy token is placed in the shared folder after the state was loaded, so ReadToken
        // itself must find and move it.
        LocalState.WriteLegacyTokenForTests(_space.Shared, "legacy-token");

        Assert.Equal("legacy-token", state.ReadToken());
        Assert.Equal("token.migrated", state.LastTokenNotice);
        // After the move, the shared copy is gone.
        Assert.False(File.Exists(Path.Combine(_space.Shared, "device.token")));

        Assert.Equal("legacy-token", state.ReadToken());
        // The notice describes only the latest read, so the second read clears it.
        Assert.Null(state.LastTokenNotice);
    }

    [Fact]
    public void A_token_file_that_does_not_decode_reads_as_none_with_a_notice()
    {
        var state = Load();
        state.WriteToken("device-token-1");
        var path = Path.Combine(_space.User, "device.token");
        var bytes = File.ReadAllBytes(path);
        // Flipping one bit in the last byte makes the file fail to decode; this must read as no
        // token with a notice, not throw.
        bytes[^1] ^= 1;
        File.WriteAllBytes(path, bytes);

        Assert.Null(state.ReadToken());
        Assert.Equal("token.unreadable", state.LastTokenNotice);
    }

    [Fact]
    public void Damaged_settings_are_kept_aside_and_defaults_used()
    {
        Directory.CreateDirectory(_space.Shared);
        File.WriteAllText(Path.Combine(_space.Shared, "settings.json"), "{ not json");

        var state = Load();

        // The unreadable text is kept in a .damaged copy, and defaults are used instead.
        Assert.Equal("{ not json", File.ReadAllText(Path.Combine(_space.Shared, "settings.json.damaged")));
        Assert.Equal(Constants.DefaultApiBaseUrl, state.ApiBaseUrl);
        Assert.NotEqual(Guid.Empty, state.InstallId);
        // A new install id is created and saved, so a second Load returns the same one.
        Assert.Equal(state.InstallId, Load().InstallId);
    }

    [Fact]
    public void The_test_output_folder_is_honoured_on_loopback_only()
    {
        // The test output folder is kept only when the API address is loopback.
        Assert.Equal("/tmp/out", _space.State("http://127.0.0.1:5080", testOutputFolder: "/tmp/out").TestOutputFolder);
        Assert.Null(_space.State("https://api.example.com", testOutputFolder: "/tmp/out").TestOutputFolder);
    }

    [Fact]
    public void Plain_http_away_from_this_machine_is_an_endpoint_problem()
    {
        // Plain http is accepted for localhost; for a remote API or realtime address, the problem
        // text names which one.
        Assert.Null(_space.State("https://api.example.com", "https://rt.example.com").EndpointProblem);
        Assert.Null(_space.State("http://localhost:5080").EndpointProblem);
        Assert.Contains("API address", _space.State("http://api.example.com", "https://rt.example.com").EndpointProblem);
        Assert.Contains("realtime address", _space.State("https://api.example.com", "http://rt.example.com").EndpointProblem);
        // An address that carries user credentials is not accepted as an endpoint.
        Assert.False(LocalState.IsTrustedEndpoint("https://user:pw@api.example.com"));
    }
}
