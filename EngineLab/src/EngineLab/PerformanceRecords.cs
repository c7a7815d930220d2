/*
 * Decides whether a run may be recorded, saves it, and reports how the result compares with the
 * record that existed before the save.
 */
using Talmevio.Core;

static class PerformanceRecords
{
    /// <summary>
    /// Stars matter only for Career runs with No Fail, which need at least three; Quick Play with
    /// No Fail passes even with zero stars.
    /// </summary>
    public static bool Eligible(bool bot,bool practice,bool failed,bool finished,bool complete,bool career,bool noFail,int stars)
        => !bot && !practice && !failed && finished && complete && (!career || !noFail || stars>=3);
    public static bool IsFullCombo(RunResult result) => result.Hit>0 && result.Missed==0 && result.Overstrums==0;
    public static Saved Save(DevelopmentCareer store,bool career,string song,string difficulty,RunResult result,int stars)
    {
        string key=difficulty+":"+song;
        // The record is read before SaveResult so that newBest and firstFullCombo compare against
        // the old record; previous stays null for a new key.
        store.Read().TryGetValue(key,out DevelopmentCareer.Best? previous);
        var records=store.SaveResult(song,difficulty,result,stars);
        bool full=IsFullCombo(result);
        // previous?.fullCombo!=true also holds when no record existed, so a full combo on a first
        // save counts as the first one.
        return new Saved(career ? "career" : "quickplay",records,records[key],
            previous==null||result.Score>previous.score,full&&previous?.fullCombo!=true,full);
    }
    internal sealed record Saved(string mode,Dictionary<string,DevelopmentCareer.Best> records,DevelopmentCareer.Best record,
        bool newBest,bool firstFullCombo,bool fullCombo,bool saved=true);
}
