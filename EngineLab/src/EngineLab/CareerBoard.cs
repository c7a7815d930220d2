using System.Net.Http.Headers;
using System.Text.Json;

/// <summary>The online leaderboard of one difficulty, read like CareerRanks and kept for a minute.</summary>
sealed class CareerBoard{
private readonly HttpClient client=new(){Timeout=TimeSpan.FromSeconds(8)};
/// <summary>
/// One gate serialises all reads, so at most one request runs at a time across all difficulties.
/// </summary>
private readonly SemaphoreSlim gate=new(1,1);
/// <summary>
/// Answers are cached per difficulty for 60 s, including offline answers. online keeps the last
/// successful board per difficulty.
/// </summary>
private readonly Dictionary<string,(DateTime At,object Board)> answers=new();
private readonly Dictionary<string,object> online=new();
/// <summary>
/// Only the cache is cleared. The last online board stays available as the offline fallback.
/// </summary>
public async Task Invalidate(){await gate.WaitAsync();try{answers.Clear();}finally{gate.Release();}}
public async Task<object> Read(string difficulty){await gate.WaitAsync();try{
if(answers.TryGetValue(difficulty,out var kept) && DateTime.UtcNow-kept.At<TimeSpan.FromSeconds(60))return kept.Board;
// Unconfigured results return before being cached, so the account file is checked again on every
// call.
if(!File.Exists(LeaderboardAccount.ConfigPath))return new{status="unconfigured"};
object board;
try{
using var settingsDoc=JsonDocument.Parse(await File.ReadAllTextAsync(LeaderboardAccount.ConfigPath));var root=settingsDoc.RootElement;
if(!root.TryGetProperty("websiteAccount",out var websiteAccount)||websiteAccount.ValueKind!=JsonValueKind.True)return new{status="unconfigured"};
// The trailing slash makes the relative "v1/board" append to the base path instead of replacing
// its last segment. Non-https endpoints and endpoints carrying user info are refused.
var endpoint=new Uri((Environment.GetEnvironmentVariable("TALMEVIO_CAREER_API") ?? "https://career-service.example/talmevio-career-api/").TrimEnd('/')+"/");if(endpoint.Scheme!="https" || !string.IsNullOrEmpty(endpoint.UserInfo))return new{status="invalid-configuration"};
using var request=new HttpRequestMessage(HttpMethod.Get,new Uri(endpoint,"v1/board?difficulty="+Uri.EscapeDataString(difficulty)));request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",root.GetProperty("token").GetString());
using var response=await client.SendAsync(request);response.EnsureSuccessStatusCode();using var data=JsonDocument.Parse(await response.Content.ReadAsStringAsync());
board=online[difficulty]=new{status="online",difficulty,checkedAt=DateTime.UtcNow,entries=data.RootElement.GetProperty("entries").Clone()};
}catch(Exception ex) when(ex is HttpRequestException or TaskCanceledException or JsonException or IOException or KeyNotFoundException or FormatException or InvalidOperationException){board=new{status="offline",board=online.GetValueOrDefault(difficulty)};}
answers[difficulty]=(DateTime.UtcNow,board);return board;
}finally{gate.Release();}}}
