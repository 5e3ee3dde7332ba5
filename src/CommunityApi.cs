/*
 * Talks to the community clip server through Unity coroutines: Pick and PickRound ask for signed
 * clip selections, Download fetches a chosen clip to disk, and Upload, Vote and VersionCheck cover
 * the remaining calls. Every request goes through Send, which applies the timeout, the
 * response-size cap and the caller's active check. Send also keeps the shared throttle state. A
 * 429 or 503 reply sets cooldown, and until it passes, Ready is false and every call gives up at
 * once. Selection calls are further spaced by nextSelection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace FoundFootage;

internal sealed class CommunityApi(Uri origin)
{
    private readonly Uri origin = origin;
    /// <summary>
    /// Both values are absolute times on the realtimeSinceStartup clock. cooldown blocks all
    /// requests until then, and nextSelection blocks only Pick and PickRound.
    /// </summary>
    private double cooldown, nextSelection;
    /// <summary>
    /// Counts consecutive 429 replies, and it goes back to zero on the next successful request.
    /// </summary>
    private int throttles;
    internal bool Ready => Time.realtimeSinceStartupAsDouble >= cooldown;
    /// <summary>
    /// Seconds until a selection may be tried, taken from the later of the two deadlines and
    /// clamped at zero.
    /// </summary>
    internal double SelectionDelay => Math.Max(0, Math.Max(cooldown, nextSelection) - Time.realtimeSinceStartupAsDouble);

    /// <summary>
    /// The path starts with a slash, so it replaces any path on origin rather than being appended
    /// to it.
    /// </summary>
    private string Route(string path) => new Uri(origin, $"{path}?local=0.4.4").AbsoluteUri;
    private IEnumerator Send(UnityWebRequest request, int timeout, int limit, Func<bool> active = null)
    {
        request.timeout = timeout; request.redirectLimit = 0;
        // During a cooldown the request is never sent, so no caller sees a successful result.
        if (!Ready || active?.Invoke() == false) yield break;
        var sending = request.SendWebRequest();
        // Polls once per frame and aborts as soon as the body passes limit bytes or the caller
        // stops being active.
        while (!sending.isDone) { if (request.downloadedBytes > (ulong)limit || active?.Invoke() == false) { request.Abort(); break; } yield return null; }
        if (request.responseCode is 429 or 503)
        {
            // A 429 backs off exponentially: 30, 60, 120 and so on up to 960 seconds after six or
            // more in a row. A 503 always uses 10 seconds. That value is passed with the
            // Retry-After header to Protocol.RetrySeconds.
            var delay = request.responseCode == 429 ? 30 << Math.Min(throttles++, 5) : 10;
            cooldown = Time.realtimeSinceStartupAsDouble + Protocol.RetrySeconds(request.GetResponseHeader("Retry-After"), delay, DateTimeOffset.UtcNow);
        }
        else if (request.result == UnityWebRequest.Result.Success) throttles = 0;
    }
    private static bool ValidWebm(string file)
    {
        try
        {
            using var stream = File.OpenRead(file);
            // Accepts files over 4 bytes and up to 32 MiB whose first four bytes match the fixed
            // signature. Open or read failures count as invalid.
            return stream.Length is > 4 and <= 33554432 && stream.ReadByte() == 0x1A && stream.ReadByte() == 0x45 && stream.ReadByte() == 0xDF && stream.ReadByte() == 0xA3;
        }
        catch (IOException) { return false; }
    }

    internal IEnumerator Download(SelectionResponse choice, string destination, Action<bool> done, Func<bool> active)
    {
        // The id must be a hyphenated GUID, and the URL must pass Protocol.AllowedMedia for it,
        // before anything is fetched.
        if (!Guid.TryParseExact(choice.videoId, "D", out var id) || !Protocol.AllowedMedia(origin, id, choice.url)) { done(false); yield break; }
        using UnityWebRequest request = new(choice.url, "GET") { downloadHandler = new DownloadHandlerFile(destination) { removeFileOnAbort = true } };
        yield return Send(request, 30, 33554432, active);
        // Active is checked again because the caller may have stopped while the download ran.
        done(active() && request.result == UnityWebRequest.Result.Success && request.downloadedBytes <= 33554432 && ValidWebm(destination));
    }

    internal IEnumerator Pick(SelectionRequest input, Action<SelectionResponse> done, Func<bool> active)
    {
        if (!Ready || Time.realtimeSinceStartupAsDouble < nextSelection) { done(null); yield break; }
        // The 8-second spacing is set before sending, so it holds even when this request fails.
        nextSelection = Time.realtimeSinceStartupAsDouble + 8;
        using var post = UnityWebRequest.Post(Route("/v3/video/signed"), JsonUtility.ToJson(input), "application/json");
        yield return Send(post, 12, 262144, active);
        SelectionResponse result = null;
        // Only a body starting with a brace is parsed. A JSON error from JsonUtility is swallowed,
        // and the result stays null.
        if (active() && post.result == UnityWebRequest.Result.Success && post.downloadedBytes <= 262144 && post.downloadHandler.text.TrimStart().StartsWith("{", StringComparison.Ordinal))
            try { var selected = JsonUtility.FromJson<SelectionResponse>(post.downloadHandler.text); if (selected != null && Guid.TryParseExact(selected.videoId, "D", out var id) && Protocol.AllowedMedia(origin, id, selected.url)) result = selected; } catch (ArgumentException) { }
        done(result);
    }

    internal IEnumerator PickRound(SelectionRequest input, int count, IEnumerable<Guid> exclude, Action<IReadOnlyList<SelectionResponse>> done, Func<bool> active)
    {
        if (count <= 1)
        {
            yield return Pick(input, result => done(result == null ? Array.Empty<SelectionResponse>() : new[] { result }), active);
            yield break;
        }
        // Unlike Pick, the spacing is set only after a usable batch arrives. A failed batch falls
        // back to a single Pick, which is still allowed to run.
        if (!Ready || Time.realtimeSinceStartupAsDouble < nextSelection) { done(Array.Empty<SelectionResponse>()); yield break; }
        string[] excluded = exclude.Select(item => item.ToString("D")).Distinct().ToArray();
        using var post = UnityWebRequest.Post(Route("/v3/video/signed/batch"), JsonUtility.ToJson(new BatchSelectionRequest { excludeVideoIds = excluded, seed = input.seed, count = count, randomize = input.randomize }), "application/json");
        yield return Send(post, 12, 4194304, active);
        BatchSelectionResponse batch = null;
        if (active() && post.result == UnityWebRequest.Result.Success && post.downloadedBytes <= 4194304 && post.downloadHandler.text.TrimStart().StartsWith("{", StringComparison.Ordinal))
            try { batch = JsonUtility.FromJson<BatchSelectionResponse>(post.downloadHandler.text); } catch (ArgumentException) { }
        if (batch?.clips == null)
        {
            yield return Pick(input, result => done(result == null ? Array.Empty<SelectionResponse>() : new[] { result }), active);
            yield break;
        }
        nextSelection = Time.realtimeSinceStartupAsDouble + 8;
        HashSet<Guid> seen = new();
        List<SelectionResponse> results = new();
        // A batch larger than count is dropped entirely. Excluded, malformed, disallowed and
        // repeated ids are skipped. For example, excluding A, a reply of A, B, B with count 3
        // yields just B.
        foreach (var clip in batch.clips.Length <= count ? batch.clips : Array.Empty<SelectionResponse>()) if (clip != null && !excluded.Contains(clip.videoId) && Guid.TryParseExact(clip.videoId, "D", out var id) && Protocol.AllowedMedia(origin, id, clip.url) && seen.Add(id)) results.Add(clip);
        done(results);
    }

    internal IEnumerator Upload(string file, Dictionary<string, string> fields, Action<bool> done)
    {
        // The size is checked here and again after reading, because the file can change in
        // between. The read runs on a worker task, so the frame is not stalled.
        if (!Ready || !File.Exists(file) || new FileInfo(file).Length > 12582911) { done(false); yield break; }
        var read = Task.Run(() => File.ReadAllBytes(file));
        while (!read.IsCompleted) yield return null;
        if (read.Status != TaskStatus.RanToCompletion || read.Result.Length is < 5 or > 12582911) { done(false); yield break; }
        List<IMultipartFormSection> data = new();
        foreach (var field in fields) data.Add(new MultipartFormDataSection(field.Key, field.Value));
        data.Add(new MultipartFormFileSection("file", read.Result, "output.webm", "video/webm"));
        // Post builds the multipart body, and the method is then switched to PUT.
        using var put = UnityWebRequest.Post(Route("/videos"), data); put.method = "PUT";
        yield return Send(put, 40, 16384);
        // A "Duplicate video" rejection counts as success, so an upload already on the server is
        // not retried.
        done(put.result == UnityWebRequest.Result.Success || (put.responseCode == 400 && put.downloadHandler.text.StartsWith("Duplicate video", StringComparison.Ordinal)));
    }

    internal IEnumerator VersionCheck(Action<bool> done)
    {
        using var request = UnityWebRequest.Get(Route("/version"));
        yield return Send(request, 10, 4096);
        done(request.result == UnityWebRequest.Result.Success && request.downloadedBytes <= 4096 && Protocol.Compatible(request.downloadHandler.text));
    }

    internal IEnumerator Vote(string videoId, string userId, bool like, Action<bool> done)
    {
        List<IMultipartFormSection> data = new()
        {
            new MultipartFormDataSection("video_id", videoId),
            new MultipartFormDataSection("user_id", userId),
            new MultipartFormDataSection("vote_type", like ? "like" : "dislike")
        };
        using var post = UnityWebRequest.Post(Route("/video/vote"), data);
        yield return Send(post, 12, 16384);
        // A repeated vote is treated as recorded.
        done(post.result == UnityWebRequest.Result.Success || (post.responseCode == 400 && post.downloadHandler.text.StartsWith("Duplicate vote", StringComparison.Ordinal)));
    }
}
