/*
 * The rules that the jobs rest on: the protocol checks, the dive schedule, the choice of spots and
 * how CommunityApi treats a server that throttles or replies badly.
 */
using FoundFootage;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>
/// These tests call Protocol, RoundSchedule, RoundRoutes and CommunityApi directly, without a
/// World; the CommunityApi ones talk to a Reply server.
/// </summary>
public sealed class RuleTests
{
    [Fact]
    public void OriginTakesHttpsOrLoopbackHttpOnly()
    {
        // Surrounding spaces, path and query are dropped; port 8443 stays, and the origin ends in
        // a slash.
        Assert.Equal(new Uri("https://clips.example:8443/"), Protocol.Origin(" https://clips.example:8443/api?x=1 "));
        // Plain http passes only on the loopback address; the trailing slash is added.
        Assert.Equal(new Uri("http://127.0.0.1:5080/"), Protocol.Origin("http://127.0.0.1:5080"));
        // In order: empty, http on a non-loopback host, user info, another scheme, no scheme.
        foreach (string bad in new[] { "", "http://clips.example", "https://user:pw@clips.example", "ftp://clips.example", "clips.example" })
            Assert.Null(Protocol.Origin(bad));
    }

    [Fact]
    public void OnlyMadeIdsAreFound()
    {
        // MakeFound marks an id so that IsFound knows it; a random id and Guid.Empty are not
        // marked.
        Assert.True(Protocol.IsFound(Protocol.MakeFound(Guid.NewGuid())));
        Assert.False(Protocol.IsFound(Guid.NewGuid()));
        Assert.False(Protocol.IsFound(Guid.Empty));
        // Filters splits on commas, trims, upper-cases and drops empty pieces, so " language, day
        // ,," gives LANGUAGE and DAY.
        Assert.Equal(["LANGUAGE", "DAY"], Protocol.Filters(" language, day ,,"));
    }

    [Fact]
    public void MediaMustBeOnTheOriginAndNameTheId()
    {
        Uri origin = new("https://clips.example/");
        Guid id = Guid.NewGuid();
        // Accepted: https on the same host and port, with a path that names the id; a query string
        // may follow.
        Assert.True(Protocol.AllowedMedia(origin, id, $"https://clips.example/media/{id}.webm?sig=1"));
        // Refused in order: http, another host, port 444, another id, a relative path and null.
        foreach (string? bad in new[] { $"http://clips.example/media/{id}.webm", $"https://other.example/media/{id}.webm",
            $"https://clips.example:444/media/{id}.webm", $"https://clips.example/media/{Guid.NewGuid()}.webm", $"/media/{id}.webm", null })
            Assert.False(Protocol.AllowedMedia(origin, id, bad));
    }

    [Fact]
    public void RetryAfterAndVersionAreRead()
    {
        // A fixed clock, so date values give exact seconds.
        DateTimeOffset now = new(2026, 12, 15, 12, 0, 0, TimeSpan.Zero);
        // Plain seconds are trimmed and read as they are.
        Assert.Equal(120, Protocol.RetrySeconds(" 120 ", 30, now));
        // An HTTP date 45 seconds ahead gives 45; one 45 seconds past gives 0, not -45.
        Assert.Equal(45, Protocol.RetrySeconds(now.AddSeconds(45).ToString("r"), 30, now));
        Assert.Equal(0, Protocol.RetrySeconds(now.AddSeconds(-45).ToString("r"), 30, now));
        // Unreadable text falls back to the given default, 30 here, and null to 10.
        Assert.Equal(30, Protocol.RetrySeconds("soon", 30, now));
        Assert.Equal(10, Protocol.RetrySeconds(null, 10, now));
        // A version reply with a trailing newline still matches 0.4.4; another version or an empty
        // reply does not.
        Assert.True(Protocol.Compatible("0.4.4\n"));
        Assert.False(Protocol.Compatible("0.5.0"));
        Assert.False(Protocol.Compatible(""));
    }

    [Fact]
    public void SameDiveTwiceIsIgnored()
    {
        RoundSchedule schedule = new();
        // Beginning the same pair again returns null; a new second value gives a dive numbered by
        // it.
        Assert.NotNull(schedule.Begin(1, 1, _ => 0));
        Assert.Null(schedule.Begin(1, 1, _ => 0));
        Assert.Equal(2, schedule.Begin(1, 2, _ => 0)!.Number);
    }

    [Fact]
    public void GuaranteeIsDueFromItsSlotUntilFulfilledAndExpires()
    {
        RoundSchedule schedule = new();
        // With the picker returning 1, dive 1 gets slot 1 and guaranteed slot 2, so nothing is due
        // yet.
        RoundSchedule.Dive first = schedule.Begin(1, 1, _ => 1)!;
        Assert.Equal((1, 2, false), (first.Slot, first.GuaranteedSlot, first.GuaranteeDue));
        RoundSchedule.Dive second = schedule.Begin(1, 2, _ => 1)!;
        // Dive 2 reaches the guaranteed slot, so the guarantee is due.
        Assert.True(second.GuaranteeDue);
        // Fulfill returns true only for a due dive, and only once.
        Assert.False(schedule.Fulfill(first));
        Assert.True(schedule.Fulfill(second));
        Assert.False(schedule.Fulfill(second));
        // Once fulfilled, dive 3 owes nothing.
        Assert.False(schedule.Begin(1, 3, _ => 1)!.GuaranteeDue);
        Assert.False(schedule.Begin(1, 4, _ => 0)!.PreviousExpired);
        schedule.Begin(1, 5, _ => 0);
        schedule.Begin(1, 6, _ => 0);
        RoundSchedule.Dive seventh = schedule.Begin(1, 7, _ => 2)!;
        // Dive 7 is back in slot 1, as dive 1 was, marks the previous period expired and owes
        // nothing yet.
        Assert.Equal((7, 1, true, false), (seventh.Number, seventh.Slot, seventh.PreviousExpired, seventh.GuaranteeDue));
    }

