/*
 * Runs the plugin. On load it binds settings, importing a legacy configuration once when no
 * current file exists. It then loads or creates the user identifiers, applies each Harmony patch
 * class in GamePatches.All and registers for networked calls. When a dive starts, the host
 * (TryRound) asks the community server for recordings and turns each download into a local
 * recording entry (Materialize, Attach). It spawns that entry as a camera pickup and sends the
 * same selection to clients, which download the media themselves through CreateFakeVideo. Uploads
 * run one at a time, and all per-room sets reset on a room change, with epoch letting running
 * coroutines notice.
 */
namespace FoundFootage;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using MyceliumNetworking;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;
using Room = Photon.Realtime.Room;

[ContentWarningPlugin(Id, Release, false)]
[BepInPlugin(Id, DisplayName, Release)]
[BepInDependency("RugbugRedfern.MyceliumNetworking", "1.0.14")]
[BepInIncompatibility(LegacyId)]
public sealed partial class Plugin : BaseUnityPlugin
{
    internal const string Id = "site.norlano.FoundFootageFixV2";
    internal const string DisplayName = "Found Footage Fix V2";
    internal static Plugin? Current { get; private set; }
    internal const string Release = "2.0.0";
    internal const string LegacyId = "jp.sysatro.cw.FoundFootage";
    /// <summary>
    /// Mycelium channel used both to register this object and to send CreateFakeVideo calls.
    /// </summary>
    internal const uint Channel = 551035154;
    internal bool VotesEnabled => this.allowVotes.Value;
    private ConfigEntry<bool> allowUploads = null!;
    private ConfigEntry<bool> allowVotes = null!;
    private ConfigEntry<bool> spawnEnabled = null!;
    private ConfigEntry<float> spawnChance = null!;
    private ConfigEntry<float> deathChance = null!;
    private ConfigEntry<float> extractChance = null!;
    private ConfigEntry<float> preferDeath = null!;
    private ConfigEntry<int> camerasPerRound = null!;
    private ConfigEntry<float> minBellDistance = null!;
    private ConfigEntry<float> minCameraSpacing = null!;
    private ConfigEntry<string> language = null!;
    private ConfigEntry<string> filters = null!;
    private CommunityApi api = null!;
    private Harmony? harmony;
    private Room? room;
    private bool sending;
    /// <summary>
    /// Incremented on every room change; coroutines capture it and treat a different value as a
    /// sign that the per-room sets below were cleared and must not be touched.
    /// </summary>
    private int epoch;
    /// <summary>
    /// Remote video ids already placed as cameras in this room, excluded from later server
    /// selections.
    /// </summary>
    private readonly HashSet<Guid> seen = [];
    /// <summary>
    /// Handles currently downloading, capped at 2 by Materialize; queuedDownloads also counts those
    /// still waiting, capped at 8.
    /// </summary>
    private readonly HashSet<Guid> downloads = [];
    private readonly HashSet<Guid> queuedDownloads = [];
    /// <summary>
    /// Ids accepted by the server, so the same recording is not sent twice; pendingUploads holds
    /// those in flight, capped at 4.
    /// </summary>
    private readonly HashSet<Guid> uploaded = [];
    private readonly HashSet<Guid> pendingUploads = [];
    private readonly HashSet<Guid> voted = [];
    private readonly HashSet<Guid> pendingVotes = [];
    /// <summary>
    /// Found handles whose media was attached, mapped to the server selection; Broadcast, CanVote
    /// and Vote all require an entry here.
    /// </summary>
    private readonly Dictionary<VideoHandle, SelectionResponse> known = [];
    /// <summary>
    /// Last realtime send per handle, used to throttle Broadcast.
    /// </summary>
    private readonly Dictionary<VideoHandle, double> broadcasts = [];
    private string user = "";
    private string secret = "";
    private RoundSchedule rounds = new();

    internal void LogSelection(string message) => this.Logger.LogInfo(message);

