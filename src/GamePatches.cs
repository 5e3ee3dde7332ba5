/*
 * Harmony patches that hook the game's round spawning, camera setup and update, video naming,
 * extraction, return to surface and upload-complete screen, and hand each event to Plugin.Current.
 * Found footage is recognised only by passing a video id to Protocol.IsFound. A camera holding
 * found footage has its screen hidden, its video broadcast, its label replaced and the
 * scary-filming objective branch skipped. Uploads are attempted after a successful extraction and
 * before returning to the surface. On the upload screen two cloned replay buttons become like and
 * dislike controls, which are shown for each played recording that Plugin.Current.CanVote accepts.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
namespace FoundFootage
{
    internal static class GamePatches
    {
        internal static readonly System.Type[] All = { typeof(Spawn), typeof(ConfigureCamera), typeof(ProtectObjective), typeof(CameraName),
            typeof(AfterExtraction), typeof(AfterDeath), typeof(VideoControls), typeof(DisplayVote), typeof(ClearVote) };

        [HarmonyPatch(typeof(RoundArtifactSpawner), nameof(RoundArtifactSpawner.CreateArtifactSpawners))]
        internal static class Spawn
        {
            /// <summary>
            /// As a postfix this runs after CreateArtifactSpawners has finished, so TryRound sees
            /// the spawner with its spawners already created.
            /// </summary>
            private static void Postfix(RoundArtifactSpawner __instance) => Plugin.Current.TryRound(__instance);
        }

        [HarmonyPatch(typeof(VideoCamera), "ConfigItem")]
        internal static class ConfigureCamera
        {
            /// <summary>
            /// Looked up once; it is null if the field is not found, which is why the read below
            /// uses the null-conditional operator.
            /// </summary>
            private static readonly System.Reflection.FieldInfo Screen = AccessTools.Field(typeof(VideoCamera), "m_cameraScreen");
            private static void Postfix(VideoCamera __instance, ItemInstanceData data, Photon.Pun.PhotonView playerView)
            {
                // Ordinary cameras return here untouched: data must exist, hold a VideoInfoEntry
                // and carry a found id.
                if (data == null || !data.TryGetEntry(out VideoInfoEntry entry) || !Protocol.IsFound(entry.videoID.id)) return;
                // Hide camera feed and broadcast the found video
                if (Screen?.GetValue(__instance) is UnityEngine.MeshRenderer screen && screen != null) screen.enabled = false;
                // A null playerView skips only the broadcast; the screen has already been hidden.
                if (playerView != null) Plugin.Current.Broadcast(entry.videoID);
            }
        }

        [HarmonyPatch(typeof(VideoCamera), nameof(VideoCamera.Update))]
        internal static class ProtectObjective
        {
            private static readonly System.Reflection.FieldInfo Entry = AccessTools.Field(typeof(VideoCamera), "m_recorderInfoEntry");
            /// <summary>
            /// Returns false when the field is missing or does not hold a VideoInfoEntry.
            /// </summary>
            private static bool HasFoundRecording(VideoCamera camera) => Entry?.GetValue(camera) is VideoInfoEntry entry && Protocol.IsFound(entry.videoID.id);
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source)
            {
                List<CodeInstruction> code = source.ToList();
                // Skip the scary-filming objective branch for cameras holding found footage
                for (int i = 1; i < code.Count; i++)
                {
                    CodeInstruction first = code[i - 1]; CodeInstruction next = code[i];
                    // Matches an isinst for FilmSomethingScaryObjective followed by brfalse, the
                    // jump taken when the current objective is not that type.
                    if (first.opcode == OpCodes.Isinst && Equals(first.operand, typeof(FilmSomethingScaryObjective)) && (next.opcode == OpCodes.Brfalse || next.opcode == OpCodes.Brfalse_S))
                    {
                        // The long form is used because a short branch stores only a one-byte
                        // offset, and the inserted instructions move the target further away.
                        next.opcode = OpCodes.Brfalse;
                        // Runs only on the path where the cast succeeded: it loads the camera,
                        // calls HasFoundRecording and jumps to the brfalse target, so a found
                        // camera takes the same path as a non-scary objective. Only the first
                        // match is changed, and the code is returned unchanged if there is no
                        // match.
                        code.InsertRange(i + 1, new[] { new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ProtectObjective), nameof(HasFoundRecording))), new CodeInstruction(OpCodes.Brtrue, next.operand) });
                        break;
                    }
                }
                return code;
            }
        }

        [HarmonyPatch(typeof(VideoInfoEntry), nameof(VideoInfoEntry.GetString))]
        internal static class CameraName
        {
            /// <summary>
            /// Overrides any text GetString produced, but only for found ids.
            /// </summary>
            private static void Postfix(VideoInfoEntry __instance, ref string __result) { if (Protocol.IsFound(__instance.videoID.id)) __result = "Found camera"; }
        }

        [HarmonyPatch(typeof(ExtractVideoMachine), "RPC_Success")]
        internal static class AfterExtraction
        {
            private static readonly System.Reflection.FieldInfo Handle = AccessTools.Field(typeof(ExtractVideoMachine), "m_videoHandle");
            private static readonly System.Reflection.FieldInfo Success = AccessTools.Field(typeof(ExtractVideoMachine), "m_success");
            /// <summary>
            /// Uploads only when m_success reads true and m_videoHandle holds a VideoHandle; if
            /// either field is missing, nothing happens.
            /// </summary>
            private static void Postfix(ExtractVideoMachine __instance) { if (Success?.GetValue(__instance) is bool ok && ok && Handle?.GetValue(__instance) is VideoHandle handle) Plugin.Current.TryExtractUpload(handle); }
        }

        [HarmonyPatch(typeof(PhotonGameLobbyHandler), nameof(PhotonGameLobbyHandler.ReturnToSurface))]
        internal static class AfterDeath
        {
            /// <summary>
            /// As a prefix, TryDeathUploads runs before ReturnToSurface does any of its own work.
            /// </summary>
            private static void Prefix() => Plugin.Current.TryDeathUploads();
        }

        [HarmonyPatch(typeof(UploadCompleteUI), "Awake")]
        internal static class VideoControls
        {
            private static void Postfix(UploadCompleteUI __instance)
            {
                if (!Plugin.Current.VotesEnabled) return;
                ReplayVideoInteractable template = __instance.GetComponentInChildren<ReplayVideoInteractable>(true);
                // Both the parent and the grandparent are needed, because the parent is cloned and
                // the clones are placed under the grandparent.
                if (template == null || template.transform.parent == null || template.transform.parent.parent == null) return;
                Add(template.transform.parent, true); Add(template.transform.parent, false);
            }
            private static void Add(UnityEngine.Transform template, bool like)
            {
                UnityEngine.GameObject root = UnityEngine.Object.Instantiate(template.gameObject, template.parent);
                // If the template sits at index 3, the like clone goes to 4 and then the dislike
                // clone to 5, after it. Clones start inactive until DisplayVote shows them.
                root.SetActive(false); root.name = like ? "CommunityVoteLike" : "CommunityVoteDislike"; root.transform.SetSiblingIndex(template.GetSiblingIndex() + (like ? 1 : 2));
                ReplayVideoInteractable old = root.GetComponentInChildren<ReplayVideoInteractable>(true);
                // A clone without the replay component cannot host a vote button, so it is
                // discarded.
                if (old == null) { UnityEngine.Object.Destroy(root); return; }
                // Destroy takes effect only at the end of the frame, so disabling first stops the
                // clone from acting as a replay button in the meantime.
                UnityEngine.GameObject button = old.gameObject; old.enabled = false; UnityEngine.Object.Destroy(old);
                // Stop the game's localiser from repainting the cloned label
                foreach (UnityEngine.MonoBehaviour behaviour in root.GetComponentsInChildren<UnityEngine.MonoBehaviour>(true))
                    if (behaviour != null && behaviour.GetType().Name == "GameObjectLocalizer") behaviour.enabled = false;
                TMPro.TextMeshProUGUI label = root.GetComponentInChildren<TMPro.TextMeshProUGUI>(true);
                if (label != null) label.text = like ? "LIKE" : "DISLIKE";
                // Root keeps the cloned container, so DisplayVote can show or hide the whole
                // button.
                CommunityVote vote = button.AddComponent<CommunityVote>(); vote.Like = like; vote.Root = root;
            }
        }

        [HarmonyPatch(typeof(UploadCompleteUI), nameof(UploadCompleteUI.PlayVideos))]
        internal static class DisplayVote
        {
            private static void Postfix(UploadCompleteUI __instance, CameraRecording __0) { Set(__instance, __0); }
            internal static void Set(UploadCompleteUI screen, CameraRecording recording)
            {
                // Every vote button gets the current recording; a null recording, or one that
                // CanVote rejects, hides it.
                foreach (CommunityVote vote in screen.GetComponentsInChildren<CommunityVote>(true)) { vote.Recording = recording; vote.Root.SetActive(recording != null && Plugin.Current.CanVote(recording.videoHandle)); }
            }
        }
        [HarmonyPatch(typeof(UploadCompleteUI), nameof(UploadCompleteUI.PlayVideo))]
        internal static class ClearVote { private static void Postfix(UploadCompleteUI __instance, IPlayableVideo __0) => DisplayVote.Set(__instance, __0 as CameraRecording); }
    }

    /// <summary>
    /// Interactable placed on the cloned button, which sends a like or dislike for the recording
    /// that DisplayVote assigned.
    /// </summary>
    public sealed class CommunityVote : Interactable
    {
        internal CameraRecording Recording; internal bool Like; internal UnityEngine.GameObject Root;
        /// <summary>
        /// Start runs only when the root is first activated, which is after VideoControls has set
        /// Like.
        /// </summary>
        private void Start() => hoverText = Like ? "Like recording" : "Dislike recording";
        /// <summary>
        /// CanVote is checked again on every call, not only when DisplayVote shows the button.
        /// </summary>
        public override bool IsValid(Player player) => base.isActiveAndEnabled && Recording != null && Plugin.Current.CanVote(Recording.videoHandle);
        /// <summary>
        /// Only a null Recording is rejected here; the CanVote check lives in IsValid.
        /// </summary>
        public override void Interact(Player player) { if (Recording != null) Plugin.Current.Vote(Recording.videoHandle, Like); }
    }
}
