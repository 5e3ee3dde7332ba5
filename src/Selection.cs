/*
 * The JSON messages of the community server's selection calls, in JsonUtility's style: serializable
 * classes with public fields named as on the wire.
 */
namespace FoundFootage;

using System;

/// <summary>
/// Asks /v3/video/signed for one recording uploaded for reason ("death" or "extract"); a null
/// language takes any.
/// </summary>
[Serializable]
public sealed class SelectionRequest
{
    public int day;
    public int playerCount;
    public string reason = "";
    public string? language;
    public int seed;
    public bool randomize;
}

/// <summary>
/// A chosen recording and the URL its WebM is fetched from.
/// </summary>
[Serializable]
public sealed class SelectionResponse
{
    public string videoId = "";
    public string url = "";
}

/// <summary>
/// Asks /v3/video/signed/batch for up to count recordings, none of excludeVideoIds.
/// </summary>
[Serializable]
public sealed class BatchSelectionRequest
{
    public string[] excludeVideoIds = [];
    public int seed;
    public int count;
    public bool randomize;
}

[Serializable]
public sealed class BatchSelectionResponse
{
    public SelectionResponse[]? clips;
}