    private void Awake()
    {
        Current = this;
        ConfigFile? legacy = this.ReadLegacy(Path.Combine(Paths.ConfigPath, LegacyId + ".cfg"));
        Uri? legacyOrigin = Protocol.Origin(legacy?.Bind("Server", "BaseUrl", "").Value ?? "");
        // Legacy values are imported only on first run (no current config file) and only when the
        // legacy file names a valid server origin; otherwise migrate is null and entries keep
        // their defaults or saved values.
        ConfigFile? migrate = !File.Exists(this.Config.ConfigFilePath) && legacyOrigin != null ? legacy : null;
        // Binds an entry in the current file and, during migration, overwrites it with the legacy
        // value read under oldKey for renamed keys, e.g. MaxCamerasPerDive takes the old
        // CamerasPerRound value.
        ConfigEntry<T> Bind<T>(string section, string key, T standard, ConfigDescription description, string? oldKey = null)
        {
            ConfigEntry<T> entry = this.Config.Bind(section, key, standard, description);
            if (migrate != null)
                entry.Value = migrate.Bind(section, oldKey ?? key, standard, description).Value;
            return entry;
        }
        // Saving is held off while entries are bound and migrated, then the file is written once
        // and saving on set is turned back on.
        this.Config.SaveOnConfigSet = false;
        ConfigEntry<string> serverUrl = Bind("Server", "BaseUrl", "https://foundfootage.example",
            new ConfigDescription("Community HTTPS server origin. Restart to apply."));
        this.allowUploads = Bind("Privacy", "AllowUploads", true,
            new ConfigDescription("Share recordings with the community archive. Share only with every recorded player's permission. Game audio can contain voices."));
        this.allowVotes = Bind("General", "Voting", true, new ConfigDescription("Display vote controls for found recordings."));
        this.spawnChance = Bind("Selection", "SpawnChance", 0.3f, Chance("Chance per available spot outside the guaranteed minimum."));
        // Bound without the helper because legacy files may lack this key: migration defaults it
        // from the imported chance, so a legacy SpawnChance of 0 turns spawning off.
        this.spawnEnabled = this.Config.Bind("Selection", "SpawnEnabled", true, "Enable normal and guaranteed found cameras.");
        if (migrate != null)
            this.spawnEnabled.Value = migrate.Bind("Selection", "SpawnEnabled", this.spawnChance.Value > 0f).Value;
        this.camerasPerRound = Bind("Selection", "MaxCamerasPerDive", 5,
            new ConfigDescription("Maximum number of found cameras per dive, including the guaranteed camera (1–5)."), "CamerasPerRound");
        // Writes back the value normalized by RoundPlacement.CameraLimit, so the stored setting
        // matches the limit FindCameras uses.
        int cameraLimit = RoundPlacement.CameraLimit(this.camerasPerRound.Value);
        if (cameraLimit != this.camerasPerRound.Value)
            this.camerasPerRound.Value = cameraLimit;
        this.minBellDistance = Bind("Selection", "MinBellDistance", 12f,
            new ConfigDescription("Minimum horizontal distance from the active dive bell and its door.", new AcceptableValueRange<float>(8f, 35f)));
        this.minCameraSpacing = Bind("Selection", "MinCameraSpacing", 10f,
            new ConfigDescription("Minimum horizontal distance between found cameras.", new AcceptableValueRange<float>(8f, 25f)));
        this.preferDeath = Bind("Selection", "PreferDeath", 0.75f, Chance("Probability of requesting recordings from teams that died."));
        this.deathChance = Bind("Uploads", "DeathChance", 1f, Chance("Upload chance after an entire team dies, if uploads are enabled."));
        this.extractChance = Bind("Uploads", "ExtractionChance", 0.25f, Chance("Upload chance for the camera that was successfully extracted, if enabled."));
        this.language = Bind("Selection", "VideoLanguage", "any",
            new ConfigDescription("Recording language preference: any, auto, or a two/three-letter language code."));
        ConfigEntry<int> languageDefault = this.Config.Bind("Internal", "VideoLanguageDefaultVersion", 0,
            new ConfigDescription("Internal migration marker for the video language default."));
        // Runs once: a saved "auto" becomes "any", then the marker is set to 1 so an "auto" chosen
        // later is kept.
        if (languageDefault.Value < 1)
        {
            if (this.language.Value == "auto")
                this.language.Value = "any";
            languageDefault.Value = 1;
        }
        this.filters = Bind("Selection", "Context", "LANGUAGE,DAY,PLAYERS_COUNT", new ConfigDescription("Optional recording search hints."));
        this.Config.Save();
        this.Config.SaveOnConfigSet = true;
        if (migrate != null)
            this.Logger.LogInfo("Imported legacy Found Footage Community settings.");

        // An invalid origin disables the component before identifiers, hooks or network
        // registration exist, so api stays null and OnDestroy skips deregistering.
        Uri? server = Protocol.Origin(serverUrl.Value);
        if (server is null)
        {
            this.Logger.LogError("Invalid server origin. Found Footage Fix V2 is disabled.");
            this.enabled = false;
            return;
        }

        string folder = Path.Combine(Paths.BepInExRootPath, "persistent-config");
        string privatePath = Path.Combine(folder, Id + ".privatecfg");
        // Legacy identifiers are imported only when no private file exists yet and the configured
        // server equals the legacy origin, so a different server never receives the old identity.
        ConfigFile? privateLegacy = !File.Exists(privatePath) && server == legacyOrigin
            ? this.ReadLegacy(Path.Combine(folder, LegacyId + ".privatecfg")) : null;
        // Identifiers are kept in a separate file under persistent-config, not in the main config.
        ConfigFile privateConfig = new(privatePath, false) { SaveOnConfigSet = false };
        ConfigEntry<string> userId = privateConfig.Bind("Internal", "UserId", "");
        ConfigEntry<string> secretId = privateConfig.Bind("Internal", "SecretUserId", "");
        if (privateLegacy is not null)
        {
            userId.Value = privateLegacy.Bind("Internal", "UserId", "").Value;
            secretId.Value = privateLegacy.Bind("Internal", "SecretUserId", "").Value;
        }
        // Missing or unparsable identifiers are replaced with fresh GUIDs and saved, so an install
        // keeps one stable pair across restarts.
        if (!Guid.TryParse(userId.Value, out _))
            userId.Value = Guid.NewGuid().ToString();
        if (!Guid.TryParse(secretId.Value, out _))
            secretId.Value = Guid.NewGuid().ToString();
        this.user = userId.Value;
        this.secret = secretId.Value;
        privateConfig.Save();
        this.api = new CommunityApi(server);
        this.room = PhotonNetwork.CurrentRoom;
        this.harmony = new Harmony(Id);
        // Each patch class is applied on its own: one that throws or patches nothing is logged,
        // and the rest still load.
        foreach (Type type in GamePatches.All)
            try
            {
                List<MethodInfo>? done = this.harmony.CreateClassProcessor(type).Patch();
                if (done is null || done.Count == 0)
                    this.Logger.LogWarning("Inactive hook: " + type.Name);
                else
                    this.Logger.LogInfo("Hook ready: " + type.Name);
            }
            catch (Exception e)
            {
                this.Logger.LogError("Hook unavailable: " + type.Name + " (" + e.GetType().Name + ")");
            }
        MyceliumNetwork.RegisterNetworkObject(this, Channel, (ushort)0);
        this.Logger.LogInfo(DisplayName + " " + Release + " · " + server.GetLeftPart(UriPartial.Authority));
        // The version check runs asynchronously and only logs its result; nothing waits on it.
        this.StartCoroutine(this.api.VersionCheck(ok =>
        {
            if (ok)
                this.Logger.LogInfo("Found Footage server ready (protocol 0.4.4)");
            else
                this.Logger.LogWarning("Found Footage server unavailable or incompatible.");
        }));
    }
    /// <summary>
    /// Returns null when the file is absent or unreadable, so imports are skipped; saving on set is
    /// off, so binding entries to read them does not rewrite the file.
    /// </summary>
    private ConfigFile? ReadLegacy(string path)
    {
        if (!File.Exists(path))
            return null;
        try
        {
            return new(path, false) { SaveOnConfigSet = false };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            this.Logger.LogWarning("Could not read a legacy Found Footage configuration.");
            return null;
        }
    }
    private static ConfigDescription Chance(string description) => new(description, new AcceptableValueRange<float>(0, 1));
    /// <summary>
    /// A chance of 0 or less is always false and 1 or more always true without drawing; otherwise,
    /// e.g. 0.3, it is true when Random.value falls below 0.3.
    /// </summary>
    private static bool Roll(float probability) => probability > 0f && (probability >= 1f || UnityEngine.Random.value < probability);

