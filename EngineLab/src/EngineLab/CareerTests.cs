/*
 * Three pieces share one career workflow. A self-check exercises DevelopmentCareer's best-score
 * persistence in a throwaway temp directory. CareerRanks fetches the signed-in player's rank
 * summary from the career web service and caches it for a minute. CareerSync uploads the player's
 * eligible local profile, merges the returned cloud copy back, then submits qualifying main-level
 * bests. Both network classes read a JSON config (by default LeaderboardAccount.ConfigPath) that
 * must hold websiteAccount true and a token, and each runs one operation at a time behind a
 * single-slot semaphore.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// The temp directory has a unique name and is deleted in finally even when a check throws. The
/// checks require that a lower or equal replay leaves the file byte-identical, that
/// "Expert:main-01" and "Hard:main-01" are kept apart across a reload, that a higher score replaces
/// score and stars together, and that a .bak remains with no .tmp left behind.
/// </summary>
static class CareerProgressTests{public static void Run(Action<bool,string> check){string root=Path.Combine(Path.GetTempPath(),"talmevio-career-check-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(root);try{string path=Path.Combine(root,"career.json");var store=new DevelopmentCareer(path,"talmevio-independent-dev-3");check(store.Read().Count==0,"new Career begins with no clears");store.Save("main-01","Expert",123456L,5);var first=File.ReadAllText(path);store.Save("main-01","Expert",100000L,4);check(File.ReadAllText(path)==first,"lower replay preserves best Career score and timestamp");store.Save("main-01","Expert",123456L,5);check(File.ReadAllText(path)==first,"equal replay does not rewrite Career history");store.Save("main-01","Hard",90000L,5);var reloaded=new DevelopmentCareer(path,"talmevio-independent-dev-3").Read();check(reloaded["Expert:main-01"].score==123456L && reloaded["Hard:main-01"].score==90000L,"Hard and Expert save independently across reload");store.Save("main-01","Expert",150000L,6);var better=store.Read();check(better["Expert:main-01"].score==150000L && better["Expert:main-01"].stars==6,"better replay replaces score and its matching star rating");check(better["Hard:main-01"].score==90000L,"Expert improvement preserves Hard progress");check(File.Exists(path+".bak") && !Directory.EnumerateFiles(root,"*.tmp").Any(),"Career commit retains backup and no incomplete temporary save");}finally{Directory.Delete(root,true);}}}
sealed class CareerRanks{
/// <summary>
/// An 8-second timeout surfaces as TaskCanceledException, which Read turns into an offline result.
/// </summary>
private readonly HttpClient client=new(){Timeout=TimeSpan.FromSeconds(8)};
private readonly SemaphoreSlim gate=new(1,1);
/// <summary>
/// cached holds the last online result, while lastResponse is whatever Read last returned, online
/// or offline.
/// </summary>
private object? cached,lastResponse;
private DateTime refreshed=DateTime.MinValue;
/// <summary>
/// Moving refreshed back to MinValue makes the next Read refetch without taking the gate or
/// dropping the old objects.
/// </summary>
public void Invalidate()=>refreshed=DateTime.MinValue;
/// <summary>
/// After Clear, an offline fallback carries ranks as null because the last online result is gone.
/// </summary>
public async Task Clear(){await gate.WaitAsync();try{cached=null;lastResponse=null;refreshed=DateTime.MinValue;}finally{gate.Release();}}
public async Task<object> Read(){await gate.WaitAsync();try{
// A response is reused for 60 seconds after refreshed, for example a call 45 seconds after the
// last fetch gets the same object.
if(lastResponse!=null && DateTime.UtcNow-refreshed<TimeSpan.FromSeconds(60))return lastResponse;
// Set before fetching so an offline result is also held for 60 seconds; unconfigured results never
// set lastResponse and are rechecked on every call.
refreshed=DateTime.UtcNow;
var configPath=LeaderboardAccount.ConfigPath;
if(!File.Exists(configPath))return new{status="unconfigured"};
try{
var text=await File.ReadAllTextAsync(configPath);using var settingsDoc=JsonDocument.Parse(text);var root=settingsDoc.RootElement;
// Only the JSON literal true counts, so a string "true" leaves the account unconfigured.
if(!root.TryGetProperty("websiteAccount",out var websiteAccount)||websiteAccount.ValueKind!=JsonValueKind.True)return new{status="unconfigured"};
// Trimming then re-adding one slash makes the relative path nest under the base, so
// ".../talmevio-career-api" becomes ".../talmevio-career-api/v1/me" rather than replacing the last
// segment.
var endpoint=new Uri((Environment.GetEnvironmentVariable("TALMEVIO_CAREER_API") ?? "https://career-service.example/talmevio-career-api/").TrimEnd('/')+"/");if(endpoint.Scheme!="https" || !string.IsNullOrEmpty(endpoint.UserInfo))return new{status="invalid-configuration"};
// A missing token throws KeyNotFoundException, which the filter below reports as offline.
using var request=new HttpRequestMessage(HttpMethod.Get,new Uri(endpoint,"v1/me"));request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",root.GetProperty("token").GetString());
using var response=await client.SendAsync(request);response.EnsureSuccessStatusCode();using var data=JsonDocument.Parse(await response.Content.ReadAsStringAsync());
// Clone keeps the difficulty element usable after data is disposed at the end of the try block.
cached=new{status="online",username=data.RootElement.TryGetProperty("username",out var name)?name.GetString():null,season=data.RootElement.GetProperty("season").GetString(),checkedAt=DateTime.UtcNow,categories=data.RootElement.GetProperty("difficulty").Clone()};
// Restamped after success so the 60-second window counts from when the response arrived.
refreshed=DateTime.UtcNow;return lastResponse=cached;
}catch(Exception ex) when(ex is HttpRequestException or TaskCanceledException or JsonException or IOException or KeyNotFoundException or FormatException or InvalidOperationException){return lastResponse=new{status="offline",ranks=cached};}
}finally{gate.Release();}}}
sealed class CareerSync{
private readonly HttpClient client;
private readonly string configPath;
private readonly SemaphoreSlim gate=new(1,1);
private readonly System.Collections.Concurrent.ConcurrentDictionary<string,string> states=new();
/// <summary>
/// Redirects are off for the default handler, and tests can inject a handler and a config path.
/// </summary>
internal CareerSync(HttpMessageHandler? handler=null,string? path=null){client=new HttpClient(handler??new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromSeconds(12)};configPath=path??LeaderboardAccount.ConfigPath;}
/// <summary>
/// Status keys are "owner:touch" or "owner:guitar", and a pair that never synced reports "idle".
/// </summary>
public string StatusFor(string? owner,bool touch)=>owner==null?"talvilia-sign-in-required":states.GetValueOrDefault(owner+":"+(touch?"touch":"guitar"),"idle");
public async Task SyncProfile(NativeProfiles profiles,string? owner,string pack,bool touch){
// If a sync is already running, this call returns at once without touching any status.
if(!await gate.WaitAsync(0))return;
string? state=null;
try{
state=owner+":"+(touch?"touch":"guitar");states[state]="syncing";
if(!File.Exists(configPath)){states[state]="talvilia-sign-in-required";return;}
JsonDocument? settingsDocument=null;JsonDocument? catalogDocument=null;
try{
var settingsJson=await File.ReadAllTextAsync(configPath);settingsDocument=JsonDocument.Parse(settingsJson);var settings=settingsDocument.RootElement;
// Any missing field, a different playerId, or a season other than the guitar season leaves the
// pair needing sign-in, whether or not the mode is touch.
if(!settings.TryGetProperty("playerId",out var configuredOwner)||configuredOwner.GetString()!=owner ||
!settings.TryGetProperty("websiteAccount",out var websiteAccount)||websiteAccount.ValueKind!=JsonValueKind.True ||
!settings.TryGetProperty("token",out var token)||string.IsNullOrWhiteSpace(token.GetString()) ||
!settings.TryGetProperty("season",out var season)||season.GetString()!="talmevio-independent-v1"){
	states[state]="talvilia-sign-in-required";return;}
var accessToken=token.GetString()!;
// mode is also the season the server must echo back before its profile is accepted.
var mode=touch?"talmevio-touch-v3":"talmevio-independent-v1";
var endpoint=new Uri((Environment.GetEnvironmentVariable("TALMEVIO_CAREER_API") ?? "https://career-service.example/talmevio-career-api").TrimEnd('/')+"/");
var known=new Dictionary<string,string>();
catalogDocument=JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(pack,"catalog.json")));
// Each level id maps to its checksum, or "" when there is none. Absent collections are skipped,
// and a repeated id keeps the last checksum read.
foreach(var collection in new[]{"main","bonus","dlc"})if(catalogDocument.RootElement.TryGetProperty(collection,out var levels))foreach(var item in levels.EnumerateArray())known[item.GetProperty("id").GetString()!]=item.TryGetProperty("checksum",out var digest)?digest.GetString()??"":"";
// Keeps only keys shaped "difficulty:id" whose id is in the catalog and whose rules match this
// mode, so "Expert:main-01" passes but "main-01" or "a:b:c" is dropped.
Dictionary<string,DevelopmentCareer.Best> Eligible(Dictionary<string,DevelopmentCareer.Best> scores)=>scores.Where(item=>{var parts=item.Key.Split(':');return parts.Length==2 && known.ContainsKey(parts[1]) && item.Value.rules==NativeProfiles.Rules(touch);}).ToDictionary(item=>item.Key,item=>item.Value);
var profile=profiles.Read(owner!,touch);
// Story progress is sent without filtering.
var privateProfile=new NativeProfiles.Profile(Eligible(profile.career),Eligible(profile.quickplay),profile.story);
using(var request=new HttpRequestMessage(HttpMethod.Post,new Uri(endpoint,"v1/profile?mode="+(touch?"touch-v3":"guitar")))){
request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",accessToken);
request.Content=new StringContent(JsonSerializer.Serialize(new{mode,legacyRules=touch?"four-lane-v3":null,profile=privateProfile }),System.Text.Encoding.UTF8,"application/json");
using var response=await client.SendAsync(request);response.EnsureSuccessStatusCode();
using var remoteDocument=JsonDocument.Parse(await response.Content.ReadAsStringAsync());var remote=remoteDocument.RootElement;
if(remote.GetProperty("playerId").GetString()!=owner || remote.GetProperty("season").GetString()!=mode)throw new InvalidDataException("Cloud save owner or play mode did not match");
var remoteProfile=JsonSerializer.Deserialize<NativeProfiles.Profile>(remote.GetProperty("profile").GetRawText())??throw new InvalidDataException("Cloud save was empty");
// Later steps use the merged result, not the profile that was uploaded.
var merged=profiles.Merge(owner!,touch,remoteProfile);
// Unlike the loop above, this requires a "main" array; if it is missing, the sync ends as
// offline-pending.
var main=catalogDocument.RootElement.GetProperty("main").EnumerateArray().Select(entry=>entry.GetProperty("id").GetString()!).ToHashSet();
var submissions=new List<object>();
// Only main levels with a non-empty checksum are submitted, and each entry carries that checksum.
foreach(var(key,best)in Eligible(merged.career)){if(!main.Contains(key.Split(':')[1]) || string.IsNullOrEmpty(known[key.Split(':')[1]]))continue;submissions.Add(new{id=key.Split(':')[1],difficulty=key.Split(':')[0],score=best.score,stars=best.stars,completedUtc=best.savedUtc,checksum=known[key.Split(':')[1]]});}
// When nothing qualifies the second request is skipped and the pair still ends as synced.
if(submissions.Count>0)
using(var syncRequest=new HttpRequestMessage(HttpMethod.Post,new Uri(endpoint,"v1/sync"+(touch ? "?mode=touch-v3":"")))){
    syncRequest.Headers.Authorization=new AuthenticationHeaderValue("Bearer",accessToken);
    syncRequest.Content=new StringContent(JsonSerializer.Serialize(new{mode,legacyRules=touch?"four-lane-v3":null,entries=submissions}),System.Text.Encoding.UTF8,"application/json");
    using var syncResponse=await client.SendAsync(syncRequest);syncResponse.EnsureSuccessStatusCode();
}
// Reached only after the upload, the ownership check, the merge and any submission all succeed;
// any listed failure leaves "offline-pending" instead.
states[state]="synced";
}
}catch(Exception ex) when(ex is HttpRequestException or TaskCanceledException or IOException or InvalidDataException or JsonException or InvalidOperationException or KeyNotFoundException or FormatException or UnauthorizedAccessException){states[state]="offline-pending";}
finally{catalogDocument?.Dispose();settingsDocument?.Dispose();}
}finally{gate.Release();}
}
}
