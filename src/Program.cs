/*
 * Reads the Windows system media transport controls and reports on them through stdout, in a mode
 * chosen by command-line flags. After the session manager is obtained, the flags are checked in a
 * fixed order. --control runs one action on a session and prints a JSON result, --dump prints
 * plain-text properties of every session, and --list prints a JSON array of sessions. With none of
 * these the program polls without end and prints a JSON line whenever the state key changes.
 * FindTargetSession picks the session for both control and polling, and GetSourceFriendlyName
 * turns app IDs into display names for list and poll output.
 */
using System;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Windows.Media.Control;

// Force stdout to UTF-8 so JSON titles with non-ASCII chars (e.g. é, ñ, —)
// survive parsing by the consumer. PowerShell's default console encoding on
// many Windows installs is the OEM codepage (850/866/1252), which corrupts any
// multi-byte character.
Console.OutputEncoding = Encoding.UTF8;

// Map source AppUserModelID to human-readable name
static string GetSourceFriendlyName(string appId)
{
    // The first substring hit on the lowercased ID wins, so order matters: an ID holding both
    // "spotify" and "chrome" maps to Spotify. Since "edge" is tested after "msedge", any ID
    // containing "edge" maps to Microsoft Edge. Unmatched IDs are returned unchanged, with their
    // original case.
    var lower = appId.ToLowerInvariant();
    if (lower.Contains("spotify")) return "Spotify";
    if (lower.Contains("amazon")) return "Amazon Music";
    if (lower.Contains("tidal")) return "TIDAL";
    if (lower.Contains("deezer")) return "Deezer";
    if (lower.Contains("vlc")) return "VLC";
    if (lower.Contains("groove")) return "Groove Music";
    if (lower.Contains("itunes") || lower.Contains("apple")) return "Apple Music";
    if (lower.Contains("musicbee")) return "MusicBee";
    if (lower.Contains("foobar")) return "foobar2000";
    if (lower.Contains("chrome")) return "Google Chrome";
    if (lower.Contains("msedge") || lower.Contains("edge")) return "Microsoft Edge";
    if (lower.Contains("firefox")) return "Firefox";
    return appId;
}

// Returns null when there are no sessions or nothing matches, and callers treat that as "no
// session".
static GlobalSystemMediaTransportControlsSession? FindTargetSession(
    GlobalSystemMediaTransportControlsSessionManager manager,
    string? targetSource)
{
    var sessions = manager.GetSessions();

    // No source specified — prefer a playing session
    if (string.IsNullOrEmpty(targetSource))
    {
        foreach (var s in sessions)
        {
            try
            {
                // A session whose playback info throws is skipped rather than ending the search.
                if (s.GetPlaybackInfo().PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing)
                    return s;
            }
            catch { }
        }
        // With nothing playing, the first session in manager order is used, even if it is paused
        // or stopped.
        return sessions.Count > 0 ? sessions[0] : null;
    }

    // Match by source
    foreach (var s in sessions)
    {
        // targetSource was lowercased when parsed, so only the app ID needs lowering here.
        // Containment is tested both ways: a target of "spot" matches an ID "spotify.exe", and a
        // target that contains the whole ID also matches.
        var appId = s.SourceAppUserModelId.ToLowerInvariant();
        if (appId == targetSource || appId.Contains(targetSource) || targetSource.Contains(appId))
            return s;
    }

    return null;
}

// Flags may appear anywhere in args. When several are given, the checks below decide: control
// first, then dump, then list.
bool isList = Array.IndexOf(args, "--list") >= 0;
bool isDump = Array.IndexOf(args, "--dump") >= 0;

// Parse --control action
bool isControl = Array.IndexOf(args, "--control") >= 0;

// Parse --source flag
string? targetSource = null;
var srcIdx = Array.IndexOf(args, "--source");
// A trailing --source with no value is ignored, leaving targetSource null so the playing-session
// default applies.
if (srcIdx >= 0 && srcIdx + 1 < args.Length)
    targetSource = args[srcIdx + 1].ToLowerInvariant();

string? controlAction = null;
if (isControl)
{
    // A missing or unrecognised --action reaches the switch's default arm and reports
    // action_failed.
    var actIdx = Array.IndexOf(args, "--action");
    if (actIdx >= 0 && actIdx + 1 < args.Length)
        controlAction = args[actIdx + 1].ToLowerInvariant();
}

