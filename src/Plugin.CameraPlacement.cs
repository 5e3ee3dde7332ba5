/*
 * Places the host's found cameras for one dive as a coroutine. It waits for physics and a dive
 * bell, gets positions from RoundRoutes, rolls how many to fill and asks the server for that many
 * recordings. It then downloads them at most two at a time through Materialize and spawns each
 * finished one at the next free position. Every wait rechecks Stable, so leaving the room, losing
 * host, a newer dive or a level change stops the work, and downloads that finish too late are
 * removed with ForgetUnplaced.
 */
namespace FoundFootage;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Room = Photon.Realtime.Room;

public sealed partial class Plugin
{
    private IEnumerator FindCameras(RoundSchedule.Dive dive, Level level, Scene scene)
    {
        Room? current = PhotonNetwork.CurrentRoom;
        // Checked after every wait: same room, still host, this dive still current in the
        // schedule, spawning on, scene loaded and the same level active.
        bool Stable() => current == PhotonNetwork.CurrentRoom && PhotonNetwork.IsMasterClient && this.rounds.Current == dive &&
            this.spawnEnabled.Value && scene.isLoaded && level != null && level == Level.currentLevel;
        int placed = 0;
        try
        {
            yield return new WaitForFixedUpdate();
            if (!Stable()) yield break;
            // Placement starts after a fixed update, and transforms are synced so physics queries
            // made afterwards see current positions.
            Physics.SyncTransforms();
            DivingBell[] bells = Plugin.RoundBells(scene);
            // Waits up to 2 realtime seconds for a bell; after that an empty array is passed to
            // RoundRoutes.Find.
            double end = Time.realtimeSinceStartupAsDouble + 2;
            while (bells.Length == 0 && Stable() && Time.realtimeSinceStartupAsDouble < end)
            {
                yield return null;
                bells = Plugin.RoundBells(scene);
            }
            if (!Stable()) yield break;
            int cameraLimit = RoundPlacement.CameraLimit(this.camerasPerRound.Value);
            IReadOnlyList<Vector3> positions = RoundRoutes.Find(level, bells, cameraLimit, this.minBellDistance.Value, this.minCameraSpacing.Value, this.LogSelection);
            // One chance roll per available position, e.g. 5 positions at 0.3 give about 1 or 2
            // selections; TargetCount then combines this with the guarantee.
            int chanceSelected = positions.Count(spot => Plugin.Roll(this.spawnChance.Value));
            int target = RoundSchedule.TargetCount(chanceSelected, positions.Count, dive.GuaranteeDue);
            this.Logger.LogInfo($"Found Footage dive {dive.Number}: chance selected {chanceSelected}, camera target {target} (max {cameraLimit}).");
            if (target == 0) yield break;
            HashSet<string> metadata = Protocol.Filters(this.filters.Value);
            string videoLanguage = this.language.Value.Trim().ToLowerInvariant();
            if (videoLanguage == "auto") videoLanguage = CultureInfo.InstalledUICulture.TwoLetterISOLanguageName;
            // Each hint is sent only when named in the Context setting: day and player count fall
            // back to 0 and language to null, which "any" also gives.
            SelectionRequest request = new()
            {
                day = metadata.Contains("DAY") ? Plugin.CurrentDay() : 0,
                playerCount = metadata.Contains("PLAYERS_COUNT") ? Plugin.RealPlayers().Length : 0,
                reason = Plugin.Roll(this.preferDeath.Value) ? "death" : "extract",
                language = metadata.Contains("LANGUAGE") && videoLanguage != "any" ? videoLanguage : null
            };
            int used = 0;
            HashSet<Guid> pending = [];
            IReadOnlyList<SelectionResponse> fallback = System.Array.Empty<SelectionResponse>();
            // A second pass is allowed only when the guarantee is due; the break at the end of a
            // pass skips it once anything was placed.
            for (int pass = 0; pass < (dive.GuaranteeDue ? 2 : 1) && Stable(); pass++)
            {
                double delay = this.api.SelectionDelay;
                // A server delay above 12 seconds abandons selection; a shorter one is waited out
                // with a 0.05 second margin.
                if (delay > 12)
                    break;
                if (delay > 0) { yield return new WaitForSecondsRealtime((float)delay + 0.05f); }
                if (!Stable())
                    break;
                // Asks only for what still fits, e.g. target 3 with 1 placed and 4 of 5 positions
                // used gives min(2, 1) = 1.
                int needed = Math.Min(target - placed, positions.Count - used);
                if (needed <= 0)
                    break;
                IReadOnlyList<SelectionResponse> choices = System.Array.Empty<SelectionResponse>();
                // The second pass also excludes recordings tried in the first pass but never
                // placed.
                IEnumerable<Guid> exclude = pass == 0 ? this.seen : pending.Concat(this.seen);
                yield return this.api.PickRound(request, needed, exclude, value => choices = value, Stable);
                this.Logger.LogInfo(
                    $"Found Footage dive {dive.Number}: server supplied {choices.Count}/{needed} recordings.");
                // If the retry gets nothing from a ready server, the first pass's choices are
                // reused; placed ones are still filtered out by seen below.
                if (pass > 0 && choices.Count == 0 && this.api.Ready)
                {
                    choices = fallback;
                }
                fallback = choices;
                Queue<SelectionResponse> queue = new(choices);
                HashSet<Guid> admitted = [];
                Queue<(VideoHandle handle, Guid remote)> prepared = new();
                int materializing = 0;
                // Downloads one choice under a new found handle and queues it for placement if
                // still stable, otherwise discards it; the counter drops even when the coroutine
                // stops early.
                IEnumerator Prepare(SelectionResponse choice, Guid remote)
                {
                    VideoHandle handle = new(Protocol.MakeFound(Guid.NewGuid()));
                    try
                    {
                        yield return this.Materialize(handle, choice, Stable);
                        if (this.known.ContainsKey(handle))
                        {
                            if (Stable())
                                prepared.Enqueue((handle, remote));
                            else
                                this.ForgetUnplaced(handle);
                        }
                    }
                    finally
                    {
                        materializing--;
                    }
                }
                while (Stable() && (queue.Count > 0 || materializing > 0 || prepared.Count > 0))
                {
                    // Starts downloads two at a time while positions remain; choices with invalid
                    // or already placed ids, or repeated in this pass, are skipped.
                    while (materializing < 2 && queue.Count > 0 && used < positions.Count)
                    {
                        SelectionResponse choice = queue.Dequeue();
                        if (!Guid.TryParse(choice.videoId, out Guid remote) || this.seen.Contains(remote) || !admitted.Add(remote))
                            continue;
                        pending.Add(remote);
                        materializing++;
                        this.StartCoroutine(Prepare(choice, remote));
                    }
                    while (prepared.Count > 0)
                    {
                        var (handle, remote) = prepared.Dequeue();
                        // The position is used even when spawning fails, so a bad spot is not
                        // retried; a failed spawn discards the download.
                        if (used < positions.Count && this.SpawnCamera(handle, positions[used++]))
                        {
                            this.seen.Add(remote);
                            placed++;
                            if (this.rounds.Fulfill(dive))
                                this.Logger.LogInfo($"Found Footage dive {dive.Number}: guarantee fulfilled.");
                            this.Broadcast(handle);
                            this.Logger.LogInfo($"Found camera {placed}/{target} spawned at {positions[used - 1]}.");
                        }
                        else
                        {
                            this.ForgetUnplaced(handle);
                        }
                    }
                    // Once positions run out, remaining choices are dropped; downloads in flight
                    // still finish and are discarded.
                    if (used >= positions.Count)
                        queue.Clear();
                    // Yields only while work is outstanding, so the loop ends in the same frame
                    // once the last camera is placed.
                    if (queue.Count > 0 || materializing > 0)
                        yield return null;
                }
                // Recordings prepared after the loop ended, e.g. because Stable failed, are never
                // left attached.
                while (prepared.Count > 0)
                    this.ForgetUnplaced(prepared.Dequeue().handle);
                if (placed > 0)
                    break;
            }
        }
        finally
        {
            // The summary is logged only while the dive is still the current, stable one.
            if (Stable())
                this.Logger.LogInfo($"Found Footage dive {dive.Number}: {placed} cameras spawned" +
                    (dive.GuaranteeDue && placed == 0 ? ", guarantee unfulfilled." : "."));
        }
    }
}
