/*
 * Stand-in for the game that loads the plug-in: its types that the plug-in and the start use, plain,
 * each doing only what its callers rely on. Methods that the plug-in patches are kept from being
 * inlined, so the patches are not skipped.
 */
using System.Collections;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Steamworks;
using UnityEngine;

/// <summary>
/// Stands in for the game types as plain MonoBehaviours and records, with static instance or
/// current fields that each Awake sets, so they exist only once their components are added.
/// Equipping a VideoCamera with ConfigItem reuses the item's VideoInfoEntry or adds one with a
/// fresh handle, and its Update completes a current FilmSomethingScaryObjective once an entry is
/// held. Recordings live in one static table keyed by handle. ReadyToExtract accepts a recording
/// only when it has clips and each is encoded and valid, and ExtractRecording waits one frame,
/// copies the first clip's output.webm into the recording's directory and reports success.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class ContentWarningPluginAttribute(string id, string version, bool vanillaCompatible) : Attribute;

public sealed class RoundArtifactSpawner : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateArtifactSpawners() => Console.WriteLine("Game: artifact spawners created");
}

public sealed class Level : MonoBehaviour
{
    public static Level? currentLevel;
    public bool levelIsReady;
    private void Awake() => currentLevel = this;
}

public sealed class PatrolPoint : MonoBehaviour;

public sealed class DiveBellParent : MonoBehaviour
{
    public static DiveBellParent? instance;
    public DivingBell? TargetDivingBell;
    private void Awake() => instance = this;
}

public sealed class DivingBell : MonoBehaviour
{
    public bool onSurface;
    public Transform? door;
}

public readonly record struct VideoHandle(Guid id);

public abstract class ItemDataEntry;

public sealed class VideoInfoEntry : ItemDataEntry
{
    public VideoHandle videoID;
    public float maxTime, timeLeft;

    public void SetDirty() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetString() => $"{timeLeft:0}/{maxTime:0}s";
}

public sealed class ItemInstanceData(Guid guid)
{
    private readonly List<ItemDataEntry> entries = [];

    public void AddDataEntry(ItemDataEntry entry) => entries.Add(entry);

    public bool TryGetEntry<T>(out T entry) where T : ItemDataEntry
    {
        entry = entries.OfType<T>().FirstOrDefault()!;
        return entry != null;
    }
}

public sealed class Pickup : MonoBehaviour
{
    public ItemInstanceData data = null!;
}

public static class PickupHandler
{
    /// <summary>Makes a pickup of the item at the spot.</summary>
    public static Pickup CreatePickup(byte itemID, ItemInstanceData data, Vector3 pos, Quaternion rot)
    {
        Pickup pickup = new GameObject("Pickup " + itemID).AddComponent<Pickup>();
        pickup.data = data;
        pickup.transform.position = pos;
        return pickup;
    }
}

public abstract class RetrievableSingleton<T> : MonoBehaviour where T : RetrievableSingleton<T>
{
    public static T? Instance;
    private void Awake() => Instance = (T)this;
}

/// <summary>The live recordings table, and extraction of a recording into fullRecording.webm.</summary>
public sealed class RecordingsHandler : RetrievableSingleton<RecordingsHandler>
{
    private static readonly Dictionary<VideoHandle, CameraRecording> recordings = [];

    public static Dictionary<VideoHandle, CameraRecording> GetRecordings() => recordings;

    public static bool TryGetRecording(VideoHandle handle, out CameraRecording recording) => recordings.TryGetValue(handle, out recording!);

    /// <summary>A copy of the first clip stands in for encoding the clips into one file.</summary>
    public IEnumerator ExtractRecording(CameraRecording recording, Action<bool> done)
    {
        yield return null;
        Clip first = recording.clips[0];
        File.Copy(Path.Combine(first.GetClipDirectory(), "output.webm"), Path.Combine(recording.GetDirectory(), "fullRecording.webm"), true);
        done(true);
    }
}

