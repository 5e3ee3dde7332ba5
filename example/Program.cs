/*
 * The start: loads the plug-in as BepInEx would and plays the game's part around it, printing what
 * the game would show. The plug-in's own classes do the work.
 *   host <game folder> <lobby folder> [recording.webm ...]
 *   client <game folder> <lobby folder> [seconds]
 */
using System.Globalization;
using BepInEx;
using FoundFootage;
using MyceliumNetworking;
using Photon.Pun;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

if (args.Length < 3 || args[0] is not ("host" or "client"))
{
    Console.WriteLine("usage: host <game folder> <lobby folder> [recording.webm ...] | client <game folder> <lobby folder> [seconds]");
    return 1;
}
bool host = args[0] == "host";
// Steam id 1 is the host's on both sides: the host joins with it, the client joins as 2, and both
// name it the lobby owner.
CSteamID hostId = new(1);
Paths.BepInExRootPath = Path.GetFullPath(args[1]);
MyceliumNetwork.Join(args[2], host ? hostId : new CSteamID(2));
new GameObject("RecordingsHandler").AddComponent<RecordingsHandler>();
new GameObject("HelmetText").AddComponent<HelmetText>();
Player[] team = [new GameObject("Player 1").AddComponent<Player>(), new GameObject("Player 2").AddComponent<Player>()];
GameObject loader = new("BepInEx_Manager");
loader.AddComponent<Plugin>();
PhotonNetwork.LocalPlayer = new Photon.Realtime.Player { ActorNumber = host ? 1 : 2 };
PhotonNetwork.IsMasterClient = host;
PhotonNetwork.CurrentRoom = new Photon.Realtime.Room { PlayerCount = 2 };
MainMenuHandler.SteamLobbyHandler = new SteamLobbyHandler { LobbyOwner = hostId };
Idle();

if (!host)
{
    // This is time since startup, not since the loop began: "client <game> <lobby> 30" stops once
    // 30 realtime seconds have passed since start, and without the argument the loop never ends.
    double end = args.Length > 3 ? double.Parse(args[3], CultureInfo.InvariantCulture) : double.PositiveInfinity;
    int held = 0;
    while (Time.realtimeSinceStartupAsDouble < end)
    {
        Application.RunFrame();
        Thread.Sleep(10);
        // A line is printed only when the number of held recordings changes, so going from 0 to 2
        // prints once.
        if (RecordingsHandler.GetRecordings().Count == held) continue;
        held = RecordingsHandler.GetRecordings().Count;
        Console.WriteLine($"Client holds {held} recordings: " + string.Join(", ", RecordingsHandler.GetRecordings().Keys.Select(handle => handle.id)));
    }
    Leave();
    return 0;
}

List<CameraRecording> own = args.Skip(3).Select(Record).ToList();
if (own.Count > 0)
{
    // Only the first recording goes through the extraction machine's success path; any others are
    // only held by RecordingsHandler.
    ExtractVideoMachine machine = new GameObject("ExtractVideoMachine").AddComponent<ExtractVideoMachine>();
    machine.m_videoHandle = own[0].videoHandle;
    machine.RPC_Success();
    Idle();
}

ItemInstanceData? found = null;
// Three dives, each with its own scene, level, bell and spawner; the first pickup found in any
// dive supplies the data used afterwards.
for (int dive = 1; dive <= 3; dive++)
{
    Scene scene = SceneManager.LoadScene("Level " + dive);
    Level level = new GameObject("Level").AddComponent<Level>();
    level.levelIsReady = true;
    for (int i = 0; i < 8; i++)
    {
        PatrolPoint point = new GameObject("PatrolPoint").AddComponent<PatrolPoint>();
        point.transform.SetParent(level.transform);
        // The points lie 15 apart on x at z 5, for example point 0 at (0, 0, 5) is 5 from the bell
        // at the origin and about 5.39 from the door at (2, 0, 0), so whether it is kept depends
        // on the minimum bell distance setting.
        point.transform.position = new Vector3(15 * i, 0, 5);
    }
    DivingBell bell = new GameObject("DivingBell").AddComponent<DivingBell>();
    bell.door = new GameObject("Door").transform;
    bell.door.position = new Vector3(2, 0, 0);
    new GameObject("DiveBellParent").AddComponent<DiveBellParent>().TargetDivingBell = bell;
    new GameObject("RoundArtifactSpawner").AddComponent<RoundArtifactSpawner>().CreateArtifactSpawners();
    Idle();
    foreach (Pickup pickup in Object.FindObjectsByType<Pickup>(FindObjectsSortMode.None))
    {
        Console.WriteLine($"Dive {dive}: pickup spawned at {pickup.transform.position}");
        found ??= pickup.data;
    }
    SceneManager.UnloadScene(scene);
}

