/*
 * Plays the sample song through the screen-test server's HTTP API. A manual Expert run hits every
 * note, restart resets the result, and a practice window from 5 to 8 seconds keeps only a subset
 * of notes in that range. A bot run also hits every note, but saving it gets 409. An input for a
 * note already judged Missed is folded in as a Hit, while input 0.25 s before that note is refused
 * as stale.
 */
using System.Text.Json;

public class GameServerTests
{
    [Fact]
    public void ServesThePageAndTheSongAndPlaysAManualRun()
    {
        using var game = new GameServer();
        Assert.Contains("<title>Talmevio</title>", game.Http.GetStringAsync("/").Result);
        Assert.Equal(404, (int)game.Http.GetAsync("/style.css").Result.StatusCode); // looked up in the web root given with a closing separator, not refused
        var song = game.Get("song");
        Assert.Equal("Talmevio Sample", song.GetProperty("title").GetString());
        int notes = song.GetProperty("notes").GetArrayLength();
        game.SignIn();
        // Play presses each note's fret mask at its exact time, so Hit equals the song's note
        // count and Missed is 0.
        var end = game.Play("Expert").GetProperty("result");
        Assert.Equal(notes, end.GetProperty("Hit").GetInt32());
        Assert.Equal(0, end.GetProperty("Missed").GetInt32());
        game.Post("restart");
        // After restart, stepping to time 0 shows no hits.
        Assert.Equal(0, game.Post("step", new { time = 0 }).GetProperty("result").GetProperty("Hit").GetInt32());
        var practice = game.Post("practice", new { start = 5, end = 8 });
        var times = practice.GetProperty("notes").EnumerateArray().Select(n => n.GetProperty("time").GetDouble()).ToArray();
        Assert.True(practice.GetProperty("practice").GetBoolean());
        // The window is half-open, so a note at exactly 8 seconds would be left out.
        Assert.True(times.Length > 0 && times.Length < notes && times.All(t => t >= 5 && t < 8));
    }

    [Fact]
    public void TheBotHitsEveryNoteAndItsRunIsNotSaved()
    {
        using var game = new GameServer();
        game.SignIn();
        var song = game.Post("select", new { id = "main-01", difficulty = "Expert", bot = true });
        // Later requests must send this run's token in X-Test-Token.
        game.Token = song.GetProperty("token").GetString()!;
        // Stepping to 30 s with ended set finishes the run.
        var end = game.Post("step", new { time = 30, ended = true }).GetProperty("result");
        Assert.Equal(song.GetProperty("notes").GetArrayLength(), end.GetProperty("Hit").GetInt32());
        using var save = game.Send("score-save");
        Assert.Equal(409, (int)save.StatusCode);
    }

    [Fact]
    public void LateInputIsFoldedInAndStaleInputRefused()
    {
        using var game = new GameServer();
        game.SignIn();
        var song = game.Post("select", new { id = "main-01", difficulty = "Expert" });
        game.Token = song.GetProperty("token").GetString()!;
        var first = song.GetProperty("notes")[0];
        double time = first.GetProperty("time").GetDouble();
        // Stepping 0.3 s past the first note judges it before any input arrives.
        Assert.Equal(2, game.Post("step", new { time = time + .3 }).GetProperty("judgments")[0].GetInt32()); // Missed
        var late = game.Post("input", new { songSeconds = time, frets = first.GetProperty("mask").GetInt32(), strum = true });
        Assert.Equal(1, late.GetProperty("judgments")[0].GetInt32()); // Hit
        // The session clock stays at time + 0.3, so the late input did not move it back.
        Assert.Equal(.3 + time, late.GetProperty("session").GetDouble(), 9);
        // This input predates the judged note, so it is rejected with header value "stale" instead
        // of being folded in.
        using var stale = game.Send("input", new { songSeconds = time - .25, frets = 1, strum = true });
        Assert.Equal("stale", stale.Headers.GetValues("X-Input-Rejection").Single());
    }
}
