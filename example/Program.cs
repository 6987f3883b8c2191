// The host's part: what the preloader and the game do. Arguments: a SteamId and a name, to load
// Steam. Then one event a line from standard input (see README.md).
using System;
using Network;
using UnityEngine;

// Must run before the Bootstrap object is created, so patching has already run when
// PlayerLoop.Step first calls its Start.
Doorstop.Entrypoint.Start();
if (args.Length == 2) Client.Steam = new Facepunch.Steamworks.Client(ulong.Parse(args[0]), args[1]);

var bootstrap = new GameObject("Bootstrap").AddComponent<Bootstrap>();
new GameObject("Client").AddComponent<Client>();
while (!bootstrap.finished) PlayerLoop.Step();

for (string line; (line = Console.ReadLine()) != null;)
{
    // With a count of 2, all text after the first space stays one word, so "chat hi all" sends "hi
    // all"; with no argument, words[^1] is the command itself.
    var words = line.Trim().Split(' ', 2);
    MainMenuSystem menu = null;
    switch (words[0])
    {
        case "menu":
            menu = MainMenuSystem.Open();
            break;
        case "spawn":
            LocalPlayer.Entity = new GameObject(Client.Steam?.Username ?? "Player").AddComponent<BasePlayer>();
            break;
        case "f7":
            Facepunch.Feedback.Open();
            break;
        case "chat":
            Chat.Send(words[^1]);
            break;
        case "connect":
            Net.cl.connection = new Connection { ipaddress = Environment.GetEnvironmentVariable("SERVER_ADDRESS") ?? "127.0.0.1:28015" };
            Client.Instance.OnRequestUserInformation(new Message { peer = Net.cl });
            EAC.OnJoinServer();
            break;
        case "eac":
            var data = Convert.FromHexString(words[^1]);
            // NetRead.MemoryStreamWithSize reads the 32-bit length prefix first, so "eac 0a0b"
            // arrives as a 2-byte stream.
            EAC.OnMessageReceived(new Message { peer = Net.cl, read = new NetRead([.. BitConverter.GetBytes((uint)data.Length), .. data]) });
            break;
        case "leave":
            EAC.OnLeaveServer();
            Net.cl.Disconnect("Left the server");
            break;
    }
    // Five frames follow every line, even an unknown command, so the Updates and coroutines that
    // the command sets off run before the next line is read.
    for (var frame = 0; frame < 5; frame++) PlayerLoop.Step();
    // menu is null unless the command was menu, and Object's implicit bool turns null into false,
    // so tabs are printed only then, inactive ones included.
    foreach (var tab in menu ? menu.GetComponentsInChildren<ServerBrowserCategory>(true) : [])
        Console.WriteLine($"Tab {tab.name}: {tab.transform.Find("Text").GetComponent<LocalizeText>().text}");
}
