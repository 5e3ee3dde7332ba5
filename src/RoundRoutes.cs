/*
 * Chooses where a dive's found cameras go: the level's patrol points, taken in random order, kept
 * when they are far enough, on the ground plane, from the dive bells, their doors and the spots
 * already kept. RoundPlacement holds the camera limit that the settings allow.
 */
namespace FoundFootage;

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

internal static class RoundPlacement
{
    /// <summary>
    /// The MaxCamerasPerDive setting clamped to 1–5, e.g. 0 gives 1 and 9 gives 5.
    /// </summary>
    internal static int CameraLimit(int value) => Math.Clamp(value, 1, 5);
}

internal static class RoundRoutes
{
    /// <summary>
    /// Up to limit spots, each at least minBellDistance from every bell and bell door and
    /// minCameraSpacing from every other spot, measured on x and z only.
    /// </summary>
    internal static IReadOnlyList<Vector3> Find(Level level, DivingBell[] bells, int limit, float minBellDistance, float minCameraSpacing, Action<string> log)
    {
        List<Vector3> candidates = level.GetComponentsInChildren<PatrolPoint>().Select(point => point.transform.position).ToList();
        List<Vector3> avoid = bells.Select(bell => bell.transform.position)
            .Concat(bells.Where(bell => bell.door != null).Select(bell => bell.door!.position)).ToList();
        List<Vector3> kept = [];
        // Fisher–Yates shuffle, so each dive tries the points in a new order.
        for (int i = candidates.Count - 1; i > 0; i--)
        {
            int j = UnityEngine.Random.Range(0, i + 1);
            (candidates[i], candidates[j]) = (candidates[j], candidates[i]);
        }
        foreach (Vector3 spot in candidates)
        {
            if (kept.Count >= limit)
                break;
            if (avoid.All(other => Horizontal(spot, other) >= minBellDistance) && kept.All(other => Horizontal(spot, other) >= minCameraSpacing))
                kept.Add(spot);
        }
        log($"Found Footage spots: kept {kept.Count} of {candidates.Count} patrol points.");
        return kept;
    }

    private static float Horizontal(Vector3 a, Vector3 b) => MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z));
}