GlobalSystemMediaTransportControlsSessionManager manager;
try
{
    manager = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
}
catch (Exception ex)
{
    Console.Error.WriteLine($"RequestAsync failed: {ex.Message}");
    // List and control modes still print parseable JSON on failure, an empty array or an ok:false
    // object, so a stdout consumer always gets a result. Dump and poll modes write only to stderr
    // before exiting.
    if (isList || isControl)
        Console.WriteLine(isList ? "[]" : "{\"ok\":false,\"reason\":\"manager_failed\"}");
    return;
}

// Control mode: TryPlay/TryPause/TryStop/TrySkipNext/TrySkipPrevious on target session
if (isControl)
{
    var session = FindTargetSession(manager, targetSource);
    if (session == null)
    {
        Console.WriteLine("{\"ok\":false,\"reason\":\"no_session\"}");
        return;
    }
    try
    {
        // Each Try call returns the session's own success flag, which becomes the ok field.
        bool ok = controlAction switch
        {
            "play"     => await session.TryPlayAsync(),
            "pause"    => await session.TryPauseAsync(),
            "stop"     => await session.TryStopAsync(),
            "skip"     => await session.TrySkipNextAsync(),
            "previous" => await session.TrySkipPreviousAsync(),
            _          => false,
        };
        Console.WriteLine(ok ? "{\"ok\":true}" : "{\"ok\":false,\"reason\":\"action_failed\"}");
    }
    catch (Exception ex)
    {
        // Double quotes are swapped for single quotes, and the message is JSON-escaped so that a
        // newline or backslash in it still leaves the hand-built JSON string parseable.
        Console.WriteLine("{\"ok\":false,\"reason\":" + JsonSerializer.Serialize(ex.Message.Replace("\"", "'")) + "}");
    }
    return;
}

