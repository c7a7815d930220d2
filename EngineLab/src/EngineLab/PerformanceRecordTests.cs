/*
 * Exercises PerformanceRecords against two DevelopmentCareer stores backed by separate JSON files
 * in a fresh temporary directory, and reports each outcome with a description through the supplied
 * check callback. The Quick Play store is saved several times for one song, and each step depends
 * on the record the previous step left: a first best, an improvement that is only a full combo, an
 * exact repeat, a higher score, another difficulty, and a reload from disk. The career file is
 * then overwritten with a hand-written entry to test merging, and the remaining checks cover
 * Eligible.
 */
using Talmevio.Core;

static class PerformanceRecordTests
{
    public static void Run(Action<bool,string> check)
    {
        // A GUID suffix gives each run its own directory, so leftover or concurrent runs never
        // share record files.
        string directory=Path.Combine(Path.GetTempPath(),"talmevio-records-"+Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        try
        {
            string quickPath=Path.Combine(directory,"quickplay.json");
            string careerPath=Path.Combine(directory,"career.json");
            var quick=new DevelopmentCareer(quickPath,"talmevio-independent-dev-3");
            var career=new DevelopmentCareer(careerPath,"talmevio-independent-dev-3");
            // Result(20000,90,10,35) means 90 hits and 10 misses out of 100 notes, and the check
            // expects this to be stored as accuracy 90; the misses rule out a full combo.
            var first=PerformanceRecords.Save(quick,false,"main-01","Expert",Result(20000,90,10,35),5);
            check(first.newBest&&!first.fullCombo&&first.mode=="quickplay"&&first.record.accuracy==90,"first Quick Play result establishes a personal best");
            check(career.Read().Count==0,"Quick Play records do not unlock Career or affect its totals");
            string firstSaved=first.record.savedUtc;
            // This run scores lower but has no misses or overstrums, so the stored score, stars
            // and timestamp must stay from the first save while accuracy, streak and the
            // full-combo flag improve.
            var nearMiss=PerformanceRecords.Save(quick,false,"main-01","Expert",Result(19000,100,0,100),4);
            check(!nearMiss.newBest&&nearMiss.fullCombo&&nearMiss.firstFullCombo,"lower scoring full combo still earns its achievement");
            check(nearMiss.record.score==20000&&nearMiss.record.stars==5&&nearMiss.record.savedUtc==firstSaved,"achievement improvement preserves best score stars and timestamp");
            check(nearMiss.record.accuracy==100&&nearMiss.record.maxCombo==100&&nearMiss.record.fullCombo,"accuracy streak and FC retained independently of score");
            string before=File.ReadAllText(quickPath);
            // The exact same run is repeated, and the file text is compared with the copy taken
            // just before the save.
            var duplicate=PerformanceRecords.Save(quick,false,"main-01","Expert",Result(19000,100,0,100),4);
            check(!duplicate.newBest&&!duplicate.firstFullCombo&&duplicate.fullCombo&&File.ReadAllText(quickPath)==before,"repeating a result does not rewrite history or announce a new record");
            var higher=PerformanceRecords.Save(quick,false,"main-01","Expert",Result(30000,95,5,70),6);
            check(higher.newBest&&!higher.fullCombo&&higher.record.fullCombo&&higher.record.maxCombo==100&&higher.record.accuracy==100,"higher score with worse accuracy retains historical achievements without claiming current FC");
            // The trailing argument is one overstrum, which on its own must block the full combo
            // for the Hard entry.
            _ = PerformanceRecords.Save(quick,false,"main-01","Hard",Result(10000,100,0,100,1),4);
            var reloaded=new DevelopmentCareer(quickPath,"talmevio-independent-dev-3").Read();
            check(reloaded["Expert:main-01"].score==30000&&!reloaded["Hard:main-01"].fullCombo,
                "difficulty records persist separately and overstrums prevent full combo");
            check(!PerformanceRecords.IsFullCombo(Result(0,0,0,0)),"empty chart cannot earn a full combo");

            // Writes an entry directly over the career file with no accuracy, maxCombo or
            // fullCombo fields.
            File.WriteAllText(careerPath,"{\"Expert:legacy\":{\"score\":40000,\"savedUtc\":\"2026-10-15T00:00:00Z\",\"stars\":6,\"rules\":\"talmevio-independent-dev-3\"}}");
            var legacy=career.Read()["Expert:legacy"];
            check(legacy.accuracy==null&&legacy.maxCombo==null&&!legacy.fullCombo,"old saves load without invented accuracy or FC");
            var legacyBetter=PerformanceRecords.Save(career,true,"legacy","Expert",Result(30000,100,0,100),5);
            check(legacyBetter.record.score==40000&&legacyBetter.record.savedUtc==legacy.savedUtc&&legacyBetter.record.fullCombo,"legacy records gain achievements without replacing higher score");
            check(new DevelopmentCareer(quickPath,"talmevio-independent-dev-3").Read()["Expert:main-01"].score==30000,"Career save preserves Quick Play data");
            // The .bak and .tmp names are checked beside the Quick Play file, which has been saved
            // several times by this point.
            check(File.Exists(quickPath+".bak")&&!File.Exists(quickPath+".tmp"),"personal records use atomic backup commit");
            career.Save("legacy","Expert",45000,7);
            check(career.Read()["Expert:legacy"].fullCombo&&career.Read()["Expert:legacy"].maxCombo==100,
                "score-only callers preserve existing performance achievements");
            check(PerformanceRecords.Eligible(false,false,false,true,true,false,true,0),"completed No Fail Quick Play can save local records without Career clear threshold");
            check(!PerformanceRecords.Eligible(false,false,false,true,true,true,true,2),"Career keeps three-star No Fail clear requirement");
            check(PerformanceRecords.Eligible(false,false,false,true,true,true,true,3),"eligible manual Career result can save");
            // Each tuple sets exactly one blocking condition (bot, practice, failed, unfinished,
            // incomplete) with Career off and seven stars, so only that flag can cause the
            // refusal.
            foreach(var blocked in new[]{(true,false,false,true,true),(false,true,false,true,true),(false,false,true,true,true),
                                          (false,false,false,false,true),(false,false,false,true,false)})
                check(!PerformanceRecords.Eligible(blocked.Item1,blocked.Item2,blocked.Item3,blocked.Item4,blocked.Item5,false,false,7),
                    "bot practice failed unfinished or incomplete run cannot save personal records");
        }
        finally{Directory.Delete(directory,true);}
    }
    /// <summary>
    /// The parameters are ordered hit, missed, streak, overstrums but are passed to RunResult as
    /// hit, missed, overstrums, streak; every other counter is zero.
    /// </summary>
    internal static RunResult Result(long score,int hit=90,int missed=10,int streak=35,int overstrums=0)
        =>new("talmevio-independent-dev-3",score,hit,missed,overstrums,streak,
            0,0,0,0,0,false,0,0,new(0,0,0,0,0,0));
}
