using DraroDor.Stubs;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace DraroDor.Tests;

/// <summary>
/// Starts the stand-in in-process on a free loopback port and points the client's settings at it.
/// The per-user data folder is a fresh temporary one, so no cache or device file of another run
/// is read.
/// </summary>
public sealed class StubFixture : IAsyncLifetime
{
    private WebApplication? _app;

    public StubServer Stub { get; } = new();

    public async Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("drarodor-tests").FullName);
        _app = Stub.Build(["--urls", "http://127.0.0.1:0"]);
        await _app.StartAsync();
        var url = _app.Urls.First();
        Environment.SetEnvironmentVariable("DRARODOR_SUPABASE_URL", url);
        Environment.SetEnvironmentVariable("DRARODOR_SUPABASE_ANON_KEY", "test-anon-key");
        Environment.SetEnvironmentVariable("DRARODOR_TMDB_URL", url);
        Environment.SetEnvironmentVariable("DRARODOR_TMDB_API_KEY", "test-tmdb-key");
        Environment.SetEnvironmentVariable("DRARODOR_OPENSUBTITLES_URL", url);
    }

    public async Task DisposeAsync()
    {
        if (_app is not null)
            await _app.DisposeAsync();
    }
}

/// <summary>
/// One stand-in for all test classes; they run one after another, since they share the settings
/// and the static language and favourites state.
/// </summary>
[CollectionDefinition("stub")]
public sealed class StubCollection : ICollectionFixture<StubFixture>
{
}