public interface IPlayableVideo;

public sealed class CameraRecording : MonoBehaviour, IPlayableVideo
{
    public VideoHandle videoHandle;
    public readonly List<Clip> clips = [];

    public void SetInfo(VideoHandle handle) => videoHandle = handle;
    public void AddNewClip(Clip clip) => clips.Add(clip);
    public string GetDirectory() => Path.Combine(Application.temporaryCachePath, "rec", videoHandle.id.ToString());

    public bool ReadyToExtract(ref string? problem)
    {
        problem = clips.Count == 0 ? "No clips" : clips.Any(clip => !clip.encoded || !clip.valid) ? "Clips not ready" : null;
        return problem == null;
    }
}

public readonly record struct ClipID(Guid id);

public sealed class ContentBuffer;

public sealed class Clip(ClipID clipID, bool isNew, int ownerActor, CameraRecording recording)
{
    public readonly ClipID clipID = clipID;
    public bool isRecording, encoded, local, valid;

    public string GetClipDirectory() => Path.Combine(recording.GetDirectory(), clipID.id.ToString());
    public void SetContentBufffer(ContentBuffer buffer) { }
    public void SetValid(bool value) => valid = value;
}

public sealed class PlayerData
{
    public bool dead;
}

public sealed class Player : MonoBehaviour
{
    public bool ai;
    public PlayerData data = new();
}

public static class SurfaceNetworkHandler
{
    public static RoomStatsHolder? RoomStats;
}

public sealed class RoomStatsHolder
{
    public int CurrentDay;
}

public sealed class HelmetText : MonoBehaviour
{
    public static HelmetText? Instance;
    private void Awake() => Instance = this;
    public void SetHelmetText(string text, float time) => Console.WriteLine("Helmet: " + text);
}

public static class MainMenuHandler
{
    public static SteamLobbyHandler? SteamLobbyHandler;
}

public sealed class SteamLobbyHandler
{
    public CSteamID LobbyOwner;
}

public abstract class Objective
{
    public static Objective? Current;
    public bool completed;
    public void Complete() => completed = true;
}

public sealed class FilmSomethingScaryObjective : Objective;

public sealed class VideoCamera : MonoBehaviour
{
    private MeshRenderer m_cameraScreen = null!;
    private VideoInfoEntry? m_recorderInfoEntry;

    private void Awake() => m_cameraScreen = gameObject.AddComponent<MeshRenderer>();

    /// <summary>Equips the item: the camera records onto the item's video entry, or a new one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConfigItem(ItemInstanceData data, PhotonView playerView)
    {
        if (!data.TryGetEntry(out m_recorderInfoEntry))
            data.AddDataEntry(m_recorderInfoEntry = new VideoInfoEntry { videoID = new VideoHandle(Guid.NewGuid()) });
        m_cameraScreen.enabled = true;
    }

    /// <summary>Filming with the scary-filming objective active completes it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (m_recorderInfoEntry != null && Objective.Current is FilmSomethingScaryObjective)
            Objective.Current.Complete();
    }
}

public sealed class ExtractVideoMachine : MonoBehaviour
{
    public VideoHandle m_videoHandle;
    private bool m_success;

    /// <summary>The extraction of the inserted camera's video succeeded.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Success() => m_success = true;
}

public static class PhotonGameLobbyHandler
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ReturnToSurface() => Console.WriteLine("Game: returning to the surface");
}

public class Interactable : MonoBehaviour
{
    public string hoverText = "";
    public virtual bool IsValid(Player player) => true;
    public virtual void Interact(Player player) { }
}

public sealed class ReplayVideoInteractable : Interactable;

public sealed class UploadCompleteUI : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayVideos(CameraRecording recording) => PlayVideo(recording);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayVideo(IPlayableVideo video) => Console.WriteLine("Game: playing " + ((video as CameraRecording)?.videoHandle.id.ToString() ?? "nothing"));
}
