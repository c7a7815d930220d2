/// <summary>
/// Takes one player through a whole career cycle against a running game server. Selecting a song is
/// refused with 401 while signed out. After sign-in, saving before any run gets 409. An Expert
/// career run is then played and saved, and its score is read back from the score table, the
/// profile and, once sync reports done, the Expert career board. Signing out empties both score
/// tables and brings back the 401.
/// </summary>
public class AccountTests
{
    [Fact]
    public void SignInPlaySaveAndSyncTheCareer()
    {
        using var game = new GameServer();
        using (var refused = game.Send("select", new { id = "main-01", difficulty = "Expert" }))
            Assert.Equal(401, (int)refused.StatusCode);
        Assert.Equal("signed-out", game.Get("account").GetProperty("status").GetString());
        game.SignIn();
        Assert.Equal("signed-in", game.Get("account").GetProperty("status").GetString());
        // Once signed in, a save with no finished run gets 409 rather than 401.
        using (var early = game.Send("score-save")) Assert.Equal(409, (int)early.StatusCode);
        game.Play("Expert", career: true);
        var saved = game.Post("score-save");
        long score = saved.GetProperty("record").GetProperty("score").GetInt64();
        Assert.Equal("career", saved.GetProperty("mode").GetString());
        // Career scores are keyed by difficulty and song id, here "Expert:main-01".
        Assert.Equal(score, game.Get("scores").GetProperty("career").GetProperty("Expert:main-01").GetProperty("score").GetInt64());
        Assert.Equal(score, game.Get("profile").GetProperty("career").GetProperty("Expert:main-01").GetProperty("score").GetInt64());
        // Syncing finishes in the background, so the status is polled every 100 ms for up to 30
        // seconds.
        Programs.Eventually(() => game.Get("sync-status").GetProperty("status").GetString() == "synced");
        Assert.Equal("online", game.Get("career-ranks").GetProperty("status").GetString());
        // "ada" is the player id the account service process is started with and that SignIn
        // checks.
        Programs.Eventually(() => game.Get("career-board?difficulty=Expert").GetProperty("entries").EnumerateArray()
            .Any(e => e.GetProperty("player").GetString() == "ada" && e.GetProperty("score").GetInt64() == score));
        game.Post("account/signout");
        Assert.Equal("signed-out", game.Get("account").GetProperty("status").GetString());
        // Sign-out leaves the career and quickplay tables empty.
        var scores = game.Get("scores");
        Assert.Empty(scores.GetProperty("career").EnumerateObject());
        Assert.Empty(scores.GetProperty("quickplay").EnumerateObject());
        using (var refused = game.Send("select", new { id = "main-01", difficulty = "Expert" }))
            Assert.Equal(401, (int)refused.StatusCode);
    }
}
