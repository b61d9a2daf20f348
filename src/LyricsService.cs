/*
 * Looks up lyrics for a track by trying web lyrics services in turn, and returns one uniform
 * result type. FetchAsync tries lrclib's exact-match endpoint, then its search endpoint, then
 * lyrics.ovh, and stops at the first result with Found set. Responses are not deserialized: a
 * regex pulls out one JSON string field, and UnescapeJson undoes a few escape sequences. Synced
 * LRC text becomes time-sorted LrcLine entries, while plain text becomes one entry per line, with
 * the line index standing in for a time. All requests share one static HttpClient; cancellation
 * propagates to the caller, and other failures are swallowed so the next source is tried.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace DSDPlayerWpf
{
    /// <summary>
    /// Fetches song lyrics from lrclib.net — free, no API key required.
    /// Returns synced (LRC) lyrics when available, falls back to plain text.
    /// </summary>
    public static class LyricsService
    {
        private static readonly HttpClient Http;

        static LyricsService()
        {
            // An HttpClient timeout surfaces as TaskCanceledException, which derives from
            // OperationCanceledException, so the catch blocks below rethrow a timeout instead of
            // moving on to the next source.
            Http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
            Http.DefaultRequestHeaders.Add("User-Agent", "DSDScanner/1.0 ( https://player.example )");
        }

        /// <summary>
        /// When Found is false, only Error is meaningful; Lines and the strings default to empty,
        /// so callers never see null collections.
        /// </summary>
        public class LyricsResult
        {
            public bool         Found      { get; init; }
            public bool         IsSynced   { get; init; }
            public string       PlainText  { get; init; } = "";
            /// <summary>
            /// For synced lyrics these are real timestamps; for plain lyrics, Seconds is just the
            /// line index (0, 1, 2, ...).
            /// </summary>
            public List<LrcLine>Lines      { get; init; } = new();
            public string       Source     { get; init; } = "";
            public string       Error      { get; init; } = "";
        }

        public class LrcLine
        {
            public double Seconds { get; init; }
            public string Text    { get; init; }
        }

        public static async Task<LyricsResult> FetchAsync(
            string title, string artist, string album, double durationSeconds,
            CancellationToken token = default)
        {
            // Only rejects input when both fields are blank; a title alone still reaches lrclib,
            // but lyrics.ovh needs both.
            if (string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(artist))
                return Fail("No title or artist metadata available.");

            var result = await FetchLrclibAsync(title, artist, album, durationSeconds, token);
            if (result.Found) return result;

            result = await FetchLyricsOvhAsync(title, artist, token);
            if (result.Found) return result;

            // The sources return an empty Error, so this message is the only one the caller sees
            // on a miss.
            return Fail($"No lyrics found for \"{title}\" by {artist}.");
        }

        // ── lrclib.net ───────────────────────────────────────────────────────
        // https://lrclib.net/api/get?track_name=X&artist_name=Y&album_name=Z&duration=N
        // Also has a search API: https://lrclib.net/api/search?track_name=X&artist_name=Y
        private static async Task<LyricsResult> FetchLrclibAsync(
            string title, string artist, string album, double duration,
            CancellationToken token)
        {
            try
            {
                // The LRCLIB_URL environment variable, read on every call, replaces the base
                // address. A null title or artist is sent as an empty parameter. Album and
                // duration are added only when present, and duration is rounded, e.g. 215.6
                // becomes 216.
                var url = (Environment.GetEnvironmentVariable("LRCLIB_URL") ?? "https://lrclib.net") + "/api/get"
                        + $"?track_name={Uri.EscapeDataString(title  ?? "")}"
                        + $"&artist_name={Uri.EscapeDataString(artist ?? "")}"
                        + (string.IsNullOrWhiteSpace(album) ? "" : $"&album_name={Uri.EscapeDataString(album)}")
                        + (duration > 0 ? $"&duration={Math.Round(duration)}" : "");

                // A non-success status throws nothing here; the code simply drops through to the
                // search request below.
                var res = await Http.GetAsync(url, token);
                if (res.IsSuccessStatusCode)
                {
                    var json   = await res.Content.ReadAsStringAsync(token);
                    var parsed = TryParseLrclib(json, "lrclib.net");
                    if (parsed != null) return parsed;
                }
            }
            catch (OperationCanceledException) { throw; }
            catch { /* fall through to search endpoint */ }

            // Try the search endpoint (less precise but more lenient)
            try
            {
                // The search request sends only title and artist. Its response can hold many
                // entries, and the parser's regex takes the first syncedLyrics or plainLyrics
                // string it finds anywhere in the text.
                var url = (Environment.GetEnvironmentVariable("LRCLIB_URL") ?? "https://lrclib.net") + "/api/search"
                        + $"?track_name={Uri.EscapeDataString(title  ?? "")}"
                        + $"&artist_name={Uri.EscapeDataString(artist ?? "")}";

                var res = await Http.GetAsync(url, token);
                if (res.IsSuccessStatusCode)
                {
                    var json   = await res.Content.ReadAsStringAsync(token);
                    var parsed = TryParseLrclib(json, "lrclib.net (search)");
                    if (parsed != null) return parsed;
                }
            }
            catch (OperationCanceledException) { throw; }
            catch { }

            // Empty message on purpose: FetchAsync replaces it with its own text if every source
            // misses.
            return Fail("");
        }

        /// <summary>
        /// Parses lrclib response — handles both array and object included in the
        /// "syncedLyrics" / "plainLyrics" fields.
        /// </summary>
        private static LyricsResult? TryParseLrclib(string json, string sourceLabel)
        {
            // Synced lyrics (LRC format) — preferred
            var syncedMatch = Regex.Match(json,
                @"""syncedLyrics""\s*:\s*""((?:[^""\\]|\\.)*)""", RegexOptions.Singleline);

            // The pattern matches only a quoted string value, so a JSON null for syncedLyrics
            // fails the match and control moves to the plain-text branch.
            if (syncedMatch.Success)
            {
                var lrc = UnescapeJson(syncedMatch.Groups[1].Value);
                if (!string.IsNullOrWhiteSpace(lrc))
                {
                    var lines = ParseLrc(lrc);
                    // LRC text with no time tags yields an empty list, which also drops through to
                    // plain lyrics.
                    if (lines.Count > 0)
                        return new LyricsResult
                        {
                            Found    = true,
                            IsSynced = true,
                            Lines    = lines,
                            PlainText = LinesToPlain(lines),
                            Source   = sourceLabel + " (synced)"
                        };
                }
            }

            // Plain lyrics fallback
            var plainMatch = Regex.Match(json,
                @"""plainLyrics""\s*:\s*""((?:[^""\\]|\\.)*)""", RegexOptions.Singleline);

            if (plainMatch.Success)
            {
                var plain = UnescapeJson(plainMatch.Groups[1].Value).Trim();
                // Also rejects the literal text "null", in case that appears as a quoted string.
                if (!string.IsNullOrWhiteSpace(plain) && plain != "null")
                    return new LyricsResult
                    {
                        Found    = true,
                        IsSynced = false,
                        PlainText = plain,
                        Lines    = PlainToLines(plain),
                        Source   = sourceLabel
                    };
            }

            return null;
        }

        // ── lyrics.ovh (fallback — no sync) ──────────────────────────────────
        private static async Task<LyricsResult> FetchLyricsOvhAsync(
            string title, string artist, CancellationToken token)
        {
            // Both values are needed because they form the two path segments of the request.
            if (string.IsNullOrWhiteSpace(artist) || string.IsNullOrWhiteSpace(title))
                return Fail("");

            try
            {
                // The LYRICS_OVH_URL environment variable replaces the base address. Artist and
                // title are escaped separately, so a slash inside either stays within its own
                // segment.
                var url = $"{Environment.GetEnvironmentVariable("LYRICS_OVH_URL") ?? "https://api.lyrics.ovh"}/v1/{Uri.EscapeDataString(artist)}/{Uri.EscapeDataString(title)}";
                var res = await Http.GetAsync(url, token);
                if (res.IsSuccessStatusCode)
                {
                    var json  = await res.Content.ReadAsStringAsync(token);
                    var match = Regex.Match(json, @"""lyrics""\s*:\s*""((?:[^""\\]|\\.)*)""",
                                            RegexOptions.Singleline);
                    if (match.Success)
                    {
                        var plain = UnescapeJson(match.Groups[1].Value).Trim();
                        if (!string.IsNullOrWhiteSpace(plain))
                            return new LyricsResult
                            {
                                Found    = true,
                                IsSynced = false,
                                PlainText = plain,
                                Lines    = PlainToLines(plain),
                                Source   = "lyrics.ovh"
                            };
                    }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch { }

            return Fail("");
        }

        // ── LRC parser ───────────────────────────────────────────────────────
        // Format: [MM:SS.xx]Lyric text
        public static List<LrcLine> ParseLrc(string lrc)
        {
            var lines = new List<LrcLine>();
            // Minutes are whole digits, and seconds may carry a fraction, e.g. [03:05.25] gives
            // 3*60 + 5.25 = 185.25.
            var timeTag = new Regex(@"\[(\d+):(\d+(?:\.\d+)?)\]");

            foreach (var raw in lrc.Split('\n'))
            {
                var line = raw.Trim();
                if (string.IsNullOrEmpty(line)) continue;
                // Skip metadata lines like [ti:], [ar:], [al:]
                if (Regex.IsMatch(line, @"^\[(?:ti|ar|al|au|by|offset|re|ve|length):", RegexOptions.IgnoreCase))
                    continue;

                // Every tag is stripped from the text, and each tag then adds its own entry.
                // "[00:12.00][01:30.50]Chorus" gives two "Chorus" lines at 12 and 90.5 seconds,
                // and a line with no tag gives none.
                var text      = timeTag.Replace(line, "").Trim();
                var matches   = timeTag.Matches(line);
                foreach (Match m in matches)
                {
                    // Minutes are digits only, so parsing without an explicit culture is enough
                    // here; seconds use the invariant culture because of the decimal point.
                    double min = double.Parse(m.Groups[1].Value);
                    double sec = double.Parse(m.Groups[2].Value,
                                              System.Globalization.CultureInfo.InvariantCulture);
                    lines.Add(new LrcLine { Seconds = min * 60 + sec, Text = text });
                }
            }

            // Sort by time
            lines.Sort((a, b) => a.Seconds.CompareTo(b.Seconds));
            // List.Sort is not stable, so lines that share a timestamp may come back in either
            // order.
            return lines;
        }

        /// <summary>
        /// Blank lines are kept as empty entries, so stanza breaks keep their place and the
        /// numbering matches the original text.
        /// </summary>
        private static List<LrcLine> PlainToLines(string plain)
            => plain.Split('\n').Select((t, i) => new LrcLine { Seconds = i, Text = t.Trim() }).ToList();

        /// <summary>
        /// Joins texts in the sorted order, so repeated lines appear once per timestamp.
        /// </summary>
        private static string LinesToPlain(List<LrcLine> lines)
            => string.Join("\n", lines.Select(l => l.Text));

        private static LyricsResult Fail(string msg) => new() { Found = false, Error = msg };

        private static string UnescapeJson(string s) =>
            s.Replace("\\n",  "\n")
             .Replace("\\r",  "")
             .Replace("\\t",  "\t")
             .Replace("\\\"", "\"")
             .Replace("\\\\", "\\")
             .Replace("\\/",  "/");
    }
}
