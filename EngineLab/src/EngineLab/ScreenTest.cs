using Talmevio.Core;
using System.Net;
using System.Text.Json;
internal static class ScreenTest
{
public static void Run(string chartPath, string difficulty, string webRoot, string output, int port)
{
	using var native = new NativeController();
var accounts = new LeaderboardAccount();
var sync = new CareerSync();
var ranks = new CareerRanks();
var board = new CareerBoard();
// Each path can be overridden by an environment variable. By default the tour save sits in a data
// folder beside webRoot, and the quick-play save goes in the same folder as the tour save.
var savePath = Environment.GetEnvironmentVariable("TALMEVIO_SAVE_PATH") ?? Path.GetFullPath(Path.Combine(webRoot, "../data/talmevio-tour-v1.json"));
var quickPlaySavePath = Environment.GetEnvironmentVariable("TALMEVIO_QUICKPLAY_SAVE_PATH") ?? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(savePath))!, "talmevio-quickplay-v1.json");
var profiles = new NativeProfiles(savePath, quickPlaySavePath);
// runOwner is the player who owns the current run. SaveRun and the save routes refuse to save when
// the signed-in player is no longer that owner.
string? runOwner=accounts.PlayerId;
PerformanceRecords.Saved? savedRun=null; bool careerRun=false; bool practice=false; bool quickPlay=true;
// The default practice window is 0 to 7200 seconds, the same upper bound that AdvanceTo and
// /practice accept for clock values.
double practiceStart=0, practiceEnd=7200;
var song = ChartReader.Read(chartPath);
var track = song.Tracks[difficulty];
var fullTrack = track;
var songDirectory = Path.GetDirectoryName(chartPath)!;
// Picks the first file named song with an .mp3, .ogg or .wav extension in the chart's folder.
// First throws when there is no such file.
var audio = Directory.GetFiles(songDirectory, "song.*")
  .First(p => new[] { ".mp3", ".ogg", ".wav" }.Contains(Path.GetExtension(p)));
