/*
 * One test a job, through the plug-in as the start loads it: settings, the host's dive, the
 * client's found recordings, the found camera, both uploads, votes and the room change.
 */
using BepInEx;
using FoundFootage;
using Photon.Pun;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests;

/// <summary>
/// Each test builds its own World, which points BepInEx at a fresh temporary folder, joins a
/// two-player room and unloads its scene on dispose, so no test sees another's settings, recordings
/// or room.
/// </summary>
public sealed class JobTests
{
    [Fact]
    public void FirstRunWritesDefaultsAndKeepsIdentifiers()
    {
        using World world = new(settings: null);
        // Because World got settings: null, it wrote no settings file, so this first plug-in must
        // create one with its defaults.
        Plugin plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        Assert.Contains("BaseUrl = https://foundfootage.example", File.ReadAllText(world.ConfigFile));
        Assert.Contains("MaxCamerasPerDive = 5", File.ReadAllText(world.ConfigFile));
        // The identifiers live in their own private file under persistent-config in the BepInEx
        // root, apart from the settings file.
        string identifiers = File.ReadAllText(Path.Combine(world.Folder, "persistent-config", Plugin.Id + ".privatecfg"));
        Object.Destroy(plugin.gameObject);
        // A second plug-in on the same folder must read that file back unchanged, so new
        // identifiers on this load would fail the comparison below.
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        Assert.Equal(identifiers, File.ReadAllText(Path.Combine(world.Folder, "persistent-config", Plugin.Id + ".privatecfg")));
    }

    [Fact]
    public void LegacySettingsAreImportedOnce()
    {
        using World world = new(settings: null);
        // The legacy settings file sits in the config folder under the old plug-in id.
        string legacy = Path.Combine(Paths.ConfigPath, Plugin.LegacyId + ".cfg");
        Directory.CreateDirectory(Paths.ConfigPath);
        // These are the old setting names; the test expects CamerasPerRound 9 to come out as
        // MaxCamerasPerDive 5, and SpawnChance 0 as SpawnEnabled False.
        File.WriteAllText(legacy, $"[Server]\nBaseUrl = {Server.Url}\n[Selection]\nCamerasPerRound = 9\nSpawnChance = 0\n");
        Directory.CreateDirectory(Path.Combine(world.Folder, "persistent-config"));
        string user = Guid.NewGuid().ToString();
        // A legacy private file with a known user id, which must reappear in the new private file.
        File.WriteAllText(Path.Combine(world.Folder, "persistent-config", Plugin.LegacyId + ".privatecfg"), $"[Internal]\nUserId = {user}\n");
        // This first load does the import; the plug-in is destroyed so that the next load starts
        // afresh.
        Object.Destroy(world.Load().gameObject);
        // The legacy file now asks for 2 cameras, so still reading 5 after the reload shows the
        // second legacy content was not taken.
        File.WriteAllText(legacy, $"[Server]\nBaseUrl = {Server.Url}\n[Selection]\nCamerasPerRound = 2\n");
        world.Load();
        string settings = File.ReadAllText(world.ConfigFile);
        Assert.Contains("MaxCamerasPerDive = 5", settings);
        Assert.Contains("SpawnEnabled = False", settings);
        Assert.Contains("UserId = " + user, File.ReadAllText(Path.Combine(world.Folder, "persistent-config", Plugin.Id + ".privatecfg")));
    }

    [Fact]
    public void InvalidServerDisablesThePlugin()
    {
        using World world = new(settings: "BaseUrl = http://foundfootage.example\n");
        Plugin plugin = world.Load();
        Assert.False(plugin.enabled);
        // With the plug-in off, a found id is expected to keep the ordinary label rather than
        // "Found camera".
        Assert.NotEqual("Found camera", new VideoInfoEntry { videoID = new(Protocol.MakeFound(Guid.NewGuid())) }.GetString());
    }