    /// <summary>
    /// Polled every frame so a room change is noticed even when no hook fires.
    /// </summary>
    private void Update() => this.SyncRoom();

    /// <summary>
    /// A room change, including leaving (null), starts a fresh state: all per-room sets and the
    /// dive schedule are reset, and epoch moves on so older coroutines stop without editing the new
    /// sets.
    /// </summary>
    private void SyncRoom()
    {
        if (this.room == PhotonNetwork.CurrentRoom)
            return;
        this.room = PhotonNetwork.CurrentRoom;
        this.epoch++;
        this.seen.Clear();
        this.downloads.Clear();
        this.queuedDownloads.Clear();
        this.uploaded.Clear();
        this.pendingUploads.Clear();
        this.voted.Clear();
        this.pendingVotes.Clear();
        this.known.Clear();
        this.broadcasts.Clear();
        this.rounds = new RoundSchedule();
    }

    private void OnDestroy()
    {
        this.harmony?.UnpatchSelf();
        if (this.api is not null) MyceliumNetwork.DeregisterNetworkObject(this, Channel, (ushort)0);
    }

    internal void TryRound(RoundArtifactSpawner spawner)
    {
        this.SyncRoom();
        Level? level = Level.currentLevel;
        // Only the host in a room spawns cameras; clients get placed recordings through
        // CreateFakeVideo.
        if (this.api is null || !PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom || !this.spawnEnabled.Value || level == null || !level.levelIsReady)
            return;
        Scene scene = spawner.gameObject.scene;
        // Begin receives a random index function for slot choice; a null result ends the call
        // without spawning.
        RoundSchedule.Dive? dive = this.rounds.Begin(scene.handle, level.GetInstanceID(), max => UnityEngine.Random.Range(0, max));
        if (dive is null)
            return;
        if (dive.PreviousExpired)
            this.Logger.LogInfo("Found Footage guarantee expired in the previous group.");
        this.Logger.LogInfo($"Found Footage dive {dive.Number}: slot {dive.Slot}/3, guaranteed slot {dive.GuaranteedSlot}, " +
            $"guarantee due: {dive.GuaranteeDue}.");
        this.StartCoroutine(this.FindCameras(dive, level, scene));
    }

