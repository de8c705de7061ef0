// Stand-in for Windows' media session service (Windows.Media.Control, the System Media Transport
// Controls), used off Windows. The sessions are a JSON array in the file that SMTC_SESSIONS names;
// see README.md for its fields. Only the members that Program.cs calls are here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Windows.Storage.Streams;

namespace Windows.Media.Control;

public enum GlobalSystemMediaTransportControlsSessionPlaybackStatus
{
    Closed, Opened, Changing, Stopped, Playing, Paused,
}

public sealed class GlobalSystemMediaTransportControlsSessionManager
{
    readonly string file;

    GlobalSystemMediaTransportControlsSessionManager(string file) => this.file = file;

    /// <summary>
    /// Unlike Windows, which needs no setup for this call, this stub throws when SMTC_SESSIONS is
    /// unset or empty or names a file that does not exist.
    /// </summary>
    public static Task<GlobalSystemMediaTransportControlsSessionManager> RequestAsync()
    {
        var file = Environment.GetEnvironmentVariable("SMTC_SESSIONS");
        if (string.IsNullOrEmpty(file))
            throw new InvalidOperationException("SMTC_SESSIONS is not set to a sessions file");
        if (!File.Exists(file))
            throw new FileNotFoundException($"sessions file {file} does not exist");
        return Task.FromResult(new GlobalSystemMediaTransportControlsSessionManager(file));
    }

    // Read anew on every call, so a running poll sees edits to the file.
    public IReadOnlyList<GlobalSystemMediaTransportControlsSession> GetSessions()
    {
        var all = JsonNode.Parse(File.ReadAllText(file))!.AsArray();
        return all.Select(s => new GlobalSystemMediaTransportControlsSession(file, all, s!.AsObject())).ToList();
    }
}

public sealed class GlobalSystemMediaTransportControlsSession
{
    readonly string file;
    readonly JsonArray all;
    readonly JsonObject data;

    internal GlobalSystemMediaTransportControlsSession(string file, JsonArray all, JsonObject data)
    {
        this.file = file;
        this.all = all;
        this.data = data;
    }

    string Text(string name) => (string?)data[name] ?? "";
    TimeSpan Ms(string name) => TimeSpan.FromMilliseconds((long?)data[name] ?? 0);
    bool Enabled(string control) => data["enabled"] is JsonArray list && list.Any(c => (string?)c == control);

    public string SourceAppUserModelId => Text("id");

    /// <summary>
    /// A status that is missing or does not parse becomes Closed in this stub, while Windows
    /// reports the status the app itself sets.
    /// </summary>
    public GlobalSystemMediaTransportControlsSessionPlaybackInfo GetPlaybackInfo() => new(
        Enum.TryParse<GlobalSystemMediaTransportControlsSessionPlaybackStatus>(Text("status"), out var status) ? status : default,
        new(Enabled("play"), Enabled("pause"), Enabled("stop"), Enabled("next"), Enabled("previous"),
            Enabled("position"), Enabled("repeat")));

    public GlobalSystemMediaTransportControlsSessionTimelineProperties GetTimelineProperties() =>
        new(Ms("positionMs"), Ms("startMs"), Ms("endMs"));

    public Task<GlobalSystemMediaTransportControlsSessionMediaProperties> TryGetMediaPropertiesAsync()
    {
        var thumbnail = Text("thumbnail");
        return Task.FromResult(new GlobalSystemMediaTransportControlsSessionMediaProperties(
            Text("title"), Text("artist"), Text("albumArtist"), Text("albumTitle"), Text("subtitle"),
            (int?)data["trackNumber"] ?? 0,
            thumbnail == "" ? null
                : new RandomAccessStreamReference(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(file))!, thumbnail))));
    }

    public Task<bool> TryPlayAsync() => Try("play", "Playing");
    public Task<bool> TryPauseAsync() => Try("pause", "Paused");
    public Task<bool> TryStopAsync() => Try("stop", "Stopped");
    /// <summary>
    /// Skipping in this stub changes nothing in the file and only reports whether next or previous
    /// is listed in enabled, while Windows asks the app itself to change track.
    /// </summary>
    public Task<bool> TrySkipNextAsync() => Try("next", null);
    public Task<bool> TrySkipPreviousAsync() => Try("previous", null);

    // An enabled play, pause or stop changes the session's status and writes the file back.
    Task<bool> Try(string control, string? status)
    {
        var ok = Enabled(control);
        if (ok && status != null)
        {
            data["status"] = status;
            File.WriteAllText(file, all.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        return Task.FromResult(ok);
    }
}

public sealed record GlobalSystemMediaTransportControlsSessionPlaybackInfo(
    GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus,
    GlobalSystemMediaTransportControlsSessionPlaybackControls Controls);

public sealed record GlobalSystemMediaTransportControlsSessionPlaybackControls(
    bool IsPlayEnabled, bool IsPauseEnabled, bool IsStopEnabled, bool IsNextEnabled, bool IsPreviousEnabled,
    bool IsPlaybackPositionEnabled, bool IsRepeatEnabled);

public sealed record GlobalSystemMediaTransportControlsSessionTimelineProperties(
    TimeSpan Position, TimeSpan StartTime, TimeSpan EndTime);

public sealed record GlobalSystemMediaTransportControlsSessionMediaProperties(
    string Title, string Artist, string AlbumArtist, string AlbumTitle, string Subtitle, int TrackNumber,
    RandomAccessStreamReference? Thumbnail);
