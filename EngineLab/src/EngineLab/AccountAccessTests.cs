using System.Net;
using System.Text.Json;

static class AccountAccessTests
{
    /// <summary>
    /// Answers every request synchronously from the delegate, so the account talks to no network
    /// and each response is chosen by the test.
    /// </summary>
    sealed class Service(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) => Task.FromResult(answer(request));
    }
    public static void Run(Action<bool, string> check)
    {
        // A fresh directory per run keeps runs from sharing an account file. The finally block
        // removes it even when a check throws.
        string root = Path.Combine(Path.GetTempPath(), "talmevio-account-check-" + Guid.NewGuid().ToString("N"));
        string path = Path.Combine(root, "online-ranks-config.json");
        bool approved = false; string? code = null;
        var account = new LeaderboardAccount(new Service(request =>
        {
            // Records the code each claim posts, so the test can compare it with the secret
            // carried in the connect link.
            using var body = JsonDocument.Parse(request.Content!.ReadAsStringAsync().Result);
            code = body.RootElement.GetProperty("code").GetString();
            // Until the test sets approved, the service answers 202 Accepted, which the account
            // must treat as still pending.
            return approved
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"playerId\":\"player-7\",\"token\":\"secret-token\",\"includeSavedScores\":true}") }
                : new HttpResponseMessage(HttpStatusCode.Accepted);
        }), path);
        LeaderboardAccount.Reply Execute(string action) => account.Execute(action, JsonSerializer.SerializeToElement(new { includeSavedScores = true })).GetAwaiter().GetResult();
        string Status() => JsonSerializer.SerializeToElement(Execute("status").Body).GetProperty("status").GetString()!;
        try
        {
            check(!account.CanPlay && Status() == "signed-out", "a new install is signed out and cannot play");
            check(Execute("claim").Code == 409, "claim without a connect link is refused");
            var link = JsonSerializer.SerializeToElement(Execute("connect").Body).GetProperty("url").GetString()!;
            // The secret is everything after the first '#'. With no '#', IndexOf gives -1 and the
            // whole link is taken.
            var secret = link[(link.IndexOf('#') + 1)..];
            check(link.StartsWith("https://account-service.example/game/talmevio-connect#") && secret.Length == 43, "connect link carries a 43-character secret");
            var pending = Execute("claim");
            check(pending.Code == 202 && !pending.Changed && !account.CanPlay && code == secret, "claim stays pending and signed out until the service approves it");
            approved = true;
            var claimed = Execute("claim");
            using (var saved = JsonDocument.Parse(File.ReadAllText(path)))
            {
                var file = saved.RootElement;
                check(claimed.Code == 200 && claimed.Changed && account.CanPlay && account.PlayerId == "player-7" && account.VerifiedIdentity!.IncludeSavedScores && Status() == "signed-in",
                    "approved claim signs the account in");
                check(file.GetProperty("websiteAccount").GetBoolean() && file.GetProperty("token").GetString() == "secret-token" && file.GetProperty("season").GetString() == "talmevio-independent-v1",
                    "account file holds what CareerSync needs");
            }
            // The file is rewritten behind the account's back. CanPlay must follow what is on
            // disk, not the earlier successful claim.
            File.WriteAllText(path, "{\"playerId\":\"player-7\",\"websiteAccount\":true,\"token\":\"t\",\"season\":\"old-season\"}");
            check(!account.CanPlay, "an account file of another season is signed out");
            File.WriteAllText(path, "{\"playerId\":\"player-7\",\"websiteAccount\":true,\"season\":\"talmevio-independent-v1\"}");
            check(!account.CanPlay, "an account file without a token is signed out");
            var signout = Execute("signout");
            check(signout.Changed && !File.Exists(path) && Status() == "signed-out", "sign-out removes the account file");
        }
        finally { if (Directory.Exists(root)) Directory.Delete(root, true); }
    }
}
