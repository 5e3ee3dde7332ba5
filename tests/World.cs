/*
 * Test helpers: the community server stand-in on a free loopback port, a game world that loads the
 * plug-in as the start does, and a loopback server that gives one fixed reply.
 */
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using BepInEx;
using FoundFootage;
using MyceliumNetworking;
using Photon.Pun;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

internal static class Server
{
    internal static readonly string Data = Directory.CreateTempSubdirectory("server").FullName;
    internal static readonly string Url = $"http://127.0.0.1:{FreePort()}";
    private static readonly HttpClient client = new();

    static Server()
    {
        new Thread(() => Assembly.Load("CommunityServer").EntryPoint!.Invoke(null, [new[] { "--urls", Url, "--data", Data }])) { IsBackground = true }.Start();
        for (int i = 0; i < 100 && !Answers(); i++) Thread.Sleep(100);
    }

    private static bool Answers()
    {
        try { return client.GetAsync(Url + "/version").Result.IsSuccessStatusCode; }
        catch (AggregateException) { return false; }
    }

    internal static int FreePort()
    {
        TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    internal static readonly byte[] Webm = [0x1A, 0x45, 0xDF, 0xA3, 1, 2, 3];

    /// <summary>Uploads a WebM under a reason of its own and returns the server's selection of it.</summary>
    internal static SelectionResponse Upload()
    {
        string id = Guid.NewGuid().ToString("D");
        MultipartFormDataContent form = new() { { new StringContent(id), "video_id" }, { new StringContent(id), "reason" }, { new ByteArrayContent(Webm), "file", "output.webm" } };
        client.PutAsync(Url + "/videos", form).Result.EnsureSuccessStatusCode();
        string body = client.PostAsync(Url + "/v3/video/signed", JsonContent($"{{\"reason\":\"{id}\"}}")).Result.Content.ReadAsStringAsync().Result;
        return JsonUtility.FromJson<SelectionResponse>(body)!;
    }

    internal static StringContent JsonContent(string json) => new(json, Encoding.UTF8, "application/json");

    /// <summary>The fields and votes that the server stored for an upload, or null.</summary>
    internal static JsonElement? Stored(Guid id)
    {
        string file = Path.Combine(Data, id.ToString("D") + ".json");
        return File.Exists(file) ? JsonDocument.Parse(File.ReadAllText(file)).RootElement : null;
    }
}

/// <summary>
/// A room of two players with the plug-in loaded as BepInEx would, in a scene of its own that is
/// unloaded at the end.
/// </summary>
internal sealed class World : IDisposable
{
    internal readonly string Folder = Directory.CreateTempSubdirectory("game").FullName;
    internal readonly Scene Scene = SceneManager.LoadScene("test");
    internal readonly Player[] Team;
    internal string ConfigFile => Path.Combine(Folder, "config", Plugin.Id + ".cfg");

    internal World(bool host = true, string? settings = "")
    {
        Paths.BepInExRootPath = Folder;
        if (settings != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile)!);
            File.WriteAllText(ConfigFile, $"[Server]\nBaseUrl = {Server.Url}\n{settings}");
        }
        MyceliumNetwork.Join(Path.Combine(Folder, "lobby"), new CSteamID(host ? 1UL : 2UL));
        new GameObject("RecordingsHandler").AddComponent<RecordingsHandler>();
        Team = [new GameObject("Player").AddComponent<Player>(), new GameObject("Player").AddComponent<Player>()];
        PhotonNetwork.IsMasterClient = host;
        PhotonNetwork.CurrentRoom = new Photon.Realtime.Room { PlayerCount = 2 };
        MainMenuHandler.SteamLobbyHandler = new SteamLobbyHandler { LobbyOwner = new CSteamID(1) };
    }

    internal Plugin Load()
    {
        Plugin plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        Idle();
        return plugin;
    }

    /// <summary>Runs frames until no coroutine is left.</summary>
    internal static void Idle()
    {
        double end = Time.realtimeSinceStartupAsDouble + 30;
        while (Application.RunFrame() > 0 && Time.realtimeSinceStartupAsDouble < end)
            Thread.Sleep(5);
    }

    /// <summary>A local recording of one clip, as the game keeps it.</summary>
    internal static CameraRecording Record()
    {
        CameraRecording recording = new GameObject("Recording").AddComponent<CameraRecording>();
        recording.SetInfo(new VideoHandle(Guid.NewGuid()));
        Clip clip = new(new ClipID(Guid.NewGuid()), true, 1, recording) { encoded = true, local = true };
        Directory.CreateDirectory(clip.GetClipDirectory());
        File.WriteAllBytes(Path.Combine(clip.GetClipDirectory(), "output.webm"), Server.Webm);
        clip.SetValid(true);
        recording.AddNewClip(clip);
        RecordingsHandler.GetRecordings().Add(recording.videoHandle, recording);
        return recording;
    }

    /// <summary>A found recording sent by the lobby owner, attached on this client.</summary>
    internal static (VideoHandle handle, Guid video) Receive(Plugin plugin, ulong sender = 1)
    {
        VideoHandle handle = new(Protocol.MakeFound(Guid.NewGuid()));
        SelectionResponse selection = Server.Upload();
        plugin.CreateFakeVideo(handle.id.ToString("D"), JsonUtility.ToJson(selection), new RPCInfo { SenderSteamID = new CSteamID(sender) });
        Idle();
        return (handle, Guid.Parse(selection.videoId));
    }

    public void Dispose()
    {
        SceneManager.UnloadScene(Scene);
        RecordingsHandler.GetRecordings().Clear();
        PhotonNetwork.CurrentRoom = null;
    }
}

/// <summary>A loopback server that answers every request with one reply, built from its origin.</summary>
internal sealed class Reply : IDisposable
{
    private readonly HttpListener listener = new();
    internal readonly Uri Origin = new($"http://127.0.0.1:{Server.FreePort()}/");
    internal int Requests;

    internal Reply(int status, Func<Uri, string> body, string? retryAfter = null)
    {
        listener.Prefixes.Add(Origin.ToString());
        listener.Start();
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context = await listener.GetContextAsync();
                Interlocked.Increment(ref Requests);
                context.Response.StatusCode = status;
                if (retryAfter != null) context.Response.Headers["Retry-After"] = retryAfter;
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body(Origin)));
                context.Response.Close();
            }
        });
    }

    public void Dispose() => listener.Close();
}

/// <summary>Runs an IEnumerator as a coroutine, as the plug-in does.</summary>
internal sealed class Runner : MonoBehaviour
{
    internal static void Run(IEnumerator routine)
    {
        new GameObject("Runner").AddComponent<Runner>().StartCoroutine(routine);
        World.Idle();
    }
}
