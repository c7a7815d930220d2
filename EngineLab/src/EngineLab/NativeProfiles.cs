using System.Text.Json;
using Talmevio.Core;

/// <summary>Each account's records under accounts/&lt;playerId&gt;/ beside the saves from before accounts.</summary>
internal sealed class NativeProfiles(string savePath, string quickPlaySavePath)
{
    internal sealed record Profile(Dictionary<string, DevelopmentCareer.Best> career, Dictionary<string, DevelopmentCareer.Best> quickplay, string[] story);
    /// <summary>
    /// Static, so every instance in the process serialises story reads and writes against each
    /// other.
    /// </summary>
    private static readonly object StoryGate = new();

    public static Profile Empty() => new([], [], []);
    public static string Rules(bool touch) => touch ? "four-lane-v3" : new Rules().Id;

    private string AccountFile(string owner, bool touch, string legacy)
    {
        // Rejects empty ids, "." and "..", anything holding a directory separator, and invalid
        // file-name characters, so the file always stays one folder below accounts/.
        if (owner.Length == 0 || owner is "." or ".." || owner != Path.GetFileName(owner) || owner.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new ArgumentException("Invalid player id.");
        // Example: legacy "tour-v1.json" with touch gives "tour-v1-touch.json"; without touch it
        // gives "tour-v1.json".
        var name = Path.GetFileNameWithoutExtension(legacy) + (touch ? "-touch" : "") + ".json";
        return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(savePath))!, "accounts", owner, name);
    }
    private DevelopmentCareer Store(string owner, bool touch, bool career) => new(AccountFile(owner, touch, career ? savePath : quickPlaySavePath), Rules(touch));
    private string StoryPath(string owner, bool touch) => AccountFile(owner, touch, "story.json");

    public Profile Read(string owner, bool touch)
    {
        var story = StoryPath(owner, touch);
        string[] chapters;
        // A missing story file, or a file holding JSON null, reads as an empty chapter list.
        lock (StoryGate) chapters = File.Exists(story) ? JsonSerializer.Deserialize<string[]>(File.ReadAllText(story)) ?? [] : [];
        return new(Store(owner, touch, true).Read(), Store(owner, touch, false).Read(), chapters);
    }

    public PerformanceRecords.Saved Save(string owner, bool touch, bool career, string songId, string difficulty, RunResult result, int stars) =>
        PerformanceRecords.Save(Store(owner, touch, career), career, songId, difficulty, result, stars);

    public Profile SaveStory(string owner, bool touch, string[] story)
    {
        var path = StoryPath(owner, touch);
        lock (StoryGate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            DiagnosticWriter.AtomicJson(path, story);
        }
        return Read(owner, touch);
    }

    public bool ImportLegacy(string owner, bool touch, bool includeSaved)
    {
        // Without consent to include saved scores, nothing is merged and false tells the caller
        // that.
        if (!includeSaved) return false;
        Store(owner, touch, true).Merge(new DevelopmentCareer(savePath).Read());
        Store(owner, touch, false).Merge(new DevelopmentCareer(quickPlaySavePath).Read());
        return true;
    }

    public Profile Merge(string owner, bool touch, Profile remote)
    {
        // Null collections in the remote profile are merged as empty.
        Store(owner, touch, true).Merge(remote.career ?? []);
        Store(owner, touch, false).Merge(remote.quickplay ?? []);
        var local = Read(owner, touch);
        // Union keeps local order, appends remote chapters not already present and drops
        // duplicates. Equal length means nothing new arrived, so no write happens.
        var story = local.story.Union(remote.story ?? []).ToArray();
        return story.Length == local.story.Length ? local : SaveStory(owner, touch, story);
    }
}