    [Fact]
    public void TargetCountRaisesToOneWhenDueAndFitsTheSpots()
    {
        // Zero is raised to one when due with 4 spots, stays zero when not due, 3 is cut to the 2
        // spots, and with no spots nothing is placed even when due.
        Assert.Equal(1, RoundSchedule.TargetCount(0, 4, true));
        Assert.Equal(0, RoundSchedule.TargetCount(0, 4, false));
        Assert.Equal(2, RoundSchedule.TargetCount(3, 2, false));
        Assert.Equal(0, RoundSchedule.TargetCount(0, 0, true));
    }

    [Fact]
    public void RoutesKeepTheirDistancesAndLimit()
    {
        // Forty points at x 0, 5 up to 195, with y rising by one; the door stands at x 40.
        Level level = new GameObject("Level").AddComponent<Level>();
        for (int i = 0; i < 40; i++)
        {
            PatrolPoint point = new GameObject("PatrolPoint").AddComponent<PatrolPoint>();
            point.transform.SetParent(level.transform);
            point.transform.position = new Vector3(5 * i, i, 0);
        }
        DivingBell bell = new GameObject("DivingBell").AddComponent<DivingBell>();
        bell.door = new GameObject("Door").transform;
        bell.door.position = new Vector3(40, 0, 0);
        // The checks below read 5 as the limit, 12 as the distance kept from x 0 and from the
        // door, and 10 as the gap between spots.
        IReadOnlyList<Vector3> spots = RoundRoutes.Find(level, [bell], 5, 12, 10, _ => { });
        Assert.Equal(5, spots.Count);
        Assert.All(spots, spot => Assert.True(spot.x >= 12 && Math.Abs(spot.x - 40) >= 12));
        Assert.All(spots, spot => Assert.All(spots.Where(other => !other.Equals(spot)), other => Assert.True(Math.Abs(spot.x - other.x) >= 10)));
        // The level is destroyed here, since no World unloads a scene for this test.
        UnityEngine.Object.Destroy(level.gameObject);
    }

    [Fact]
    public void ThrottledServerIsNotAskedUntilTheCooldownPasses()
    {
        using Reply reply = new(429, _ => "", retryAfter: "1");
        CommunityApi api = new(reply.Origin);
        bool ok = true;
        // The first check gets 429, so it reports false and the api is not Ready.
        Runner.Run(api.VersionCheck(result => ok = result));
        Assert.False(ok);
        Assert.False(api.Ready);
        // A check during the cooldown sends nothing, so the count stays at 1.
        Runner.Run(api.VersionCheck(result => ok = result));
        Assert.Equal(1, reply.Requests);
        // Sleeping past the one second of Retry-After makes the api Ready, and the next check
        // reaches the server.
        Thread.Sleep(1100);
        Assert.True(api.Ready);
        Runner.Run(api.VersionCheck(result => ok = result));
        Assert.Equal(2, reply.Requests);
        using Reply unavailable = new(503, _ => "");
        CommunityApi other = new(unavailable.Origin);
        Runner.Run(other.VersionCheck(_ => { }));
        // A 503 without Retry-After is expected to leave a selection delay of 9 to 10 seconds.
        Assert.InRange(other.SelectionDelay, 9, 10);
    }

    [Fact]
    public void BatchRepliesDropExcludedRepeatedOrTooManyClips()
    {
        Guid excluded = Guid.NewGuid(), kept = Guid.NewGuid();
        string Clip(Uri origin, Guid id) => $"{{\"videoId\":\"{id}\",\"url\":\"{origin}media/{id}.webm\"}}";
        using Reply reply = new(200, origin => $"{{\"clips\":[{Clip(origin, excluded)},{Clip(origin, kept)},{Clip(origin, kept)}]}}");
        IReadOnlyList<SelectionResponse> clips = [];
        // Asking for 3 while excluding one: the excluded clip and the repeat are dropped, leaving
        // one.
        Runner.Run(new CommunityApi(reply.Origin).PickRound(new SelectionRequest(), 3, [excluded], result => clips = result, () => true));
        Assert.Equal([kept.ToString()], clips.Select(clip => clip.videoId));
        // Asking for at most 2 when the reply holds three: the whole reply is refused.
        Runner.Run(new CommunityApi(reply.Origin).PickRound(new SelectionRequest(), 2, [], result => clips = result, () => true));
        Assert.Empty(clips);
    }

    [Fact]
    public void DownloadThatIsNotWebmIsRefused()
    {
        using Reply reply = new(200, _ => "<html>not a video</html>");
        Guid id = Guid.NewGuid();
        bool verified = true;
        SelectionResponse choice = new() { videoId = id.ToString(), url = $"{reply.Origin}media/{id}.webm" };
        Runner.Run(new CommunityApi(reply.Origin).Download(choice, Path.GetTempFileName(), result => verified = result, () => true));
        // An HTML body fails the WebM check, so the download reports false after a single request.
        Assert.False(verified);
        Assert.Equal(1, reply.Requests);
    }
}
