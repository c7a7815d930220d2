/*
 * Drives controller input and latency calibration through the game server's HTTP API. The first
 * test writes pad state into the file the server reads through TALMEVIO_XINPUT_STATE and polls
 * until a sample with buttons 4096 appears. It checks that an unchanged file then yields no
 * samples, swaps in new contents and waits for buttons 1. The second test strums four reference
 * notes 30 ms late and expects calibration to report that offset.
 */
using System.Text.Json;

public class ControllerTests
{
    /// <summary>
    /// Returns the "samples" array of one controller read.
    /// </summary>
    static JsonElement[] Samples(JsonElement read) => read.GetProperty("samples").EnumerateArray().ToArray();

    [Fact]
    public void ControllerReportsThePadAndItsChanges()
    {
        using var game = new GameServer(talviliaService: false, pads: "0 4096 0 0 0 0 0 0\n");
        JsonElement read = default;
        // The lambda assigns read on every poll, so after success it holds the read that had the
        // 4096 sample.
        Programs.Eventually(() => Samples(read = game.Get("controller")).Any(s => s.GetProperty("buttons").GetInt32() == 4096));
        Assert.True(read.GetProperty("available").GetBoolean() && read.GetProperty("connected").GetBoolean());
        Assert.Equal(0, read.GetProperty("devices").EnumerateArray().Single().GetProperty("index").GetInt32());
        // With the pad file unchanged, a second read has no samples.
        Assert.Empty(Samples(game.Get("controller")));
        // The new contents go to a side file and are moved over the original with overwrite, so
        // the server never sees a half-written line.
        File.WriteAllText(game.PadFile + ".new", "0 1 0 0 0 0 0 0\n");
        File.Move(game.PadFile + ".new", game.PadFile, true);
        Programs.Eventually(() => Samples(game.Get("controller")).Any(s => s.GetProperty("buttons").GetInt32() == 1));
    }

    [Fact]
    public void CalibrationMeasuresLateStrums()
    {
        using var game = new GameServer();
        game.SignIn();
        var start = game.Post("calibration/start");
        var session = start.GetProperty("session").GetString();
        foreach (var note in start.GetProperty("reference").GetProperty("notes").EnumerateArray().Take(4))
            Assert.True(game.Post("calibration/input", new { session, songSeconds = note.GetDouble() + .03, frets = 1, strum = true }).GetProperty("accepted").GetBoolean());
        var result = game.Post("calibration/step", new { session, time = 20 });
        Assert.Equal(4, result.GetProperty("hits").GetInt32());
        Assert.All(result.GetProperty("offsets").EnumerateArray(), o => Assert.Equal(.03, o.GetDouble(), 6));
        // An offset of 0.03 s on every hit comes back as 30 ms.
        Assert.Equal(30, result.GetProperty("suggestedOffsetMs").GetDouble(), 3);
        // Input naming a session other than the one started gets 409.
        using var other = game.Send("calibration/input", new { session = "another", songSeconds = 21, frets = 1, strum = true });
        Assert.Equal(409, (int)other.StatusCode);
    }
}