var pack = Path.GetFullPath(Path.Combine(webRoot, "../presentation"));
var catalog=JsonDocument.Parse(File.ReadAllText(Path.Combine(pack,"catalog.json")));
// songId starts as main-01 whatever chartPath points at. The title falls back to the chart
// folder's name when the metadata has no Name entry.
string songId="main-01"; bool bot=true; string title=song.Metadata.GetValueOrDefault("Name",Path.GetFileName(songDirectory));
// The token must come back in X-Test-Token on guarded routes. It is regenerated on /select and
// /practice, so the client has to take the new value from the song description in the reply.
string token=Guid.NewGuid().ToString("N");
Directory.CreateDirectory(output);
using var diagnostics=new DiagnosticWriter(output);
var engine = new GuitarEngine(track, song.Timing);
// After a 30-second delay, and then every 30 seconds, re-syncs the signed-in player's career. It
// skips the sync while nobody is signed in.
using var poll=new Timer(_=>{var owner=accounts.PlayerId; if(owner!=null)RefreshCareer(owner);},null,TimeSpan.FromSeconds(30),TimeSpan.FromSeconds(30));
List<InputFrame> inputs = [];
// These fields hold the bot state. cursor indexes the next chart note to play, held is the fret
// mask being held, axis is the whammy value toggled between 0 and 255, and gesture is the song
// time of the next whammy frame.
int cursor = 0, held = 0; byte axis = 0; double gesture = 0;
double lastSaved = -1;
double doubleStrumProtection=0;
bool finished = false;
CalibrationSession? calibration=null;
var snapshotCursor = new GameplaySnapshotCursor();
var recovery = new InputRecovery();
// Falls back to an empty profile when no player is signed in, so the profile routes still return
// JSON.
NativeProfiles.Profile CurrentProfile() => accounts.PlayerId is string owner ? profiles.Read(owner, false) : NativeProfiles.Empty();
// Syncs the profile first and only then invalidates ranks and the board, so the next reads rebuild
// from the synced profile.
async Task RefreshCareer(string owner) { await sync.SyncProfile(profiles, owner, pack, false); ranks.Invalidate(); await board.Invalidate(); }
void ResetRun()
{
 recovery.Reset();
 // Builds a fresh engine for the current track. NoFail follows the career, practice and bot flags,
 // and double-strum protection uses the last value chosen on /select.
 engine = new GuitarEngine(track, song.Timing, new(){NoFail=RunModePolicy.NoFail(careerRun,practice,bot),DoubleStrumProtection=doubleStrumProtection});
 inputs.Clear(); cursor = 0; held = 0; axis = 0; gesture = 0; finished = false;
 // Clearing savedRun lets the new run be saved once. The run owner is taken again from the current
 // sign-in.
 lastSaved = -1; savedRun = null; runOwner = accounts.PlayerId;
}
PerformanceRecords.Saved SaveRun()
{
 // Both this check and the savedRun cache tie one saved record to one run and its owner. Repeated
 // calls return the first saved result instead of writing again.
 if (runOwner == null || runOwner != accounts.PlayerId) throw new InvalidOperationException("Your account changed. Start a new run before saving.");
 if (savedRun != null) return savedRun;
 savedRun = profiles.Save(runOwner, false, careerRun, songId, difficulty, engine.Result(), engine.Stars);
 _ = RefreshCareer(runOwner);
 return savedRun;
}
// Builds the song description sent to the page. Section names lose a leading "section " prefix, so
// "section Intro" becomes "Intro". Each gem's sustain end is the note tick plus its sustain ticks,
// converted to seconds.
object DescribeSong()=>new{title,difficulty,token,songId,bot,practice,practiceStart,practiceEnd,
 sections=song.Sections.Select(s=>new{name=s.Text.StartsWith("section ")?s.Text[8..]:s.Text,time=song.Timing.Seconds(s.Tick)}),
 notes=track.Notes.Select(n=>new{time=n.Time,mask=n.Mask,kind=n.Kind,radioactive=n.Radioactive,smallHopo=n.SmallHopo,gems=n.Gems.Select(g=>new{lane=g.Lane,sustain=song.Timing.Seconds(n.Tick+g.SustainTicks)})}),
 beats=Enumerable.Range(0,(int)(song.Timing.TickAt(Program.End(track,song.Timing))/song.Timing.Resolution*2.0)+1).Select(i=>song.Timing.Seconds(i*song.Timing.Resolution/2.0)),
 solos=track.Solos.Select(p=>new{start=song.Timing.Seconds(p.Start),end=song.Timing.Seconds(p.End)})};