    /// <summary>
    /// Prefers the targeted bell when it is below the surface and in this scene; otherwise every
    /// non-surface bell in the scene counts, which may be none.
    /// </summary>
    private static DivingBell[] RoundBells(Scene scene)
    {
        DiveBellParent? parent = DiveBellParent.instance;
        DivingBell? current = parent != null ? parent.TargetDivingBell : null;
        return current != null && !current.onSurface && current.gameObject.scene == scene
            ? [current]
            : FindObjectsByType<DivingBell>(FindObjectsSortMode.None).Where(bell => !bell.onSurface && bell.gameObject.scene == scene).ToArray();
    }

    /// <summary>
    /// Builds item data whose video entry points at the found handle and spawns it as a pickup; any
    /// failure is logged and returned as false so the caller can discard the downloaded recording.
    /// </summary>
    private bool SpawnCamera(VideoHandle handle, Vector3 location)
    {
        ItemInstanceData data = new(Guid.NewGuid());
        VideoInfoEntry entry = new() { videoID = handle, maxTime = 1, timeLeft = 0 };
        entry.SetDirty();
        data.AddDataEntry(entry);
        try
        {
            if (PickupHandler.CreatePickup(1, data, location, Quaternion.identity) != null)
                return true;
            this.Logger.LogWarning("Found Footage could not create a pickup.");
        }
        catch (Exception e)
        {
            Exception error = e.GetBaseException();
            this.Logger.LogWarning("Found Footage pickup creation failed: " + error.GetType().Name);
            this.Logger.LogDebug(error.StackTrace);
        }
        return false;
    }

