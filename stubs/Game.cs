// Stand-in for the game's own classes that the mod patches or calls. Each original that a patch
// replaces does one visible thing (prints a line), so a run shows whether the patch took over.
using System;
using System.Collections;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class SingletonComponent<T> : MonoBehaviour where T : SingletonComponent<T>
{
    public static T Instance;

    protected virtual void Awake() => Instance = (T)this;
}

/// <summary>The game's start-up.</summary>
public class Bootstrap : MonoBehaviour
{
    public bool finished;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator Start()
    {
        Debug.Log("Bootstrap: loading the game");
        yield return null;
        Facepunch.Manifest.Download();
        StartCoroutine(Facepunch.Manifest.UpdateManifest());
        yield return null;
        Debug.Log("Bootstrap: the game is ready");
        finished = true;
    }
}

public class Client : SingletonComponent<Client>
{
    public static Facepunch.Steamworks.Client Steam;

    private void Update() => EAC.DoUpdate();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRequestUserInformation(Network.Message packet) => Debug.Log("Client: sending the game's own user information");
}

public class LoadingScreen : SingletonComponent<LoadingScreen>
{
    public static void Show()
    {
        if (!Instance) new GameObject("LoadingScreen").AddComponent<LoadingScreen>();
        Debug.Log("Loading screen shown");
    }

    public void UpdateFromServer(string strTitle, string strSubtitle) => Debug.Log($"Loading screen: {strTitle} / {strSubtitle}");
}

public static class SteamUtil
{
    public static string betaBranch = "public";
}

public class NewsSource : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator UpdateNews()
    {
        Debug.Log("NewsSource: fetching the game's own news");
        yield break;
    }

    public void Show(Facepunch.Manifest.Story[] stories)
    {
        foreach (var story in stories) Debug.Log($"News: {story.Title} ({story.Date:yyyy-MM-dd}) {story.Text} <{story.Url}>");
    }
}

public class MainMenuSystem : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        foreach (var news in GetComponentsInChildren<NewsSource>(true)) news.StartCoroutine(news.UpdateNews());
    }

    /// <summary>Builds the main menu as the game's scene holds it; only the Community list is shown.</summary>
    public static MainMenuSystem Open()
    {
        var menu = new GameObject("MainMenu");
        GameObject Child(string name, GameObject parent)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform);
            return child;
        }
        Child("News", menu).AddComponent<NewsSource>();
        var browser = Child("ServerBrowser", menu);
        foreach (var name in new[] { "Community", "Official", "Modded", "LAN", "Favorites" })
        {
            var list = Child(name, browser);
            list.AddComponent<ServerBrowserList>();
            list.SetActive(name == "Community");
            var tab = Child(name, browser);
            tab.AddComponent<ServerBrowserCategory>();
            var text = Child("Text", tab).AddComponent<LocalizeText>();
            text.token = "server.browser." + name.ToLower();
            text.english = text.text = name;
        }
        browser.AddComponent<ServerBrowser>();
        return menu.AddComponent<MainMenuSystem>();
    }
}

public class ServerBrowser : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        Debug.Log("ServerBrowser: lists " + string.Join(", ", GetComponentsInChildren<ServerBrowserList>(true).Select(l => l.name))
            + "; tabs " + string.Join(", ", GetComponentsInChildren<ServerBrowserCategory>(true).Select(c => c.name)));
    }
}

public class ServerBrowserList : MonoBehaviour { }

public class ServerBrowserCategory : MonoBehaviour { }

/// <summary>Shows its English text when it has no token to translate.</summary>
public class LocalizeText : MonoBehaviour
{
    public string token;
    public string english;
    public string text;

    private void OnEnable()
    {
        if (string.IsNullOrEmpty(token)) text = english;
    }
}

public static class LocalPlayer
{
    public static BasePlayer Entity;
}

public class BasePlayer : MonoBehaviour
{
    public void ChatMessage(string msg) => Debug.Log($"Chat to {name}: {msg}");
}

public static class Chat
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Send(string message) => Debug.Log($"Chat sent to the server: {message}");
}

/// <summary>The game's legacy anti-cheat client.</summary>
public static class EAC
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void DoUpdate() => SendToServer(new byte[] { 1, 2, 3 }, 3);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SendToServer(byte[] message, int messageLength) => Debug.Log($"EAC: legacy output sent ({messageLength} bytes)");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnMessageReceived(Network.Message message) => Debug.Log("EAC: legacy client read a server message");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnJoinServer() => Debug.Log("EAC: legacy client joined");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnLeaveServer() => Debug.Log("EAC: legacy client left");
}

namespace Facepunch
{
    public static class Feedback
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Open() => Debug.Log("Feedback window opened");
    }

    /// <summary>The game's manifest: its news, and the download of the game's own copy.</summary>
    public class Manifest
    {
        public Story[] News;

        public class Story
        {
            public string Title;
            public DateTime Date;
            public string Text;
            public string Url;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Download() => Debug.Log("Manifest: downloading the game's manifest");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IEnumerator UpdateManifest()
        {
            Debug.Log("Manifest: updating");
            yield break;
        }
    }
}

namespace Rust
{
    public static class Global
    {
        public static Facepunch.Steamworks.Client SteamClient => global::Client.Steam;
    }

    public static class Application
    {
        public static string installPath = Environment.CurrentDirectory;
    }
}
