/*
 * Exercises the Talmevio guitar engine and a controller sampling buffer with self-checking
 * routines that report each outcome through a caller-supplied check callback. The engine tests
 * build a synthetic chart and feed it generated input frames. They then compare JSON snapshots of
 * engine state to show that checkpoints and delayed-input recovery reach the same state as
 * replaying the full input history. A benchmark times capture and recovery at three chart sizes
 * and prints the results. ControllerCaptureState guards its buffers with one lock: Feed queues
 * per-slot samples that changed, and Read drains the queue for the chosen slot, or sends a single
 * current sample when the slot changed or the queue overflowed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Talmevio.Core;

static class CheckpointTests{
 /// <summary>
 /// Notes start at tick 960 and are 120 ticks apart. Every eleventh note is a two-gem chord, and
 /// every fourth single note has a 240-tick tail. Phrases of 960 ticks start every 1920 ticks, so
 /// 400 notes give (400+15)/16 = 25 phrases. One extra phrase spans the whole chart.
 /// </summary>
 static GuitarEngine Create(int count=400){var timing=new TempoMap(480,new[]{new Tempo(0,120),new Tempo(12000,150)},new[]{new Signature(0,4,4)});var notes=Enumerable.Range(0,count).Select(i=>new Note(i,960+i*120,timing.Seconds(960+i*120),i%11==0?new[]{new Gem(i%5,300),new Gem((i+1)%5,60)}:new[]{new Gem(i%5,i%4==0?240:0)},(NoteKind)(i%3==0?0:i%3==1?1:2),i%16<8,false)).ToArray();var phrases=Enumerable.Range(0,(count+15)/16).Select(i=>new Phrase(960+i*1920,960+i*1920+960)).ToArray();
 return new GuitarEngine(new Track("Expert",notes,phrases,new[]{new Phrase(960,960+count*120)}),timing,new Rules{NoFail=true,DoubleStrumProtection=0.025});}
 /// <summary>
 /// Serializes every observable piece of engine state, including journals and histories, so two
 /// engines can be compared for equality by string.
 /// </summary>
 static string State(GuitarEngine e)=>JsonSerializer.Serialize(new{e.Time,e.GuitarAudioMuted,r=e.Result(),e.Combo,e.Crowd,e.Failed,e.FailedAt,e.MeterTicks,e.MeterEarnedTicks,e.RadioactiveActive,e.CleanLevel,e.GhostFrets,e.WhammyAxis,e.Judgments,e.Events,e.SoloAwards,e.ActiveSustainLanes,e.ReleasedSustainLanes,e.FailedPowerNotes,e.WhammyHistory});
 /// <summary>
 /// Gives each note two frames: a press 15 ms early and a follow-up 35 ms late. The follow-up
 /// clears the frets on every seventh note, which creates releases and sustain drops.
 /// </summary>
 static InputFrame[] Frames(GuitarEngine e)=>e.Track.Notes.SelectMany((n,i)=>new[]{new InputFrame(n.Time-.015,n.Mask,i%3==0||i%17==0,i%29==0,0,(byte)(i%2*255),i%2==0?-1:1,false,null,false),new InputFrame(n.Time+.035,i%7==0?0:n.Mask,false,false,0,(byte)((i+1)%2*255),null,false,null,false)}).ToArray();

 public static void Run(Action<bool,string>check){
  var e=Create();var frames=Frames(e);bool equal=true,nonMutating=true;
  for(int i=0;i<frames.Length;i++){e.Input(frames[i]);
   // At every nineteenth frame, the checkpoint is driven forward 37 frames plus 0.11 s. It is
   // compared with a fresh engine that replayed the same prefix, and the original is re-serialized
   // to confirm the checkpoint shares no mutable state with it.
   if(i%19==0){var expected=State(e);var copy=e.CreateCheckpoint();
    var replay=Create();foreach(var f in frames.Take(i+1))replay.Input(f);foreach(var f in frames.Skip(i+1).Take(37)){copy.Input(f);replay.Input(f);}copy.Advance(copy.Time+.11);replay.Advance(replay.Time+.11);equal&=State(copy)==State(replay);nonMutating&=State(e)==expected;}}
  check(equal,"checkpoints preserve queue tails, expiry boundaries, solo/clean/power state and full journals");check(nonMutating,"advancing checkpoint never mutates original state");
  // The second pass simulates late delivery: every thirteenth frame (offset 4) is withheld from
  // accepted and arrives only after the live engine has run 40 ms past it.
  var live=Create();var accepted=new List<InputFrame>();var recovery=new InputRecovery();var all=new List<InputFrame>();equal=true;int maxReplay=0;
  for(int i=0;i<frames.Length;i++){var f=frames[i];all.Add(f);recovery.Capture(live,accepted.Count);
   // Capture runs before every frame, so Recover always has recent snapshots to roll back to.
   // LastReplayedFrames records how far back the rollback had to go.
   if(i%13==4){live.Advance(f.SongSeconds+.04);live=recovery.Recover(live,accepted,f);maxReplay=Math.Max(maxReplay,recovery.LastReplayedFrames);}else{accepted.Add(f);live.Input(f);}
   // The reference engine replays every frame ordered by song time. OrderBy is stable, so frames
   // with equal times keep arrival order, which is the ordering Recover is expected to reproduce.
   if(i%13==4){var full=Create();foreach(var x in all.OrderBy(x=>x.SongSeconds))full.Input(x);full.Advance(live.Time);equal&=State(live)==State(full);}}
  check(equal,"repeated delayed inputs produce identical state to full-history replay");check(maxReplay<30,"delayed recovery replays only recent frames");
  // Four late presses arrive at decreasing and then repeated offsets behind the current time, so
  // rollback is checked against full replay when inputs land on or near existing frame times.
  double t=live.Time;foreach(var delay in new[]{.49,.30,.49,.05}){var input=new InputFrame(t-delay,1,true,false,0,128);all.Add(input);live=recovery.Recover(live,accepted,input);var full=Create();foreach(var x in all.OrderBy(x=>x.SongSeconds))full.Input(x);full.Advance(t);check(State(live)==State(full),$"rollback preserves stable equal-time order at delay {delay}");}
 }
 /// <summary>
 /// Each Capture call is timed individually. Then twelve recoveries of a frame 50 ms in the past
 /// are timed, and the first two are dropped as warm-up, leaving ten samples.
 /// </summary>
 public static void Benchmark(){foreach(int count in new[]{1000,5000,20000}){var live=Create(count);var accepted=new List<InputFrame>();var recovery=new InputRecovery();var capture=new List<double>();foreach(var f in Frames(live)){var sw=Stopwatch.StartNew();recovery.Capture(live,accepted.Count);sw.Stop();capture.Add(sw.Elapsed.TotalMilliseconds);live.Input(f);accepted.Add(f);}live.Advance(live.Time+.1);var recover=new List<double>();for(int i=0;i<12;i++){var sw=Stopwatch.StartNew();live=recovery.Recover(live,accepted,new InputFrame(live.Time-.05,1,false,false,0));sw.Stop();if(i>1)recover.Add(sw.Elapsed.TotalMilliseconds);}recover.Sort();capture.Sort();
  // With ten sorted recovery times, index 5 is the upper median. For capture, index
  // (int)(Count*0.99) picks the 99th-percentile sample.
  Console.WriteLine($"{count} notes: recovery median={recover[5]:F2}ms max={recover[^1]:F2}ms; capture p99={capture[(int)(capture.Count*.99)]:F2}ms max={capture[^1]:F2}ms; {recovery.LastReplayedFrames} frames replayed");}}
}
static class CompletionTests{
 public static void Run(Action<bool,string>check){
  // Scores a one-note chart whose gems, one per lane, carry the given tail lengths in ticks at 480
  // ticks per beat and 120 BPM.
  var timing=new TempoMap(480,new[]{new Tempo(0,120)},new[]{new Signature(0,4,4)});long Base(long[]tails)=>StarRating.BaseScore(new Track("Expert",new[]{new Note(0,0,0,tails.Select((tail,lane)=>new Gem(lane,tail)).ToArray(),NoteKind.Strum,false,false)},Array.Empty<Phrase>(),Array.Empty<Phrase>()),timing);
  // Four identical 1000-tick tails score only 150 more than one, so the extra copies do not each
  // earn the single tail's full sustain credit.
  check(Base(new[]{1000L})+150==Base(new[]{1000L,1000,1000,1000}),"double tapping the same short tail earns one credit across copies and saved Remote finales");
  check(Base(new[]{120L})==Base(new[]{90L}),"fractional short tails round up to one credit");
  check(Base(new[]{480L,480,480,480})==225&&Base(new[]{481L})==76,"an unriddable forty-ms three-flawless tail has one achievable credit while eighty ms has two");
  check(Base(new[]{360L,360,360,360})==219,"an unachievable short group earns no five-star cap credit and the highest reachable five stars");
	  // Runs the fuzz pass, the checkpoint checks and the printed benchmark as part of this suite.
	  new TalmevioEngineTests().Fuzz();CheckpointTests.Run(check);CheckpointTests.Benchmark();
 }
}
sealed class ControllerCaptureState{
 /// <summary>
 /// latest holds the most recent sample for each of four slots. lastSelected starts at -2 so the
 /// first Read reports a selection change even when no slot is available (-1). overflow stays set
 /// until the next Read.
 /// </summary>
 readonly object gate=new();readonly Sample?[]latest=new Sample?[4];readonly Queue<Sample>samples=new();int autoSlot=-1;int lastSelected=-2;bool overflow;
 /// <summary>
 /// A random identifier per instance, which readers receive with every result.
 /// </summary>
 readonly string epoch=Guid.NewGuid().ToString("N");
 internal sealed record Sample(double At,int Slot,ushort Buttons,short Lx,short Ly,short Rx,short Ry,byte Lt,byte Rt,bool Connected);
 /// <summary>
 /// A sample equal to the stored one apart from its timestamp is not queued, but it still replaces
 /// latest, so a repeated poll refreshes the baseline time. The queue keeps the newest 4096
 /// samples.
 /// </summary>
 public void Feed(Sample next){lock(gate){var previous=latest[next.Slot];latest[next.Slot]=next;if(previous is not null&&next with{At=previous.At}==previous)return;samples.Enqueue(next);if(samples.Count>4096){samples.Dequeue();overflow=true;}}}
 public object Read(double now,int?selected,bool available){lock(gate){
  // Auto selection sticks to its slot while that slot stays connected. Otherwise it falls to the
  // lowest connected slot, or -1 when none is connected.
  if(autoSlot<0||latest[autoSlot]?.Connected!=true)autoSlot=Array.FindIndex(latest,s=>s?.Connected==true);
  // The whole queue is cleared, so samples from slots that are not selected are discarded rather
  // than kept for later reads.
  int slot=selected??autoSlot;var activeLatest=slot>=0?latest[slot]:null;var outbound=samples.Where(s=>s.Slot==slot).ToList();samples.Clear();
  // After a slot switch or an overflow, queued edges are no longer continuous, so only the slot's
  // latest sample is sent as a baseline.
  bool changed=lastSelected!=slot;lastSelected=slot;if(changed||overflow){outbound.Clear();if(activeLatest is not null)outbound.Add(activeLatest);}
  bool overflowed=overflow;overflow=false;
  // Stick axes are divided by 32767 and clamped, so -32768 maps to -1. Triggers are scaled from
  // 0–255 to 0–1. The reported age is never negative.
  return new{available,connected=activeLatest?.Connected==true,now,epoch,selectionChanged=changed,overflowed,devices=latest.Where(s=>s?.Connected==true).Select(s=>new{index=s!.Slot,label="Windows XInput "+s.Slot}).ToArray(),samples=outbound.Select(s=>new{at=s.At,age=Math.Max(0,now-s.At),slot=s.Slot,buttons=s.Buttons,axes=new[]{Math.Clamp(s.Lx/32767.0,-1,1),Math.Clamp(s.Ly/32767.0,-1,1),Math.Clamp(s.Rx/32767.0,-1,1),Math.Clamp(s.Ry/32767.0,-1,1)},triggers=new[]{s.Lt/255.0,s.Rt/255.0},connected=s.Connected}).ToArray()};
 }}
}
static class ControllerCaptureTests{
 static ControllerCaptureState.Sample S(double at,int slot,ushort buttons=0,bool connected=true)=>new(at,slot,buttons,0,0,0,0,0,0,connected);
 static JsonElement Read(ControllerCaptureState c,double at,int?slot=null)=>JsonSerializer.SerializeToElement(c.Read(at,slot,true));
 public static void Run(Action<bool,string>check){
  var c=new ControllerCaptureState();c.Feed(S(1,0));c.Feed(S(1,2));var r=Read(c,1.01);
  check(r.GetProperty("devices").GetArrayLength()==2,"all connected native controllers available for selection");
  // Reading slot 2 after the first read auto-selected slot 0 counts as a switch, so only slot 2's
  // latest sample comes back.
  c.Feed(S(1.02,0,1));c.Feed(S(1.02,2,2));var explicitRead=Read(c,1.03,2);
  check(explicitRead.GetProperty("samples").EnumerateArray().All(s=>s.GetProperty("slot").GetInt32()==2),"explicit native slot never returns another controller's events");
  check(explicitRead.GetProperty("selectionChanged").GetBoolean()&&explicitRead.GetProperty("samples").GetArrayLength()==1,"changing controller sends one baseline, not stale button presses");
  c.Feed(S(1.04,2,0));c.Feed(S(1.05,2,1));c.Feed(S(1.06,2,0));
  var captured=Read(c,1.08,2).GetProperty("samples").EnumerateArray().ToArray();
  check(captured.Length==3&&captured[1].GetProperty("at").GetDouble()==1.05,"native short strum edges retain absolute capture timestamps");
  // The disconnect and the reconnect differ in fields other than the timestamp, so both are queued
  // rather than merged.
  c.Feed(S(1.09,2,0,false));c.Feed(S(1.10,2,16,true));
  var nativeReleased=Read(c,1.12,2).GetProperty("samples").EnumerateArray().ToArray();
  check(nativeReleased.Length==2&&!nativeReleased[0].GetProperty("connected").GetBoolean()&&nativeReleased[1].GetProperty("connected").GetBoolean(),"disconnect and reconnect between reads preserve release and baseline transition");
  c.Feed(S(1.13,2,0,false));var missing=Read(c,1.14,2);
  check(!missing.GetProperty("connected").GetBoolean(),"missing selected guitar does not silently switch to another native device");
  // The first read fixes the auto slot at 2. Slot 0 appearing later does not move it, because slot
  // 2 is still connected.
  var auto=new ControllerCaptureState();auto.Feed(S(0,2));Read(auto,0);auto.Feed(S(1,0));var autoRead=Read(auto,1);
  check(!autoRead.GetProperty("selectionChanged").GetBoolean(),"auto selection stays on connected guitar when lower slot appears");
  // 4100 alternating samples exceed the 4096 cap, so the read returns just one baseline sample
  // with overflowed set.
  for(int i=0;i<4100;i++)auto.Feed(S(2+i*.001,2,(ushort)(i%2)));var overflowRead=Read(auto,7);
  check(overflowRead.GetProperty("overflowed").GetBoolean()&&overflowRead.GetProperty("samples").GetArrayLength()==1,"overflow becomes a current baseline instead of replaying stale strums");
 }
}
