/*
 * Runs LyricsService against a local HTTP server from LyricsStubServer, which serves lyric files
 * from a temporary folder. Both lyric base URLs point at it through the LRCLIB_URL and
 * LYRICS_OVH_URL environment variables. xUnit builds a new instance for each test, so the
 * constructor resets both variables and a redirect made inside one test does not carry into the
 * next test of this class. Dispose closes the server and deletes the folder.
 */
using System.Net;
using System.Net.Sockets;
using LyricsServer;
using Xunit;

namespace DSDPlayerWpf.Tests;

/// <summary>LyricsService against the lrclib.net / lyrics.ovh stand-in on a free loopback port.</summary>
public sealed class LyricsTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("dsdplayer-lyrics-").FullName;
    private readonly HttpListener _server;
    private readonly string _url;

    public LyricsTests()
    {
        // The file has one line with two timestamps and lines out of time order, so parsing must
        // split and sort them.
        File.WriteAllText(Path.Combine(_folder, "The Doors - Moonlight Drive.lrc"),
            "[ti:Moonlight Drive]\n[ar:The Doors]\n[01:12.50]Let's swim to the moon\n[00:05.00][00:20.00]Uh huh\n[00:08.25]Climb through the tide\n");
        File.WriteAllText(Path.Combine(_folder, "Nina Simone - Feeling Good.txt"), "Birds flying high\nYou know how I feel\n");
        int port = FreePort();
        _server = LyricsStubServer.Start(port, _folder);
        _url = $"http://127.0.0.1:{port}";
        Environment.SetEnvironmentVariable("LRCLIB_URL", _url);
        Environment.SetEnvironmentVariable("LYRICS_OVH_URL", _url);
    }

    public void Dispose()
    {
        _server.Close();
        Directory.Delete(_folder, true);
    }

    private static int FreePort()
    {
        // Port 0 lets the operating system pick a free port, and stopping the probe releases it
        // for the server.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    [Fact]
    public async Task Synced_lyrics_come_from_get_and_a_near_name_from_search()
    {
        var result = await LyricsService.FetchAsync("moonlight drive", "the doors", "", 0);

        Assert.True(result.IsSynced);
        Assert.Equal("lrclib.net (synced)", result.Source);
        // [00:05.00][00:20.00] gives two entries, and [01:12.50] becomes 72.5 seconds; the lines
        // are expected back in time order.
        Assert.Equal([5.0, 8.25, 20.0, 72.5], result.Lines.Select(l => l.Seconds));
        Assert.Equal(["Uh huh", "Climb through the tide", "Uh huh", "Let's swim to the moon"], result.Lines.Select(l => l.Text));

        // Inexact title and artist are expected to miss the exact lookup and be found by search,
        // which the Source string reflects.
        result = await LyricsService.FetchAsync("Moonlight", "Doors", "", 0);
        Assert.Equal("lrclib.net (search) (synced)", result.Source);
        Assert.Equal(4, result.Lines.Count);
    }

    [Fact]
    public async Task Plain_lyrics_come_from_lyrics_ovh_when_lrclib_cannot_be_reached()
    {
        // A freshly freed port with nothing listening makes the first source unreachable, so the
        // fallback source must answer.
        Environment.SetEnvironmentVariable("LRCLIB_URL", $"http://127.0.0.1:{FreePort()}");

        var result = await LyricsService.FetchAsync("Feeling Good", "Nina Simone", "", 0);

        Assert.True(result.Found);
        Assert.False(result.IsSynced);
        Assert.Equal("lyrics.ovh", result.Source);
        // The file's trailing newline is expected to be trimmed.
        Assert.Equal("Birds flying high\nYou know how I feel", result.PlainText);
    }

    [Fact]
    public async Task Missing_metadata_and_unknown_songs_give_errors()
    {
        var result = await LyricsService.FetchAsync("", " ", "", 0);
        Assert.Equal("No title or artist metadata available.", result.Error);

        // No file for this song exists in the folder, so every source misses.
        result = await LyricsService.FetchAsync("Imagine", "John Lennon", "Imagine", 183);
        Assert.False(result.Found);
        Assert.StartsWith("No lyrics found", result.Error);
    }
}
