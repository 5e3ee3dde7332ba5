/*
 * Stand-in for the community clip server that the plug-in talks to. Uploads are stored in the data
 * folder (--data) as <id>.webm beside <id>.json, which holds the upload's fields and its votes;
 * selections are drawn at random from what was uploaded, and each request prints a line.
 * Start: dotnet run --project stubs/CommunityServer -- --urls http://127.0.0.1:5080 --data server-data
 */
using System.Text.Json;

// Keeps every upload in one in-memory dictionary keyed by its id in Guid D form, loaded from the
// json files at start, and each handler that touches it locks it. An upload writes its webm before
// its json, and clip answers build media URLs from the request's own scheme and host, so the
// /media route serves them. A vote is saved before its tallies are returned.
WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
WebApplication app = builder.Build();
string data = Directory.CreateDirectory(app.Configuration["data"] ?? "server-data").FullName;
Dictionary<string, Video> videos = Directory.GetFiles(data, "*.json")
    .Select(file => JsonSerializer.Deserialize<Video>(File.ReadAllText(file))!).ToDictionary(video => video.Fields["video_id"]);

void Save(Video video) => File.WriteAllText(Path.Combine(data, video.Fields["video_id"] + ".json"), JsonSerializer.Serialize(video));

object Clip(HttpRequest request, Video video) =>
    new { videoId = video.Fields["video_id"], url = $"{request.Scheme}://{request.Host}/media/{video.Fields["video_id"]}.webm" };

app.Use(async (context, next) =>
{
    await next();
    Console.WriteLine($"{context.Request.Method} {context.Request.Path} -> {context.Response.StatusCode}");
});

app.MapGet("/version", () => "0.4.4");

app.MapPut("/videos", async (HttpRequest request) =>
{
    IFormCollection form = await request.ReadFormAsync();
    if (!Guid.TryParse(form["video_id"], out Guid id) || form.Files["file"] is not IFormFile file)
        return Results.Text("Missing video_id or file", statusCode: 400);
    using MemoryStream content = new();
    await file.CopyToAsync(content);
    Dictionary<string, string> fields = form.ToDictionary(field => field.Key, field => field.Value.ToString());
    fields["video_id"] = id.ToString("D");
    Video video = new(fields, []);
    lock (videos)
    {
        if (!videos.TryAdd(fields["video_id"], video))
            return Results.Text("Duplicate video", statusCode: 400);
        File.WriteAllBytes(Path.Combine(data, fields["video_id"] + ".webm"), content.ToArray());
        Save(video);
    }
    return Results.Text("OK");
});

app.MapPost("/v3/video/signed", (HttpRequest request, SelectionRequest selection) =>
{
    Video[] matching;
    lock (videos)
        matching = videos.Values.Where(video => video.Fields.GetValueOrDefault("reason") == selection.Reason &&
            (selection.Language is null || video.Fields.GetValueOrDefault("language") == selection.Language)).ToArray();
    return matching.Length == 0 ? Results.NotFound() : Results.Json(Clip(request, matching[Random.Shared.Next(matching.Length)]));
});

app.MapPost("/v3/video/signed/batch", (HttpRequest request, BatchSelectionRequest selection) =>
{
    lock (videos)
        return Results.Json(new
        {
            clips = videos.Values.Where(video => !selection.ExcludeVideoIds.Contains(video.Fields["video_id"]))
                .OrderBy(_ => Random.Shared.Next()).Take(selection.Count).Select(video => Clip(request, video)).ToArray()
        });
});

app.MapGet("/media/{id:guid}.webm", (Guid id) =>
{
    lock (videos)
        if (!videos.ContainsKey(id.ToString("D")))
            return Results.NotFound();
    return Results.File(Path.Combine(data, id.ToString("D") + ".webm"), "video/webm");
});

app.MapPost("/video/vote", async (HttpRequest request) =>
{
    IFormCollection form = await request.ReadFormAsync();
    string id = form["video_id"].ToString(), user = form["user_id"].ToString(), vote = form["vote_type"].ToString();
    if (vote is not ("like" or "dislike") || user.Length == 0)
        return Results.Text("Invalid vote", statusCode: 400);
    lock (videos)
    {
        if (!videos.TryGetValue(id, out Video? video))
            return Results.NotFound();
        if (!video.Votes.TryAdd(user, vote))
            return Results.Text("Duplicate vote", statusCode: 400);
        Save(video);
        return Results.Text($"likes {video.Votes.Values.Count(value => value == "like")}, dislikes {video.Votes.Values.Count(value => value == "dislike")}");
    }
});

app.Run();

/// <summary>An upload's form fields and its votes, by user id.</summary>
sealed record Video(Dictionary<string, string> Fields, Dictionary<string, string> Votes);

sealed record SelectionRequest(string? Reason, string? Language);

sealed record BatchSelectionRequest(string[] ExcludeVideoIds, int Count);