    /// <summary>
    /// Removes a downloaded but unplaced recording from known and from the recordings table and
    /// destroys its object; without a RecordingsHandler it leaves everything as is.
    /// </summary>
    private void ForgetUnplaced(VideoHandle handle)
    {
        if (RetrievableSingleton<RecordingsHandler>.Instance == null) return;
        this.known.Remove(handle);
        Dictionary<VideoHandle, CameraRecording> recordings = RecordingsHandler.GetRecordings();
        if (recordings.TryGetValue(handle, out CameraRecording recording))
        {
            recordings.Remove(handle);
            if (recording != null)
                UnityEngine.Object.Destroy(recording.gameObject);
        }
    }

    /// <summary>
    /// Host only, with at least one other player, and only for attached handles; repeats for one
    /// handle are dropped within 5 realtime seconds, e.g. sent at 10.0, dropped at 13.0, sent again
    /// at 15.5.
    /// </summary>
    internal void Broadcast(VideoHandle handle)
    {
        if (!PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom.PlayerCount < 2 || !this.known.TryGetValue(handle, out SelectionResponse response)) return;
        double now = Time.realtimeSinceStartupAsDouble;
        if (this.broadcasts.TryGetValue(handle, out double previous) && now - previous < 5)
            return;
        this.broadcasts[handle] = now;
        // Clients receive the handle text and the selection JSON and download the media
        // themselves.
        MyceliumNetwork.RPC(Channel, nameof(CreateFakeVideo), ReliableType.Reliable, handle.id.ToString("D"), JsonUtility.ToJson(response));
    }

    [CustomRPC]
    public void CreateFakeVideo(string handleText, string payload, RPCInfo info)
    {
        if (this.api is null || PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom || payload.Length > 8192 ||
            !Guid.TryParseExact(handleText, "D", out Guid raw) || !Protocol.IsFound(raw)) return;
        SteamLobbyHandler? lobby;
        try
        {
            lobby = MainMenuHandler.SteamLobbyHandler;
            // Only calls sent by the current lobby owner are accepted; a lobby lookup that throws
            // InvalidOperationException drops the call.
            if (lobby is null || info.SenderSteamID == CSteamID.Nil || info.SenderSteamID != lobby.LobbyOwner)
                return;
        }
        catch (InvalidOperationException)
        {
            return;
        }
        SelectionResponse? response;
        try
        {
            response = JsonUtility.FromJson<SelectionResponse>(payload);
        }
        catch (ArgumentException)
        {
            return;
        }
        // Malformed JSON, a null result or a videoId not in "D" format drops the call.
        if (response is null || !Guid.TryParseExact(response.videoId, "D", out _))
            return;
        // The room is captured so the download stops if this client leaves or changes room.
        Room? current = PhotonNetwork.CurrentRoom;
        this.StartCoroutine(this.Materialize(new VideoHandle(raw), response, () => current != null && current == PhotonNetwork.CurrentRoom));
    }