byte[] DescribeState(JsonElement body)
{
 // An optional judgmentRevision from the request body goes to the snapshot cursor, or null when it
 // is absent. The projection's judgments, changes, revision and events are included in the reply.
 var projection=snapshotCursor.Capture(engine,body.TryGetProperty("judgmentRevision",out var revision)?revision.GetInt32():null);
 // scoreEligible is false for practice runs, bot runs and failed runs.
 return JsonSerializer.SerializeToUtf8Bytes(new{session=engine.Time,combo=engine.Combo,audio=engine.GuitarAudioMuted,multiplier=engine.Multiplier,meter=engine.Meter,radioactive=engine.RadioactiveActive,whammy=engine.WhammyAxis,whammySamples=engine.WhammyHistory,solos=engine.SoloAwards,crowd=engine.Crowd,feedbackRules="talvilia-feedback-v1",failed=engine.Failed,failedAt=engine.FailedAt,stars=engine.Stars,starProgress=engine.StarProgress,baseScore=engine.BaseScore,scoreEligible=!practice&&!bot&&!engine.Failed,sustainIndices=engine.ActiveSustainIndices,sustainLanes=engine.ActiveSustainLanes,releasedLanes=engine.ReleasedSustainLanes,failurePowerNotes=engine.FailedPowerNotes,
  judgments=projection.Judgments,changes=projection.Changes,revision=projection.Revision,events=projection.Events,
  result=engine.Result(),finished});
}
void ApplyInput(InputFrame frame)
{
 // Recovery state is captured before the input is recorded, keyed by the input count.
 // InputRecovery can later rebuild the engine from that point.
 recovery.Capture(engine,inputs.Count);
 inputs.Add(frame);
 engine.Input(frame);
}
void WriteDiagnostics(string? archive=null)
{
 // The metadata records the run's outcome, settings, meter ticks, events and input count.
 // collectionMode separates bot runs from manual play.
 var meta = new { title, difficulty, completed=finished, doubleStrumProtection, engine.Time, engine.MeterTicks, engine.MeterEarnedTicks,
  result=engine.Result(), actionCount=inputs.Count, events=engine.Events.ToArray(), runtime="Original Talmevio.Core",
  collectionMode=bot?"screen-bot-test":"manual-play", legacyEncodingFixed=false };
 diagnostics.Submit(new(meta,inputs.ToArray()),archive);
}
void AdvanceTo(double time)
{
 // Accepts clock values from -5 to 7200 seconds. Infinity and NaN are rejected by throwing, which
 // the request loop turns into a 500 reply.
 if(!double.IsFinite(time)||time<-5||time>7200)throw new ArgumentException("Invalid clock");
 // Times earlier than the engine clock are ignored, because the engine only moves forward here.
 if(time<engine.Time)return;
 // In bot mode, feeds note frames and whammy frames in time order until both the next note and the
 // next gesture lie past the target time. The loop stops once the engine has failed.
 while(bot&&!engine.Failed)
 {
  double next=cursor<track.Notes.Length?track.Notes[cursor].Time:double.PositiveInfinity;
  if(Math.Min(next,gesture)>time)break;
  // A note is played when it is due no later than the next gesture. BotNeedsStrum decides from the
  // previous held mask and the combo, and then the note's mask becomes the held mask.
  if(next<=gesture){var n=track.Notes[cursor++];bool strum=Program.BotNeedsStrum(n,held,engine.Combo);held=n.Mask;ApplyInput(new(n.Time,held,strum,false,0,axis));}
  else{axis=(byte)(axis==0?255:0);ApplyInput(new(gesture,held,false,engine.Meter>=.5 && !engine.RadioactiveActive,0,axis)); gesture=Math.Round(gesture+.05,9);}
 }
 // Diagnostics are written when the clock has moved at least a second past the last write. Because
 // lastSaved starts at -1, the first step at time 0 writes, since 0 - (-1) = 1.
 recovery.Capture(engine,inputs.Count);engine.Advance(time);if(time-lastSaved>=1){WriteDiagnostics();lastSaved=time;}
}
// Listens only on the loopback address, on the given port.
using var listener = new HttpListener(); listener.Prefixes.Add($"http://127.0.0.1:{port}/"); listener.Start();
Console.WriteLine($"Screen bot test http://127.0.0.1:{port}/ — {title}; original engine, no production scores.");
bool stop=false;
while (!stop)
{
  // GetContext blocks until a request arrives, so synchronous routes run one at a time on this
  // thread. Handed-off tasks run alongside this loop and share the same account, ranks and board
  // objects.
  var context=listener.GetContext(); var request=context.Request;
  var response = context.Response;
  // handedOff tells the finally block that a background task now owns the response and will close
  // it.
  bool handedOff=false;
  try {
  string p = Uri.UnescapeDataString(request.Url!.AbsolutePath);
  // While accounts reports that play is not allowed, gameplay, save and calibration routes get a
  // 401 JSON reply. The finally block closes that response.
  if (!accounts.CanPlay && (p is "/select" or "/input" or "/step" or "/restart" or "/practice" or "/score-save" or "/career-save" || p.StartsWith("/calibration/")))
  {
   response.StatusCode=401;response.ContentType="application/json";byte[] denied=System.Text.Encoding.UTF8.GetBytes("{\"status\":\"sign-in-required\",\"message\":\"Sign in with your TALVILIA account to play Talmevio.\"}");response.ContentLength64=denied.Length;response.OutputStream.Write(denied);continue;
  }
  if (p.StartsWith("/presentation/")||p=="/stage-effects.js"||p=="/hud.js"||p=="/gpu-highway.js"||p=="/highway.js"||p=="/song-audio.js"||p=="/guitar-mix.js"||p=="/whammy-audio-worklet.js"||p=="/frame-pacing.js"||p=="/loading-scene.js"||p=="/menu-presentation.js"||p=="/menu-atmosphere.js"||p=="/menu-polish.css"||p=="/menu-submenus.css"||p=="/career-story.js"||p=="/career-story.css"||p=="/leaderboard-account.js"||p=="/leaderboard-account.css"||p=="/controller-bindings.js"||p=="/controller-setup.css"||p=="/features.js"||p=="/game.js"||p=="/style.css"||p=="/audio")
  {
   // /presentation/ paths resolve under the presentation pack. The other listed assets resolve
   // under webRoot, with any trailing separator trimmed.
   var baseUrl=p.StartsWith("/presentation/")?pack:Path.TrimEndingDirectorySeparator(Path.GetFullPath(webRoot));
   string file=p=="/audio"?audio:Path.GetFullPath(Path.Combine(baseUrl,p.StartsWith("/presentation/")?p[14..]:p[1..]));
   // The resolved file has to stay inside the base folder plus a separator, or the reply is 403.
   // /audio is exempt because it serves the current song file directly.
   if(p!="/audio" && !file.StartsWith(baseUrl+Path.DirectorySeparatorChar)){response.StatusCode=403;continue;}
   if(!File.Exists(file)){response.StatusCode=404;continue;}
   handedOff=true;
   _ = Task.Run(()=>{try{
     response.ContentType=Path.GetExtension(file).ToLowerInvariant() switch{".png"=>"image/png",".mp4"=>"video/mp4",".webm"=>"video/webm",".mp3"=>"audio/mpeg",".ogg"=>"audio/ogg",".flac"=>"audio/flac",".wav"=>"audio/wav",".js"=>"text/javascript",".css"=>"text/css",".json"=>"application/json",".ttf"=>"font/ttf",_=>"application/octet-stream"};
     using var stream=File.OpenRead(file); long start=0,end=stream.Length-1;
     string? range=request.Headers["Range"];
     // Supports one "bytes=start-end" range. An open end means the rest of the file, and the end
     // is clamped to the last byte. For a 1000-byte file, "bytes=100-199" gives 206 with
     // Content-Range "bytes 100-199/1000" and a length of 100. A missing or out-of-bounds start
     // gives 416.
     if(range!=null&&range.StartsWith("bytes=")){var bounds=range[6..].Split('-');if(bounds.Length!=2||!long.TryParse(bounds[0],out start)||start<0||start>=stream.Length){response.StatusCode=416;return;}if(bounds[1].Length>0&&long.TryParse(bounds[1],out var allowedEnd))end=Math.Min(end,allowedEnd);if(end<start){response.StatusCode=416;return;}response.StatusCode=206;response.Headers["Content-Range"]=$"bytes {start}-{end}/{stream.Length}";}
     response.Headers["Accept-Ranges"]="bytes";response.ContentLength64=end-start+1;stream.Position=start;
     // Copies the range in 64 KB chunks and stops early if the stream ends before the expected
     // byte count.
     var buffer=new byte[65536];long remaining=end-start+1;while(remaining>0){int read=stream.Read(buffer,0,(int)Math.Min(buffer.Length,remaining));if(read==0)break;response.OutputStream.Write(buffer,0,read);remaining-=read;}
    }catch(IOException){}catch(HttpListenerException){}catch(ObjectDisposedException){}finally{try{response.Close();}catch{}}});continue;
   }
   response.Headers["Cache-Control"]="no-store";
   byte[] data;
   if(p=="/"){response.ContentType="text/html; charset=utf-8";data=File.ReadAllBytes(Path.Combine(webRoot,"index.html"));}
   else if(p=="/calibration-reference"&&request.HttpMethod=="GET"){response.ContentType="application/json";data=JsonSerializer.SerializeToUtf8Bytes(CalibrationReference.Read());}
   else if(p=="/account"||p.StartsWith("/account/"))
   {
	 // Strips "/account/", so "/account/login" gives the action "login". A bare /account means
	 // status.
	 var action=p=="/account"?"status":p[9..];
	 bool statusRead=action=="status"&&request.HttpMethod=="GET";
	 var origin=request.Headers["Origin"];
	 // An Origin header, when present, must be an absolute loopback URL on this server's port.
	 // Anything other than a GET of status must also be a POST carrying the current token.
	 if(origin!=null&&(!Uri.TryCreate(origin,UriKind.Absolute,out var source)||!source.IsLoopback||source.Port!=port)||!statusRead&&(request.HttpMethod!="POST"||request.Headers["X-Test-Token"]!=token)){response.StatusCode=403;data=System.Text.Encoding.UTF8.GetBytes("Forbidden");}
	 else
	 {
	  // An unknown body length is reported as -1, so it is refused along with bodies over 8192
	  // bytes.
	  if(!statusRead&&(request.ContentLength64<0||request.ContentLength64>8192)){response.StatusCode=413;data=System.Text.Encoding.UTF8.GetBytes("Request too large");}
	  else
	  {
	  // The body is cloned before the document is disposed, so the background task keeps a usable
	  // copy. When the action changed the account, ranks and board caches are reset.
	  using var body=statusRead?JsonDocument.Parse("{}"):JsonDocument.Parse(request.InputStream);var captured=body.RootElement.Clone();handedOff=true;_=Task.Run(async()=>{try{var result=await accounts.Execute(action,captured);if(result.Changed){await ranks.Clear();await board.Invalidate();}
	   // After a successful reply with a string playerId, that player's legacy data is imported
	   // and the career is refreshed before answering. Saved scores are included only when
	   // includeSavedScores is the JSON value true.
	   using var replyDocument=JsonSerializer.SerializeToDocument(result.Body);var identity=replyDocument.RootElement;if(result.Code==200&&identity.TryGetProperty("playerId",out var playerElement)&&playerElement.ValueKind==JsonValueKind.String&&playerElement.GetString() is string signedInPlayer){bool includeSaved=identity.TryGetProperty("includeSavedScores",out var choice)&&choice.ValueKind==JsonValueKind.True;profiles.ImportLegacy(signedInPlayer,false,includeSaved);await RefreshCareer(signedInPlayer);}
	   response.StatusCode=result.Code;response.ContentType="application/json";var reply=JsonSerializer.SerializeToUtf8Bytes(result.Body);response.ContentLength64=reply.Length;await response.OutputStream.WriteAsync(reply);}catch(IOException){}catch(HttpListenerException){}finally{try{response.Close();}catch{}}});continue;
	  }
     }
	}
   else if(p=="/career-ranks"&&request.HttpMethod=="GET")
   {
	   handedOff=true;_=Task.Run(async()=>{try{response.ContentType="application/json";var reply=JsonSerializer.SerializeToUtf8Bytes(await ranks.Read());response.ContentLength64=reply.Length;await response.OutputStream.WriteAsync(reply);}catch(IOException){}catch(HttpListenerException){}finally{try{response.Close();}catch{}}});continue;
	}
	else if(p=="/shutdown"&&request.HttpMethod=="POST"&&request.Headers["X-Test-Token"]==token)
	{
    stop=true;response.ContentType="application/json";data=System.Text.Encoding.UTF8.GetBytes("{}");
	}
   else if(p=="/sync-status")
   {
	 response.ContentType="application/json";
	 data=JsonSerializer.SerializeToUtf8Bytes(new{status=sync.StatusFor(accounts.PlayerId,false)});
   }
   else if(p=="/controller"&&request.HttpMethod=="GET")
   {
	 int? slot=null;
	 var requestedSlot=request.QueryString["slot"];
	 // An unparsable slot, or one outside 0 to 3, throws, and the request loop answers 500 with
	 // the message. With no slot the reader gets null.
	 if(requestedSlot!=null){if(!int.TryParse(requestedSlot,out var parsed)||parsed<0||parsed>3)throw new ArgumentException("Controller slot must be 0–3");slot=parsed;}
	 response.ContentType="application/json";
	 data=JsonSerializer.SerializeToUtf8Bytes(native.Read(slot));
   }
   else if(p=="/career-board"&&request.HttpMethod=="GET")
   {
	 // The board difficulty defaults to Expert when the query has none.
	 var level=request.QueryString["difficulty"]??"Expert";
	 handedOff=true;_=Task.Run(async()=>{try{response.ContentType="application/json";var reply=JsonSerializer.SerializeToUtf8Bytes(await board.Read(level));response.ContentLength64=reply.Length;await response.OutputStream.WriteAsync(reply);}catch(IOException){}catch(HttpListenerException){}finally{try{response.Close();}catch{}}});continue;
	}
   else if(p=="/development-career"&&request.HttpMethod=="GET")
   {
	 // Replies at once with the stored career and starts a refresh in the background, so a later
	 // read may show newer data.
	 response.ContentType="application/json";data=JsonSerializer.SerializeToUtf8Bytes(CurrentProfile().career);if(accounts.PlayerId is string bestOwner)_=RefreshCareer(bestOwner);
   }
   else if(p=="/scores"&&request.HttpMethod=="GET")
   {
	 response.ContentType="application/json";var saved=CurrentProfile();data=JsonSerializer.SerializeToUtf8Bytes(new{career=saved.career,quickplay=saved.quickplay});
   }
   else if(p=="/profile"&&request.HttpMethod=="GET")
   {
	 response.ContentType="application/json";data=JsonSerializer.SerializeToUtf8Bytes(CurrentProfile());
   }
   else if(p=="/profile"&&request.HttpMethod=="POST"&&request.Headers["X-Test-Token"]==token&&accounts.VerifiedIdentity is {} verified)
   {
    response.ContentType="application/json";
    if(request.ContentLength64<0||request.ContentLength64>8192){response.StatusCode=413;data=System.Text.Encoding.UTF8.GetBytes("Profile request too large");}
    else
    {
    using var body=JsonDocument.Parse(request.InputStream);string owner=verified.PlayerId;
    // When "legacy" is true and the import is not approved, the reply is 409 and the story is left
    // unsaved. Otherwise the "story" array, which is required, is saved and the career refreshed.
    if(body.RootElement.TryGetProperty("legacy",out var importRequested)&&importRequested.ValueKind==JsonValueKind.True&&!profiles.ImportLegacy(owner,false,verified.IncludeSavedScores)){response.StatusCode=409;data=System.Text.Encoding.UTF8.GetBytes("Legacy progress import was not approved for this account");}
    else{var story=JsonSerializer.Deserialize<string[]>(body.RootElement.GetProperty("story"))??[];data=JsonSerializer.SerializeToUtf8Bytes(profiles.SaveStory(owner,false,story)); _=RefreshCareer(owner);}
    }
   }
   else if((p=="/score-save"||p=="/career-save")&&request.HttpMethod=="POST"&&request.Headers["X-Test-Token"]==token)
   {
	response.ContentType="application/json";
	if(runOwner==null||runOwner!=accounts.PlayerId){response.StatusCode=409;data=System.Text.Encoding.UTF8.GetBytes("Your account changed. Start a new run before saving.");}
	else if(p=="/career-save" && !careerRun || !PerformanceRecords.Eligible(bot, practice, engine.Failed, finished, engine.Complete, careerRun, quickPlay, engine.Stars)){response.StatusCode=409;data=System.Text.Encoding.UTF8.GetBytes("Run is not an eligible completed manual run");}
	else
	{
	var runSave=SaveRun();
	// /career-save replies with only the records part of the saved result, while /score-save
	// returns all of it.
	data=p=="/career-save" ? JsonSerializer.SerializeToUtf8Bytes(runSave.records) : JsonSerializer.SerializeToUtf8Bytes(runSave);
	}
   }
   else if(p=="/career-history")
   {
     // Replies with an empty JSON object when the legacy career file does not exist.
     response.ContentType="application/json";string file=Path.GetFullPath(Path.Combine(webRoot,"../data/legacy-career.json"));data=File.Exists(file)?File.ReadAllBytes(file):System.Text.Encoding.UTF8.GetBytes("{}");
   }
   else if(p=="/song")
   {
	 response.ContentType="application/json";
	 data=JsonSerializer.SerializeToUtf8Bytes(DescribeSong());
   }
   else if(p=="/select"&&request.HttpMethod=="POST"&&request.Headers["X-Test-Token"]==token)
   {
	using var body=JsonDocument.Parse(request.InputStream);
	// The value arrives in milliseconds and is stored in seconds, so 30 becomes 0.03. An absent
	// value means 0, and anything above 50 ms throws.
	double protection=body.RootElement.TryGetProperty("doubleStrumMs",out var protectionMs)?protectionMs.GetDouble()/1000:0;
	if(!double.IsFinite(protection)||protection<0||protection>.05)throw new ArgumentException("Double strum protection must be 0–50 ms");
	var id=body.RootElement.GetProperty("id").GetString()!;var chosenDifficulty=body.RootElement.GetProperty("difficulty").GetString()!;
	// Looks for the id in main, then in bonus and dlc when those arrays exist. First throws when
	// no entry matches.
	IEnumerable<JsonElement> all=catalog.RootElement.GetProperty("main").EnumerateArray();
	if(catalog.RootElement.TryGetProperty("bonus",out var bonus))all=all.Concat(bonus.EnumerateArray());
	if(catalog.RootElement.TryGetProperty("dlc",out var dlc))all=all.Concat(dlc.EnumerateArray());
	var item=all.First(e=>e.GetProperty("id").GetString()==id);var directory=Path.Combine(pack,item.GetProperty("path").GetString()!);
	var reloaded=ChartReader.Read(Path.Combine(directory,"notes.chart"));var selected=reloaded.Tracks[chosenDifficulty];
	// The finished or abandoned previous run is written out before its state is replaced.
	if(inputs.Count>0)WriteDiagnostics();
	// Switching songs clears practice mode and its window, and resets fullTrack so later practice
	// slices come from the new chart.
	doubleStrumProtection=protection;song=reloaded;track=selected;fullTrack=track;practice=false;practiceStart=0;practiceEnd=7200;difficulty=chosenDifficulty;songId=id;title=item.GetProperty("title").GetString()!;audio=Directory.GetFiles(directory,"song.*").First(p=>new[]{".mp3",".ogg",".wav"}.Contains(Path.GetExtension(p)));
	// Bot and career default to false when absent, and quick play is whatever career is not.
	// ResetRun must come after these flags because the engine's NoFail policy reads them.
	bot=body.RootElement.TryGetProperty("bot",out var botSelected)&&botSelected.GetBoolean();careerRun=body.RootElement.TryGetProperty("career",out var careerSelected)&&careerSelected.GetBoolean();quickPlay=!careerRun;ResetRun();token=Guid.NewGuid().ToString("N");data=JsonSerializer.SerializeToUtf8Bytes(DescribeSong());response.ContentType="application/json";
   }
   else if(p.StartsWith("/calibration/")&&request.HttpMethod=="POST"&&request.Headers["X-Test-Token"]==token)
   {using var body=JsonDocument.Parse(request.InputStream);var value=body.RootElement;response.ContentType="application/json";
    // Starting calibration replaces any earlier session. The other calibration routes must send
    // this session's id, or they get 409.
    if(p=="/calibration/start"){calibration=new();data=JsonSerializer.SerializeToUtf8Bytes(calibration.Describe());}
    else if(calibration==null||!value.TryGetProperty("session",out var session)||session.GetString()!=calibration.Id){response.StatusCode=409;data=System.Text.Encoding.UTF8.GetBytes("Calibration session changed; restart the test.");}
    else if(p=="/calibration/input"){var frame=JsonSerializer.Deserialize<InputFrame>(value,Program.Json)!;bool accepted=calibration.Input(frame);data=JsonSerializer.SerializeToUtf8Bytes(calibration.Snapshot(accepted));}
    else if(p=="/calibration/step"){var time=value.GetProperty("time").GetDouble();if(time>=calibration.Engine.Time)calibration.Engine.Advance(time);data=JsonSerializer.SerializeToUtf8Bytes(calibration.Snapshot(true));}
    else{response.StatusCode=404;data=[];}
   }
   else if(p=="/input"&&request.HttpMethod=="POST"&&request.Headers["X-Test-Token"]==token&&!bot)
   {
	using var body=JsonDocument.Parse(request.InputStream);
	var frame=JsonSerializer.Deserialize<InputFrame>(body.RootElement,Program.Json)!;
	// Frames are rejected in order of precedence: "finished" after the run ends, then "invalid"
	// for a non-finite time or one below -5, then "stale" for more than 0.5 s behind the engine,
	// then "future" for more than 5 s ahead.
	string? rejection=finished?"finished":!double.IsFinite(frame.SongSeconds)||frame.SongSeconds<-5?"invalid":frame.SongSeconds<engine.Time-.5?"stale":frame.SongSeconds>engine.Time+5?"future":null;
	bool accepted=rejection==null;
	// Frames later than the engine clock are applied directly. So are frames at exactly the clock
	// when the last recorded input is also at the clock. Other accepted frames lie up to 0.5 s in
	// the past; for those, recovery returns a replacement engine. With the engine at 10.0, a frame
	// at 9.7 is recovered and one at 9.4 is stale.
	if(accepted&&(frame.SongSeconds>engine.Time||(frame.SongSeconds==engine.Time&&inputs.Count>0&&inputs[^1].SongSeconds==engine.Time)))ApplyInput(frame);
	else if(accepted)engine=recovery.Recover(engine,inputs,frame);
	// The reply headers show whether the frame was accepted and why not, and the body always
	// carries the current state.
	response.Headers["X-Input-Accepted"]=accepted?"true":"false";
	if(rejection!=null)response.Headers["X-Input-Rejection"]=rejection;
	response.ContentType="application/json";
	data=DescribeState(body.RootElement);
   }
   else if(p=="/audio")
   {
	 response.ContentType=Path.GetExtension(audio)==".mp3"?"audio/mpeg":"audio/ogg"; data=File.ReadAllBytes(audio);
   }
   else if(p=="/step"&&request.HttpMethod=="POST")
   {
	// Without the current token the reply is 403 with an empty body.
	if(request.Headers["X-Test-Token"]!=token){response.StatusCode=403;data=[];}
	else
	{
	using var body=JsonDocument.Parse(request.InputStream);
	AdvanceTo(body.RootElement.GetProperty("time").GetDouble());
	// An "ended" flag marks the run finished, which makes later inputs come back as "finished",
	// and writes the final diagnostics.
	if(body.RootElement.TryGetProperty("ended",out var ended)&&ended.GetBoolean()){finished=true;WriteDiagnostics();}
	data=DescribeState(body.RootElement);response.ContentType="application/json";
	}
   }
   else if(p=="/practice"&&request.HttpMethod=="POST"&&request.Headers["X-Test-Token"]==token)
   {using var body=JsonDocument.Parse(request.InputStream);var start=body.RootElement.GetProperty("start").GetDouble();var end=body.RootElement.GetProperty("end").GetDouble();if(!double.IsFinite(start)||!double.IsFinite(end)||start<0||end<=start||end>7200)throw new ArgumentException("Invalid practice range");
	// Practice slices the full track to the window and switches off career mode. It also starts
	// the bot gestures and the engine clock one second before the window, clamped at 0, so a start
	// of 30 positions the engine at 29.
	practice=true;careerRun=false;practiceStart=start;practiceEnd=end;track=PracticeTrack.Slice(fullTrack,song.Timing,start,end);ResetRun();gesture=Math.Max(0,start-1);engine.Advance(gesture);token=Guid.NewGuid().ToString("N");data=JsonSerializer.SerializeToUtf8Bytes(DescribeSong());response.ContentType="application/json";
   }
   else if(p=="/restart"&&request.HttpMethod=="POST"&&request.Headers["X-Test-Token"]==token)
   {if(inputs.Count>0)WriteDiagnostics("previous-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmssfff")+"-"+Guid.NewGuid().ToString("N")[..8]);ResetRun();data=System.Text.Encoding.UTF8.GetBytes("{}");response.ContentType="application/json";}
   else {response.StatusCode=404;data=[];}
  // Every synchronous branch leaves its body in data, and the branch writes it here, with the
  // length set first.
  response.ContentLength64 = data.Length; response.OutputStream.Write(data);
  }catch(Exception ex){try{response.StatusCode=500;File.AppendAllText(Path.Combine(output,"errors.log"),ex+Environment.NewLine);byte[] b=System.Text.Encoding.UTF8.GetBytes(ex.Message);response.OutputStream.Write(b);}catch(IOException){}catch(HttpListenerException){}catch(ObjectDisposedException){}}finally{try{if(!handedOff)response.Close();}catch(HttpListenerException){}catch(ObjectDisposedException){}}
}
}
}