    [Fact]
    public void HostDiveSpawnsFoundCamerasApartAndSendsThem()
    {
        using World world = new(settings: "[Selection]\nSpawnChance = 1\n");
        // Two uploads give the server two clips to offer; SpawnChance 1 makes this dive spawn.
        Server.Upload();
        Server.Upload();
        world.Load();
        Level level = new GameObject("Level").AddComponent<Level>();
        level.levelIsReady = true;
        // With the door at x 90, the test expects cameras only at x 60 and at one of x 30 or 35,
        // none at x 5 or x 95; the raised point shares x 30, so the first spot is checked as a
        // range.
        Vector3[] points = [new(5, 0, 0), new(30, 0, 0), new(35, 0, 0), new(30, 50, 0), new(60, 0, 0), new(95, 0, 0)];
        foreach (Vector3 spot in points)
        {
            PatrolPoint point = new GameObject("PatrolPoint").AddComponent<PatrolPoint>();
            point.transform.SetParent(level.transform);
            point.transform.position = spot;
        }
        DivingBell bell = new GameObject("DivingBell").AddComponent<DivingBell>();
        bell.door = new GameObject("Door").transform;
        bell.door.position = new Vector3(90, 0, 0);
        new GameObject("DiveBellParent").AddComponent<DiveBellParent>().TargetDivingBell = bell;
        // Creating the artifact spawners starts the dive; Idle then runs frames until no coroutine
        // of the plug-in is left.
        new GameObject("RoundArtifactSpawner").AddComponent<RoundArtifactSpawner>().CreateArtifactSpawners();
        World.Idle();
        // Positions are sorted by x so the checks do not depend on spawn order.
        float[] spots = Object.FindObjectsByType<Pickup>(FindObjectsSortMode.None).Select(pickup => pickup.transform.position.x).Order().ToArray();
        Assert.Equal(2, spots.Length);
        Assert.InRange(spots[0], 30, 35);
        Assert.Equal(60, spots[1]);
        // Two JSON files are expected in the lobby folder World joined with, as many as the
        // spawned cameras.
        Assert.Equal(2, Directory.GetFiles(Path.Combine(world.Folder, "lobby"), "*.json").Length);
    }

    [Fact]
    public void ClientAttachesRecordingsFromTheLobbyOwnerOnly()
    {
        using World world = new(host: false);
        Plugin plugin = world.Load();
        // Sender 3 is not the lobby owner, so nothing may be attached for this handle.
        VideoHandle stranger = World.Receive(plugin, sender: 3).handle;
        Assert.False(RecordingsHandler.TryGetRecording(stranger, out _));
        // The default sender 1 is the lobby owner, so this recording is attached.
        VideoHandle handle = World.Receive(plugin).handle;
        Assert.True(RecordingsHandler.TryGetRecording(handle, out CameraRecording recording));
        // The attached clip holds the bytes the server was given, written where the game reads its
        // clip.
        Assert.Equal(Server.Webm, File.ReadAllBytes(Path.Combine(recording.clips[0].GetClipDirectory(), "output.webm")));
    }

    [Fact]
    public void FoundCameraHidesItsScreenAndLeavesTheObjective()
    {
        using World world = new();
        world.Load();
        // The same steps run for a found and an ordinary id, so each check is held against both
        // outcomes.
        foreach (bool found in new[] { true, false })
        {
            Guid id = found ? Protocol.MakeFound(Guid.NewGuid()) : Guid.NewGuid();
            ItemInstanceData data = new(Guid.NewGuid());
            VideoInfoEntry entry = new() { videoID = new VideoHandle(id) };
            data.AddDataEntry(entry);
            // A fresh objective each pass, so each camera starts from an incomplete one.
            Objective.Current = new FilmSomethingScaryObjective();
            VideoCamera camera = new GameObject("VideoCamera").AddComponent<VideoCamera>();
            camera.ConfigItem(data, null!);
            camera.Update();
            // Only the found camera has its screen renderer switched off.
            Assert.Equal(!found, camera.GetComponentInChildren<MeshRenderer>()!.enabled);
            Assert.Equal(found, entry.GetString() == "Found camera");
            // Only the ordinary camera completes the filming objective.
            Assert.Equal(!found, Objective.Current.completed);
        }
    }

