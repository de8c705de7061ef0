/*
 * These are xUnit tests that check Program.dll only through the output it prints, with the session
 * data coming from a JSON file. Each test writes that file into its own temp folder, and Start
 * launches the program under dotnet with SMTC_SESSIONS pointing at the file. The --list, --control
 * and --dump modes are read whole by Run. The default poll mode keeps printing lines, so Poll and
 * Line read single lines under timeouts, and the process is always killed afterwards. Control
 * tests call --list again to see the status that the stub wrote back.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Xunit;

// Runs the built Program.dll as its users do, against a sessions file in a temp folder.
public sealed class ProgramTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder and sessions
    /// file.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("smtc-").FullName;

    string Sessions => Path.Combine(dir, "sessions.json");

    /// <summary>
    /// The delete is recursive, so it also removes any art.jpg a test wrote.
    /// </summary>
    public void Dispose() => Directory.Delete(dir, true);

    void Write(string json) => File.WriteAllText(Sessions, json);

    Process Start(params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Program.dll"));
        foreach (var arg in args)
            info.ArgumentList.Add(arg);
        // The variable is set even when no sessions file was written, which the last test relies
        // on to make the manager fail.
        info.Environment["SMTC_SESSIONS"] = Sessions;
        return Process.Start(info)!;
    }

    string Run(params string[] args)
    {
        using var run = Start(args);
        // Reading starts before the wait, so a child that fills the output pipe cannot block and
        // hit the 15-second timeout.
        var output = run.StandardOutput.ReadToEndAsync();
        if (!run.WaitForExit(15000))
            run.Kill();
        // Killing the process still lets the pending read finish with whatever was printed, and
        // TrimEnd drops the final newline so the comparisons can be exact.
        return output.Result.TrimEnd();
    }

    /// <summary>
    /// WaitAsync throws TimeoutException when no line arrives in time, without cancelling the read
    /// itself.
    /// </summary>
    static Task<string?> Line(Task<string?> read, double seconds = 15) => read.WaitAsync(TimeSpan.FromSeconds(seconds));

    /// <summary>
    /// Parsing and re-serialising drops the indentation of the expected literals so they compare
    /// with the program's single-line JSON.
    /// </summary>
    static string Compact(string json) => JsonNode.Parse(json)!.ToJsonString();

    async Task<JsonNode> Poll(params string[] args)
    {
        using var poll = Start(args);
        try { return JsonNode.Parse((await Line(poll.StandardOutput.ReadLineAsync()))!)!; }
        finally { poll.Kill(); }
    }

    [Fact]
    public void ListShowsEachSessionWithFriendlyNameStatusAndArtistFallback()
    {
        Write("""
            [{"id":"AppleInc.chrome","status":"Stopped","title":"T1","albumArtist":"AA","subtitle":"S"},
             {"id":"Spotify.exe","status":"Playing","title":"T2","artist":"A","albumArtist":"AA"},
             {"id":"Some.Player","status":"Paused","subtitle":"S"}]
            """);
        // The Stopped session is expected as Paused, and the missing artist is expected to fall
        // back to albumArtist (AA) and then to subtitle (S).
        Assert.Equal(Compact("""
            [{"id":"AppleInc.chrome","name":"Apple Music","status":"Paused","track":"T1","artist":"AA","source":"smtc"},
             {"id":"Spotify.exe","name":"Spotify","status":"Playing","track":"T2","artist":"A","source":"smtc"},
             {"id":"Some.Player","name":"Some.Player","status":"Paused","track":"","artist":"S","source":"smtc"}]
            """), Run("--list"));
    }

    [Fact]
    public void ControlPlaysTheNamedSessionSoAListShowsItPlaying()
    {
        Write("""[{"id":"Spotify.exe","status":"Playing"},{"id":"VLC.exe","status":"Paused","enabled":["play"]}]""");
        // The source "vlc" is expected to match VLC.exe regardless of case, and its enabled play
        // makes the stub write Playing into the file.
        Assert.Equal("""{"ok":true}""", Run("--control", "--source", "vlc", "--action", "play"));
        Assert.Equal("Playing", (string?)JsonNode.Parse(Run("--list"))![1]!["status"]);
    }

    [Fact]
    public void ControlReportsDisabledUnknownOrMissingActionsAndNoSession()
    {
        // Nothing plays, so the first session is the target; its play control is disabled.
        Write("""[{"id":"a.exe","status":"Paused","enabled":["pause"]},{"id":"b.exe","status":"Paused","enabled":["play"]}]""");
        const string failed = """{"ok":false,"reason":"action_failed"}""";
        Assert.Equal(failed, Run("--control", "--action", "play"));
        Assert.Equal(failed, Run("--control", "--action", "rewind"));
        Assert.Equal(failed, Run("--control"));
        // No id matches c.exe, and since nothing changed the file, the --list check below finds no
        // Playing status.
        Assert.Equal("""{"ok":false,"reason":"no_session"}""", Run("--control", "--source", "c.exe", "--action", "pause"));
        Assert.DoesNotContain("Playing", Run("--list"));
    }

    [Fact]
    public void DumpListsEverySessionsProperties()
    {
        Write("""
            [{"id":"Spotify.exe","status":"Playing","title":"T","artist":"A","albumArtist":"AA","albumTitle":"Al","subtitle":"S","trackNumber":3,"thumbnail":"art.jpg"},
             {"id":"b.exe"}]
            """);
        // The first session shows Thumbnail yes although art.jpg is never written, because the
        // stub creates the reference without opening the file. The second session gets Closed and
        // 0 as defaults.
        Assert.Equal("""
            === Spotify.exe ===
              Status:      Playing
              Title:       T
              Artist:      A
              AlbumArtist: AA
              AlbumTitle:  Al
              Subtitle:    S
              TrackNumber: 3
              Thumbnail:   yes
            === b.exe ===
              Status:      Closed
              Title:       
              Artist:      
              AlbumArtist: 
              AlbumTitle:  
              Subtitle:    
              TrackNumber: 0
              Thumbnail:   null
            """, Run("--dump"));
    }

    [Fact]
    public async Task PollPrintsTheTrackWithTimelineControlsAndAlbumArt()
    {
        // The bytes 1, 2 and 3 encode in base64 as AQID.
        File.WriteAllBytes(Path.Combine(dir, "art.jpg"), [1, 2, 3]);
        Write("""
            [{"id":"Spotify.exe","status":"Playing","title":"T","subtitle":"S","albumTitle":"Al","thumbnail":"art.jpg",
              "positionMs":61234,"startMs":0,"endMs":180000,"enabled":["play","next","position"]}]
            """);
        // remainingMs is 180000 − 61234 = 118766, and progress is 61234 / 180000 = 0.340188,
        // expected rounded to 0.3402. The artist comes from subtitle.
        Assert.Equal(Compact("""
            {"track":"T","artist":"S","album":"Al","albumArt":"data:image/jpeg;base64,AQID","isPlaying":true,
             "positionMs":61234,"durationMs":180000,"remainingMs":118766,"progress":0.3402,
             "sourceAppId":"Spotify.exe","sourceName":"Spotify","canControl":{"play":true,"pause":false,"stop":false,
             "skipNext":true,"skipPrevious":false,"seek":true,"repeat":false}}
            """), (await Poll()).ToJsonString());
    }

    [Fact]
    public async Task PollClampsRemainingPastTheEndAndGivesZeroProgressForZeroDuration()
    {
        Write("""
            [{"id":"past.exe","status":"Playing","positionMs":200000,"startMs":0,"endMs":180000},
             {"id":"empty.exe","status":"Playing","positionMs":5000}]
            """);
        // The plain difference would be 180000 − 200000 = −20000, which is expected as 0.
        Assert.Equal(0, (long)(await Poll("--source", "past"))["remainingMs"]!);
        // With no endMs the duration is 0, and progress is expected to be 0 instead of a division
        // by zero.
        var empty = await Poll("--source", "empty");
        Assert.Equal(0, (long)empty["durationMs"]!);
        Assert.Equal(0, (double)empty["progress"]!);
    }

    [Fact]
    public async Task TargetIsThePlayingSessionOrTheOneThatMatchesSourceEitherWay()
    {
        Write("""[{"id":"first.exe","status":"Paused"},{"id":"Spotify.exe","status":"Playing"},{"id":"other.exe","status":"Playing"}]""");
        // With no --source, the first Playing session is chosen over the later other.exe.
        Assert.Equal("Spotify.exe", (string?)(await Poll())["sourceAppId"]);
        Assert.Equal("Spotify.exe", (string?)(await Poll("--source", "SPOT"))["sourceAppId"]);
        // A path that contains the id also matches, even for a Paused session.
        Assert.Equal("first.exe", (string?)(await Poll("--source", @"C:\Apps\First.exe"))["sourceAppId"]);
    }

    [Fact]
    public async Task PollPrintsAgainOnlyWhenTheThrottleKeyChanges()
    {
        Write("""[{"id":"a.exe","status":"Playing","title":"One","positionMs":1000,"endMs":180000}]""");
        using var poll = Start();
        try
        {
            Assert.Contains("\"One\"", await Line(poll.StandardOutput.ReadLineAsync()));
            // This read stays pending across the timeout and later receives the Two line.
            var next = poll.StandardOutput.ReadLineAsync();
            Write("""[{"id":"a.exe","status":"Playing","title":"One","positionMs":4000,"endMs":180000}]""");
            // A change in position alone (1000 to 4000) is expected to print nothing within 4.5
            // seconds.
            await Assert.ThrowsAsync<TimeoutException>(() => Line(next, 4.5));
            Write("""[{"id":"a.exe","status":"Playing","title":"Two","positionMs":4000,"endMs":180000}]""");
            Assert.Contains("\"Two\"", await Line(next));
            File.WriteAllBytes(Path.Combine(dir, "art.jpg"), [1, 2, 3]);
            Write("""[{"id":"a.exe","status":"Playing","title":"Two","thumbnail":"art.jpg","positionMs":4000,"endMs":180000}]""");
            // Adding a thumbnail alone prints again, so the album art counts as a change.
            Assert.Contains("base64,AQID", await Line(poll.StandardOutput.ReadLineAsync()));
        }
        finally { poll.Kill(); }
    }

    [Fact]
    public void WithoutTheManagerListAndControlStillPrintJsonAndTheOthersNothing()
    {
        // No sessions file exists, so the stub's RequestAsync throws.
        Assert.Equal("[]", Run("--list"));
        Assert.Equal("""{"ok":false,"reason":"manager_failed"}""", Run("--control", "--action", "play"));
        Assert.Equal("", Run("--dump"));
        // With no arguments the program runs in poll mode, and Run returns whatever it printed
        // before it exited or was killed.
        Assert.Equal("", Run());
    }
}