    /// <summary>
    /// Downloads a selection into a temporary file and attaches it as a local recording; on success
    /// the handle is added to known, which is what callers check afterwards.
    /// </summary>
    internal IEnumerator Materialize(VideoHandle handle, SelectionResponse choice, Func<bool> active)
    {
        // Handles already attached are skipped, and no new work is accepted once 8 handles are
        // queued or downloading.
        if (this.api is null || this.known.ContainsKey(handle) || this.queuedDownloads.Count >= 8) yield break;
        if (!this.queuedDownloads.Add(handle.id)) yield break;
        int revision = this.epoch;
        // A unique temporary name per call keeps parallel downloads apart; the file is always
        // deleted in the finally block.
        string temp = Path.Combine(Application.temporaryCachePath, "foundfootage-" + Guid.NewGuid().ToString("N") + ".part");
        try
        {
            // At most 2 downloads run at once; the rest wait frame by frame while the epoch and
            // active() hold.
            while (this.downloads.Count >= 2 && revision == this.epoch && active())
                yield return null;
            if (revision != this.epoch || !active() || this.known.ContainsKey(handle)) yield break;
            this.downloads.Add(handle.id);
            bool verified = false;
            yield return this.api.Download(choice, temp, result => verified = result, active);
            if (verified && active() && this.Attach(handle, temp))
            {
                this.known[handle] = choice;
                this.Logger.LogInfo("Found Footage WebM ready for extraction.");
            }
            else
            {
                this.Logger.LogDebug("Found Footage media did not complete.");
            }
        }
        finally
        {
            // Sets are cleaned only in the same epoch; after a room change they were already
            // cleared and may hold ids from the new room.
            if (revision == this.epoch)
            {
                this.downloads.Remove(handle.id);
                this.queuedDownloads.Remove(handle.id);
            }
            try { File.Delete(temp); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Registers a downloaded WebM as a recording under the handle: the object is parented to the
    /// RecordingsHandler and holds one encoded, local, valid clip whose file is copied in as
    /// output.webm.
    /// </summary>
    private bool Attach(VideoHandle handle, string file)
    {
        RecordingsHandler? manager = RetrievableSingleton<RecordingsHandler>.Instance;
        if (manager == null)
            return false;
        Dictionary<VideoHandle, CameraRecording> recordings = RecordingsHandler.GetRecordings();
        // An existing entry is never replaced, so the call reports failure and the caller does not
        // mark the handle as known.
        if (recordings.ContainsKey(handle))
            return false;
        GameObject owner = new("Found Footage Recording");
        owner.transform.SetParent(manager.transform);
        CameraRecording recording = owner.AddComponent<CameraRecording>();
        recording.SetInfo(handle);
        Clip clip = new(new ClipID(Guid.NewGuid()), true, PhotonNetwork.LocalPlayer?.ActorNumber ?? 0, recording)
        {
            isRecording = false,
            encoded = true,
            local = true
        };
        try
        {
            string directory = clip.GetClipDirectory();
            Directory.CreateDirectory(directory);
            File.Copy(file, Path.Combine(directory, "output.webm"), true);
            clip.SetContentBufffer(new ContentBuffer());
            clip.SetValid(true);
            recording.AddNewClip(clip);
            recordings.Add(handle, recording);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // On a file error the partly built object is destroyed; nothing was added to the
            // recordings table yet.
            UnityEngine.Object.Destroy(owner);
            this.Logger.LogWarning("Could not store found WebM: " + e.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// Counts players whose ai flag is false.
    /// </summary>
    private static Player[] RealPlayers() => FindObjectsByType<Player>(FindObjectsSortMode.None).Where(player => !player.ai).ToArray();
    /// <summary>
    /// Day 0 when room stats are unavailable.
    /// </summary>
    private static int CurrentDay() => SurfaceNetworkHandler.RoomStats?.CurrentDay ?? 0;

    /// <summary>
    /// Only when every real player is dead (and at least one exists) does the host try to upload
    /// each local recording, each with its own death chance roll.
    /// </summary>
    internal void TryDeathUploads()
    {
        if (!this.allowUploads.Value || !PhotonNetwork.IsMasterClient) return;
        Player[] players = RealPlayers();
        if (players.Length == 0 || !players.All(player => player.data.dead)) return;
        // Iterates a copy of the recordings, so changes to the table during the loop do not break
        // enumeration.
        foreach (CameraRecording recording in RecordingsHandler.GetRecordings().Values.ToArray())
            this.TryUpload(recording.videoHandle, "death", this.deathChance.Value);
    }

    internal void TryExtractUpload(VideoHandle handle) => this.TryUpload(handle, "extract", this.extractChance.Value);

    /// <summary>
    /// Cheap state checks come before the chance roll, and pendingUploads.Add is last, so an id is
    /// reserved only when an upload starts; Share releases it.
    /// </summary>
    private void TryUpload(VideoHandle handle, string reason, float chance)
    {
        if (this.api is null || !this.allowUploads.Value || !PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom || Protocol.IsFound(handle.id) ||
            this.uploaded.Contains(handle.id) || this.pendingUploads.Count >= 4 || !Roll(chance) ||
            !RecordingsHandler.TryGetRecording(handle, out CameraRecording recording) || !this.pendingUploads.Add(handle.id)) return;
        // Language comes from the installed UI culture; day and player count use the invariant
        // culture.
        Dictionary<string, string> fields = new()
        {
            ["video_id"] = handle.id.ToString(),
            ["user_id"] = this.user,
            ["secret_user_id"] = this.secret,
            ["reason"] = reason,
            ["version"] = "0.4.4",
            ["language"] = CultureInfo.InstalledUICulture.TwoLetterISOLanguageName,
            ["day"] = Plugin.CurrentDay().ToString(CultureInfo.InvariantCulture),
            ["player_count"] = Plugin.RealPlayers().Length.ToString(CultureInfo.InvariantCulture)
        };
        this.StartCoroutine(this.Share(recording, handle.id, fields, this.epoch));
    }

    /// <summary>
    /// Uploads one recording; the shared sending flag makes uploads run one at a time, each waiting
    /// frame by frame for the previous one.
    /// </summary>
    private IEnumerator Share(CameraRecording? recording, Guid id, Dictionary<string, string> fields, int revision)
    {
        try
        {
            while (this.sending && revision == this.epoch)
                yield return null;
            if (recording == null || !this.allowUploads.Value || revision != this.epoch)
                yield break;
            this.sending = true;
            try
            {
                string file = Path.Combine(recording.GetDirectory(), "fullRecording.webm");
                // A missing full recording is first extracted from the clips; if the file already
                // exists this step is skipped.
                if (!File.Exists(file) && this.allowUploads.Value)
                {
                    string? problem = null;
                    // Checks up to 5 times, 2 realtime seconds apart, whether the recording can be
                    // extracted; if it still cannot, the upload ends without a log line.
                    for (int attempt = 0; attempt < 5 && !recording.ReadyToExtract(ref problem); attempt++)
                    {
                        yield return new WaitForSecondsRealtime(2);
                        if (revision != this.epoch || recording == null || !this.allowUploads.Value)
                            yield break;
                    }
                    if (!recording.ReadyToExtract(ref problem))
                        yield break;
                    // Extraction produces the full recording file uploaded below; its callback
                    // result is ignored.
                    yield return RetrievableSingleton<RecordingsHandler>.Instance.ExtractRecording(recording, _ => { });
                }
                if (revision != this.epoch || !this.allowUploads.Value)
                    yield break;
                bool accepted = false;
                yield return this.api.Upload(file, fields, result => accepted = result);
                // Marked uploaded only when accepted within the same epoch, so a rejected upload
                // can be tried again later.
                if (accepted && revision == this.epoch)
                    this.uploaded.Add(id);
                this.Logger.LogInfo(accepted ? "Recording accepted by community server." : "Recording upload did not complete.");
            }
            finally
            {
                // Cleared even when the coroutine exits early, so a waiting upload is not blocked
                // forever.
                this.sending = false;
            }
        }
        finally
        {
            if (revision == this.epoch)
                this.pendingUploads.Remove(id);
        }
    }

    /// <summary>
    /// Voting needs the setting on, a server, a handle attached as found footage, and no vote
    /// already saved or in flight for it.
    /// </summary>
    internal bool CanVote(VideoHandle handle) => this.VotesEnabled && this.api is not null && !this.voted.Contains(handle.id) && !this.pendingVotes.Contains(handle.id) && this.known.ContainsKey(handle);

    internal void Vote(VideoHandle handle, bool like)
    {
        if (!this.CanVote(handle) || !this.pendingVotes.Add(handle.id))
            return;
        int revision = this.epoch;
        // Sends the server's video id, not the local found handle; a result that arrives after a
        // room change is ignored, because the sets were already reset.
        this.StartCoroutine(this.api.Vote(this.known[handle].videoId, this.user, like, accepted =>
        {
            if (revision != this.epoch)
                return;
            this.pendingVotes.Remove(handle.id);
            if (accepted) this.voted.Add(handle.id);
            if (HelmetText.Instance != null)
                HelmetText.Instance.SetHelmetText(accepted ? "Vote saved" : "Vote failed. Try again later.", 3);
        }));
    }
}
