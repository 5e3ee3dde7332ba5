/*
 * Stand-in for Steamworks.NET: a Steam id.
 */
namespace Steamworks
{
    public readonly record struct CSteamID(ulong m_SteamID)
    {
        public static readonly CSteamID Nil = default;
    }
}

/*
 * Stand-in for TextMesh Pro: a label.
 */
namespace TMPro
{
    public sealed class TextMeshProUGUI : UnityEngine.MonoBehaviour
    {
        public string text { get; set; } = "";
    }
}