// --dump: enumerate all sessions and dump every property — one-shot diagnostic.
if (isDump)
{
    var sessions = manager.GetSessions();
    foreach (var s in sessions)
    {
        try
        {
            // The header is printed only after properties and playback info are read, so a session
            // that throws there shows an ERROR line with no header above it.
            var props = await s.TryGetMediaPropertiesAsync();
            var info = s.GetPlaybackInfo();
            Console.WriteLine($"=== {s.SourceAppUserModelId} ===");
            Console.WriteLine($"  Status:      {info.PlaybackStatus}");
            Console.WriteLine($"  Title:       {props?.Title}");
            Console.WriteLine($"  Artist:      {props?.Artist}");
            Console.WriteLine($"  AlbumArtist: {props?.AlbumArtist}");
            Console.WriteLine($"  AlbumTitle:  {props?.AlbumTitle}");
            Console.WriteLine($"  Subtitle:    {props?.Subtitle}");
            Console.WriteLine($"  TrackNumber: {props?.TrackNumber}");
            Console.WriteLine($"  Thumbnail:   {(props?.Thumbnail != null ? "yes" : "null")}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"  ERROR: {ex.Message}");
        }
    }
    return;
}

// --list: enumerate all SMTC sessions
if (isList)
{
    var sessions = manager.GetSessions();
    var arr = new JsonArray();

    foreach (var s in sessions)
    {
        try
        {
            var props = await s.TryGetMediaPropertiesAsync();
            var appId = s.SourceAppUserModelId;
            // Any status other than Playing is reported as "Paused".
            var status = s.GetPlaybackInfo().PlaybackStatus ==
                GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing
                ? "Playing" : "Paused";

            // Artist falls back to AlbumArtist, then Subtitle, then an empty string. The poll loop
            // uses the same chain, and a session that throws anywhere here is left out of the
            // array.
            arr.Add(new JsonObject
            {
                ["id"] = appId,
                ["name"] = GetSourceFriendlyName(appId),
                ["status"] = status,
                ["track"] = props?.Title ?? "",
                ["artist"] = string.IsNullOrEmpty(props?.Artist)
                    ? (string.IsNullOrEmpty(props?.AlbumArtist)
                        ? (props?.Subtitle ?? "")
                        : props!.AlbumArtist)
                    : props!.Artist,
                ["source"] = "smtc",
            });
        }
        catch { /* skip unreadable sessions */ }
    }

    Console.WriteLine(arr.ToJsonString());
    return;
}

// Track last emitted state to avoid duplicate output
string? lastKey = "";

// lastKey starts as an empty string, and the key always contains "|" separators, so the first tick
// always prints.
while (true)
{
    try
    {
        // The session is chosen again on every tick, so a change of player or of which one is
        // playing is picked up.
        var session = FindTargetSession(manager, targetSource);

        // These defaults mean that with no session, a line with empty fields and all controls
        // false is still emitted.
        string track = "", artist = "", album = "", albumArt = "";
        bool isPlaying = false;
        long position = 0, duration = 0, remaining = 0;
        double progress = 0;
        var controlsJson = new JsonObject
        {
            ["play"] = false, ["pause"] = false, ["stop"] = false,
            ["skipNext"] = false, ["skipPrevious"] = false,
            ["seek"] = false, ["repeat"] = false,
        };
        string sourceAppId = "";

        if (session != null)
        {
            sourceAppId = session.SourceAppUserModelId;
            var props = await session.TryGetMediaPropertiesAsync();
            var playback = session.GetPlaybackInfo();
            isPlaying = playback.PlaybackStatus ==
                GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;

            track = props?.Title ?? "";
            artist = string.IsNullOrEmpty(props?.Artist)
                ? (string.IsNullOrEmpty(props?.AlbumArtist) ? (props?.Subtitle ?? "") : props!.AlbumArtist)
                : props!.Artist;
            album = props?.AlbumTitle ?? "";

            try
            {
                var timeline = session.GetTimelineProperties();
                if (timeline != null)
                {
                    // Example: position 90000 ms, start 0, end 240000 gives duration 240000,
                    // remaining 150000 and progress 0.375. A zero duration gives progress 0, and a
                    // position past the end clamps remaining to 0.
                    position = (long)timeline.Position.TotalMilliseconds;
                    duration = (long)(timeline.EndTime - timeline.StartTime).TotalMilliseconds;
                    remaining = Math.Max(0, duration - position);
                    progress = duration > 0 ? Math.Round((double)position / duration, 4) : 0.0;
                }
            }
            catch { }

            try
            {
                // Each flag reports whether the session currently accepts that action, and a
                // failure leaves them all false.
                var controls = playback.Controls;
                if (controls != null)
                {
                    controlsJson["play"]         = controls.IsPlayEnabled;
                    controlsJson["pause"]        = controls.IsPauseEnabled;
                    controlsJson["stop"]         = controls.IsStopEnabled;
                    controlsJson["skipNext"]     = controls.IsNextEnabled;
                    controlsJson["skipPrevious"] = controls.IsPreviousEnabled;
                    controlsJson["seek"]         = controls.IsPlaybackPositionEnabled;
                    controlsJson["repeat"]       = controls.IsRepeatEnabled;
                }
            }
            catch { }

            if (props?.Thumbnail != null)
            {
                try
                {
                    using var stream = await props.Thumbnail.OpenReadAsync();
                    // A zero-size thumbnail leaves albumArt empty, and so does any failure while
                    // reading it.
                    var size = (uint)stream.Size;
                    if (size > 0)
                    {
                        var reader = new Windows.Storage.Streams.DataReader(stream);
                        await reader.LoadAsync(size);
                        var bytes = new byte[size];
                        reader.ReadBytes(bytes);
                        // Detaching hands the stream back, so the using block alone is responsible
                        // for disposing it.
                        reader.DetachStream();
                        // The bytes are encoded as a data URI so the consumer can use them as an
                        // image source directly.
                        albumArt = "data:image/jpeg;base64," + Convert.ToBase64String(bytes);
                    }
                }
                catch { }
            }
        }

        // Integer division buckets position into 5-second windows, so a playing track re-emits
        // only when it crosses a bucket boundary (e.g. 12000 ms and 14999 ms both give 2) or when
        // track, artist, play state or album art changes. With the 3-second poll, most ticks during
        // playback print nothing.
        var key = $"{track}|{artist}|{isPlaying}|{position / 5000}|{albumArt}"; // throttle progress updates
        if (key != lastKey)
        {
            // lastKey is updated before output, so a line is printed at most once per distinct
            // key.
            lastKey = key;

            var trackData = new JsonObject
            {
                ["track"] = track,
                ["artist"] = artist,
                ["album"] = album,
                ["albumArt"] = albumArt,
                ["isPlaying"] = isPlaying,
                ["positionMs"] = position,
                ["durationMs"] = duration,
                ["remainingMs"] = remaining,
                ["progress"] = progress,
                ["sourceAppId"] = sourceAppId,
                ["sourceName"] = GetSourceFriendlyName(sourceAppId),
                ["canControl"] = controlsJson,
            };

            Console.WriteLine(trackData.ToJsonString());
            // The flush makes each line reach a piped consumer as soon as it is written.
            Console.Out.Flush();
        }
    }
    catch (Exception ex)
    {
        // Errors go to stderr so stdout holds only JSON lines, and the loop carries on at the next
        // tick.
        Console.Error.WriteLine($"Poll error: {ex.Message}");
    }

    // Sets the 3-second poll interval that the 5-second position buckets in the key are measured
    // against.
    await Task.Delay(3000);
}
