// STAND-IN for the lrclib.net and lyrics.ovh web services, which can't be reached here.
// Serves on 127.0.0.1 the lyrics in a folder of files named "Artist - Title.lrc" (synced)
// and "Artist - Title.txt" (plain):
//   GET /api/get?track_name=T&artist_name=A     the track whose artist and title match, ignoring case; else 404
//   GET /api/search?track_name=T&artist_name=A  every track whose title and artist contain those, ignoring case
//   GET /v1/{artist}/{title}                     {"lyrics": plain} for an exact match; else 404
// Start: dotnet run --project stubs/LyricsServer -- <port> <folder>
using System.Net;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Web;

namespace LyricsServer;

public static class LyricsStubServer
{
    // Quotes and newlines escaped, other text left as it is, as the real services write it.
    private static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private sealed record Track(string Artist, string Title, string? Plain, string? Synced);

    public static async Task Main(string[] args)
    {
        using var listener = Start(int.Parse(args[0]), args[1]);
        Console.WriteLine($"Serving the lyrics in {args[1]} on http://127.0.0.1:{args[0]}");
        await Task.Delay(Timeout.Infinite);
    }

    /// <summary>Starts serving in the background; disposing the listener stops it.</summary>
    public static HttpListener Start(int port, string folder)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
                Respond(context, Tracks(folder));
            }
        });
        return listener;
    }

    private static void Respond(HttpListenerContext context, List<Track> tracks)
    {
        var url = context.Request.Url!;
        var query = HttpUtility.ParseQueryString(url.Query);
        string title = query["track_name"] ?? "", artist = query["artist_name"] ?? "";
        string[] segments = url.AbsolutePath.Split('/').Select(Uri.UnescapeDataString).ToArray();

        object? body = segments switch
        {
            ["", "api", "get"] => tracks.Where(t => Same(t.Artist, artist) && Same(t.Title, title)).Select(Lrclib).FirstOrDefault(),
            ["", "api", "search"] => tracks.Where(t => Has(t.Title, title) && Has(t.Artist, artist)).Select(Lrclib).ToList(),
            ["", "v1", var a, var t] => tracks.Where(x => Same(x.Artist, a) && Same(x.Title, t)).Select(x => new { lyrics = x.Plain }).FirstOrDefault(),
            _ => null,
        };

        context.Response.StatusCode = body is null ? 404 : 200;
        context.Response.ContentType = "application/json";
        if (body is not null) context.Response.OutputStream.Write(JsonSerializer.SerializeToUtf8Bytes(body, Json));
        context.Response.Close();
    }

    private static object Lrclib(Track t) =>
        new { trackName = t.Title, artistName = t.Artist, plainLyrics = t.Plain, syncedLyrics = t.Synced };

    private static bool Same(string a, string b) => a.Equals(b, StringComparison.OrdinalIgnoreCase);
    private static bool Has(string a, string b) => a.Contains(b, StringComparison.OrdinalIgnoreCase);

    /// <summary>The folder's tracks: the .lrc is the synced text, the .txt the plain one
    /// (else the .lrc's lines without their tags).</summary>
    private static List<Track> Tracks(string folder) =>
        Directory.GetFiles(folder)
            .Where(f => f.EndsWith(".lrc") || f.EndsWith(".txt"))
            .GroupBy(f => Path.GetFileNameWithoutExtension(f), StringComparer.OrdinalIgnoreCase)
            .Select(g => (name: g.Key.Split(" - ", 2),
                          lrc: g.Where(f => f.EndsWith(".lrc")).Select(File.ReadAllText).FirstOrDefault(),
                          txt: g.Where(f => f.EndsWith(".txt")).Select(File.ReadAllText).FirstOrDefault()))
            .Where(x => x.name.Length == 2)
            .Select(x => new Track(x.name[0], x.name[1], x.txt ?? WithoutTags(x.lrc), x.lrc))
            .ToList();

    private static string? WithoutTags(string? lrc) => lrc is null ? null
        : string.Join("\n", lrc.Split('\n').Select(line => Regex.Replace(line, @"\[[^\]]*\]", "").Trim()).Where(line => line.Length > 0));
}