CameraRecording? played = null;
// A camera is equipped only when the pickup's data has a video entry; the single Update lets its
// screen and label be read below.
if (found != null && found.TryGetEntry(out VideoInfoEntry entry))
{
    Objective.Current = new FilmSomethingScaryObjective();
    VideoCamera camera = new GameObject("VideoCamera").AddComponent<VideoCamera>();
    camera.ConfigItem(found, camera.gameObject.AddComponent<PhotonView>());
    camera.Update();
    Console.WriteLine($"Found camera equipped: screen on {camera.GetComponentInChildren<MeshRenderer>()!.enabled}, " +
        $"label \"{entry.GetString()}\", scary objective completed {Objective.Current.completed}");
    // played stays null when the entry's video is not held, and then the upload screen is given
    // nothing to play.
    RecordingsHandler.TryGetRecording(entry.videoID, out played);
}

foreach (Player player in team)
    player.data.dead = true;
PhotonGameLobbyHandler.ReturnToSurface();
Idle();

// The upload screen gets a Buttons/Replay/ReplayButton chain with a REPLAY label and a replay
// interactable before its UploadCompleteUI is added.
GameObject screen = new("UploadCompleteUI"), parent = new("Buttons"), container = new("Replay"), button = new("ReplayButton");
parent.transform.SetParent(screen.transform);
container.transform.SetParent(parent.transform);
button.transform.SetParent(container.transform);
button.AddComponent<ReplayVideoInteractable>();
button.AddComponent<TextMeshProUGUI>().text = "REPLAY";
UploadCompleteUI ui = screen.AddComponent<UploadCompleteUI>();
if (played != null)
    ui.PlayVideos(played);
Application.RunFrame();
foreach (CommunityVote vote in ui.GetComponentsInChildren<CommunityVote>())
{
    string label = vote.GetComponentInChildren<TextMeshProUGUI>()!.text;
    Console.WriteLine($"Upload screen shows {label} ({vote.hoverText})");
    // Only the LIKE vote is used, acting as player 1, and only when it reports itself valid for
    // that player.
    if (label == "LIKE" && vote.IsValid(team[0]))
        vote.Interact(team[0]);
}
Idle();
Leave();
return 0;

// Runs frames 10 ms apart until RunFrame returns 0 or less or 60 realtime seconds pass, whichever
// comes first.
void Idle()
{
    double end = Time.realtimeSinceStartupAsDouble + 60;
    while (Application.RunFrame() > 0 && Time.realtimeSinceStartupAsDouble < end)
        Thread.Sleep(10);
}

void Leave()
{
    // The room is cleared and one frame runs before the plug-in's object is destroyed, so a frame
    // passes with no room while the plug-in still exists.
    PhotonNetwork.CurrentRoom = null;
    Application.RunFrame();
    Object.Destroy(loader);
}

CameraRecording Record(string file)
{
    GameObject owner = new("Recording");
    owner.transform.SetParent(RecordingsHandler.Instance!.transform);
    CameraRecording recording = owner.AddComponent<CameraRecording>();
    // Each recording gets fresh random handle and clip ids; the file is copied in as the clip's
    // output.webm, replacing one already there, and the clip is marked encoded, local and valid
    // before it is added.
    recording.SetInfo(new VideoHandle(Guid.NewGuid()));
    Clip clip = new(new ClipID(Guid.NewGuid()), true, 1, recording) { encoded = true, local = true };
    Directory.CreateDirectory(clip.GetClipDirectory());
    File.Copy(file, Path.Combine(clip.GetClipDirectory(), "output.webm"), true);
    clip.SetValid(true);
    recording.AddNewClip(clip);
    RecordingsHandler.GetRecordings().Add(recording.videoHandle, recording);
    Console.WriteLine($"Recorded {file} as {recording.videoHandle.id}");
    return recording;
}