    [Fact]
    public void ExtractedRecordingIsUploadedWithItsFields()
    {
        using World world = new(settings: "[Uploads]\nExtractionChance = 1\n");
        world.Load();
        CameraRecording recording = World.Record();
        ExtractVideoMachine machine = new GameObject("ExtractVideoMachine").AddComponent<ExtractVideoMachine>();
        machine.m_videoHandle = recording.videoHandle;
        // RPC_Success reports a finished extraction of the handle set just above.
        machine.RPC_Success();
        World.Idle();
        var fields = Server.Stored(recording.videoHandle.id)!.Value.GetProperty("Fields");
        Assert.Equal("extract", fields.GetProperty("reason").GetString());
        // The "2" comes from the two-player room World creates, sent as a string.
        Assert.Equal("2", fields.GetProperty("player_count").GetString());
        Assert.Equal("0.4.4", fields.GetProperty("version").GetString());
        // user_id must match the UserId kept in the private identifiers file.
        Assert.Contains("UserId = " + fields.GetProperty("user_id").GetString(), File.ReadAllText(Path.Combine(world.Folder, "persistent-config", Plugin.Id + ".privatecfg")));
        // The server stores the clip bytes under the video handle's id.
        Assert.Equal(Server.Webm, File.ReadAllBytes(Path.Combine(Server.Data, recording.videoHandle.id + ".webm")));
    }

    [Fact]
    public void RecordingsAreUploadedOnlyWhenTheWholeTeamDied()
    {
        using World world = new();
        world.Load();
        CameraRecording recording = World.Record();
        // One of two players dead: returning to the surface must upload nothing.
        world.Team[0].data.dead = true;
        PhotonGameLobbyHandler.ReturnToSurface();
        World.Idle();
        Assert.Null(Server.Stored(recording.videoHandle.id));
        // With both dead, the next return uploads, with reason "death".
        world.Team[1].data.dead = true;
        PhotonGameLobbyHandler.ReturnToSurface();
        World.Idle();
        Assert.Equal("death", Server.Stored(recording.videoHandle.id)!.Value.GetProperty("Fields").GetProperty("reason").GetString());
    }

    [Fact]
    public void FoundRecordingCanBeLikedOnce()
    {
        using World world = new(host: false);
        Plugin plugin = world.Load();
        (VideoHandle handle, Guid video) = World.Receive(plugin);
        RecordingsHandler.TryGetRecording(handle, out CameraRecording found);
        // The screen is built as UploadCompleteUI, Buttons, Replay, ReplayButton, with a replay
        // interactable and a text; the vote buttons are then looked for among the screen's
        // children.
        GameObject screen = new("UploadCompleteUI"), parent = new("Buttons"), container = new("Replay"), button = new("ReplayButton");
        parent.transform.SetParent(screen.transform);
        container.transform.SetParent(parent.transform);
        button.transform.SetParent(container.transform);
        button.AddComponent<ReplayVideoInteractable>();
        button.AddComponent<TextMeshProUGUI>();
        UploadCompleteUI ui = screen.AddComponent<UploadCompleteUI>();
        // A local recording of this player gets no vote buttons.
        ui.PlayVideos(World.Record());
        Assert.Empty(ui.GetComponentsInChildren<CommunityVote>());
        ui.PlayVideos(found);
        CommunityVote[] votes = ui.GetComponentsInChildren<CommunityVote>();
        // The labels come in order LIKE then DISLIKE, so votes[0] is the like button.
        Assert.Equal(["LIKE", "DISLIKE"], votes.Select(vote => vote.GetComponentInChildren<TextMeshProUGUI>()!.text));
        votes[0].Interact(world.Team[0]);
        World.Idle();
        // A second press on the same button must not count again.
        votes[0].Interact(world.Team[0]);
        World.Idle();
        Assert.False(votes[0].IsValid(world.Team[0]));
        // The server holds exactly one vote for the video, "like".
        Assert.Equal("like", Server.Stored(video)!.Value.GetProperty("Votes").EnumerateObject().Single().Value.GetString());
    }

    [Fact]
    public void RoomChangeForgetsFoundRecordings()
    {
        using World world = new(host: false);
        Plugin plugin = world.Load();
        VideoHandle handle = World.Receive(plugin).handle;
        Assert.True(plugin.CanVote(handle));
        // A new Room object, even with the same player count, is a room change for the plug-in.
        PhotonNetwork.CurrentRoom = new Photon.Realtime.Room { PlayerCount = 2 };
        // One frame lets the plug-in see the change and forget the found handle.
        Application.RunFrame();
        Assert.False(plugin.CanVote(handle));
    }
}
