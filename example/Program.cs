// The host's part, standing for BepInEx and the game: loads the plug-ins in <game folder>/BepInEx/plugins,
// then reads one game action a line from standard input and prints what the game shows after each.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Transporting;
using Steamworks;
using UnityEngine;

/// <summary>
/// Runs the plug-ins through a scripted session: Main reads one action per line from standard
/// input, GameHost.Do turns each action into calls on the game and network objects, and ShowChanges
/// prints what changed. GameHost has to be built first. Its fields create the network, money and
/// chat singletons, and its constructor sets the game folder before the chainloader loads the
/// plug-ins that patch those classes. A failed action is reported, the session goes on, and the
/// screen is still checked after it. Players and the local player live in the game's static
/// PlayerManager list and Player.LocalPlayer, which Stop clears together with GameHost's item
/// table.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        // The first argument is the game folder, relative to the working directory; without one, a
        // folder named game is used.
        var game = new GameHost(args.Length > 0 ? args[0] : "game");
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // Blank lines and lines starting with # are skipped, with no echo and no screen check.
            if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            // Actions that reach the plug-in by reflection wrap its exceptions in
            // TargetInvocationException, so the inner message is printed; a failure never ends the
            // loop.
            try { game.Do(line); }
            catch (Exception e) { Console.WriteLine("! " + (e.InnerException ?? e).Message); }
            // Runs after every action, failed or not, so changes made before an exception still
            // show.
            game.ShowChanges();
        }
    }
}

public class GameHost
{
    /// <summary>
    /// Field initializers run before the constructor body, so these objects register themselves as
    /// the game's singletons before any plug-in loads.
    /// </summary>
    public readonly NetworkManager Network = new NetworkManager();
    public readonly MoneyManager Money = new MoneyManager();
    public readonly Server Server = new Server();
    public readonly OnlineChatManager Chat = new OnlineChatManager();
    public readonly PlayerThinking Thinking = new PlayerThinking();
    public readonly Dictionary<string, Item> Items = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// How many of Chat.Lines have been printed; Stop never clears the chat, so this count stays in
    /// range.
    /// </summary>
    private int _chatShown;
    /// <summary>
    /// The last screen printed; null makes the next ShowChanges print the screen even if it is
    /// unchanged.
    /// </summary>
    private string _screenShown;

    public GameHost(string gameFolder)
    {
        // Must be set before Paths.PluginPath or any plug-in's config path is read, since both are
        // built from it.
        Paths.GameRootPath = Path.GetFullPath(gameFolder);
        // Creating it registers the instance whose box ChatManager.Box returns, which type and
        // enter need.
        new ChatManager();
        Directory.CreateDirectory(Paths.PluginPath);
        Chainloader.Start(Paths.PluginPath);
    }

    public Player Find(string name)
    {
        return PlayerManager.Players.Find(p => string.Equals(p.SteamName, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException("Nobody here is called " + name);
    }

    public void Do(string line)
    {
        // Empty entries are dropped, so extra spaces do no harm; w[0] always exists because Main
        // skips blank lines.
        string[] w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        string Rest(int from) => string.Join(" ", w.Skip(from));
        // A missing number counts as 0, so "earn Ann" adds nothing; a word that is not a number
        // throws FormatException.
        int Number(int at) => w.Length > at ? int.Parse(w[at]) : 0;

        switch (w[0].ToLowerInvariant())
        {
            case "host": Host(w[1], ulong.Parse(w[2]), w.Length > 3 ? Rest(3) : "Save1"); break;
            // A joiner runs the plug-in's handshake unless the fourth word is exactly unmodded.
            case "join": Join(w[1], ulong.Parse(w[2]), w.Length < 4 || w[3] != "unmodded"); break;
            case "leave": Leave(Find(w[1])); break;
            case "earn": Money.AddMoney(Number(2), Find(w[1]), Currency.Money); break;
            case "lose": Money.RemoveMoney(Number(2), Find(w[1]), Currency.Money); break;
            case "pickup": Item(w[2], Number(3)).PickUp(Find(w[1])); break;
            // Unlike pickup, hand needs an item that is already known, or the dictionary lookup
            // throws.
            case "hand": Items[w[2]].SetSyncedHolder(Find(w[1])); break;
            // Once sold, the item is forgotten, so a later pickup of the same name makes a fresh
            // item with the new worth.
            case "sell": Money.SellItem(Item(w[1], Number(2))); Items.Remove(w[1]); break;
            case "boss": Boss(w[1], Number(2), w[3], Number(4)); break;
            case "buy": Buy(Find(w[1]), w[2], Number(3)); break;
            case "chat": Say(Find(w[1]), Rest(2)); break;
            case "type": ChatManager.IsTyping = true; ChatManager.Box.text = Rest(1); break;
            case "tab": Frame(KeyCode.Tab); break;
            case "enter": ChatManager.IsTyping = false; Say(Player.LocalPlayer, ChatManager.Box.text); ChatManager.Box.text = ""; break;
            case "save": SaveManager.SaveServer(); break;
            case "backup": Backup(Path.Combine(Paths.GameRootPath, w[1])); break;
            case "stop": Stop(); break;
            case "look": _screenShown = null; break;
            default: throw new ArgumentException("There is no action called " + w[0]);
        }
    }

    private void Host(string name, ulong steamId, string save)
    {
        SaveManager.SaveName = save;
        Network.ServerManager.StartConnection();
        // Starting the client connects it to the server, and that connection becomes the host
        // player's Owner below.
        Network.ClientManager.StartConnection();
        SteamManager.CurrentLobbyID = new CSteamID(steamId);
        Player.LocalPlayer = AddPlayer(name, steamId, Network.ClientManager.Connection);
        // The money manager starts only after the local player exists, so anything hooked into
        // these calls can already find the host.
        Money.OnStartServer();
        Money.OnStartClient();
    }

    private Player AddPlayer(string name, ulong steamId, NetworkConnection owner)
    {
        var player = new Player { name = name, SteamName = name, SteamID = steamId, Owner = owner };
        PlayerManager.Players.Add(player);
        return player;
    }

    private void Join(string name, ulong steamId, bool modded)
    {
        Player player = AddPlayer(name, steamId, Network.ServerManager.Connect());
        player.Other = new OtherPlayer();
        player.Other.SetPlayerName(name);
        if (modded) Handshake(player.Owner);
    }

    /// A modded player's client sends the plug-in's handshake, as its own copy of the plug-in does.
    public static void Handshake(NetworkConnection conn, int? version = null)
    {
        // Resolved by name at run time, so the host needs no compile-time reference to the
        // plug-in; it throws if the type can't be found.
        Type net = Type.GetType("NoSharedMoney.Net, NoSharedMoney", true);
        Type type = net.Assembly.GetType("NoSharedMoney.ModHandshakeBroadcast", true);
        object message = Activator.CreateInstance(type);
        // The version defaults to the plug-in's own ProtocolVersion; passing another number acts
        // like a client running a different copy.
        type.GetField("Version").SetValue(message, version ?? net.GetField("ProtocolVersion").GetValue(null));
        // The message type is known only at run time, so Broadcast is closed over it by
        // reflection, and the channel is passed explicitly because reflection fills in no
        // defaults.
        typeof(NetworkConnection).GetMethod("Broadcast").MakeGenericMethod(type).Invoke(conn, new[] { message, Channel.Reliable });
    }

    private void Leave(Player player)
    {
        PlayerManager.Players.Remove(player);
        Network.ServerManager.Disconnect(player.Owner);
    }

    private Item Item(string name, int worth)
    {
        // Get-or-create by name; worth is used only when the item is created.
        if (!Items.TryGetValue(name, out Item item))
            Items[name] = item = new Item { name = name, TotalWorth = worth };
        return item;
    }

    private void Boss(string trophy, int trophyWorth, string meat, int meatWorth)
    {
        // SpawnBossTrophy clones both templates, so the table keeps the spawned copies, the trophy
        // at index 0 and the meat at 1.
        BossManager.SpawnBossTrophy(new Item { name = trophy, TotalWorth = trophyWorth }, new Item { name = meat, TotalWorth = meatWorth });
        Items[trophy] = BossManager.Spawned[0];
        Items[meat] = BossManager.Spawned[1];
    }

    private void Buy(Player buyer, string rpc, int cost)
    {
        // The boat terminal sends the part the buyer is holding.
        if (rpc.StartsWith("BuyBoat", StringComparison.Ordinal))
        {
            // "BuyBoatMotor".Substring(3) gives a part named BoatMotor, which the buyer picks up
            // so it has a holder before the RPC receives it.
            Item part = Item(rpc.Substring(3), 0);
            part.PickUp(buyer);
            Server.Call(rpc, cost, part);
        }
        else
        {
            // rpc must be the full RPC name, such as BuyItem, because Server.Call matches the name
            // between the underscores.
            Server.Call(rpc, cost, buyer);
        }
    }

    private void Say(Player sender, string text)
    {
        if (DazedCommands.IsServerCommand(text))
            Console.WriteLine($"(the game takes '{text}' as one of its own commands)");
        else
            Server.Call("SendChatMessage", text, sender.Owner);
    }

    private void Frame(KeyCode key)
    {
        // Tab is held for exactly this frame: plug-ins update first, then the game's journal
        // input, then the key is released.
        Input.Press(key);
        Chainloader.Update();
        Thinking.Update();
        Input.EndFrame();
    }

    private static void Backup(string folder)
    {
        Type companions = AppDomain.CurrentDomain.GetAssemblies()
            .Select(a => a.GetType("SaveBackups.Companions")).FirstOrDefault(t => t != null);
        // SaveBackups is found by searching the loaded assemblies; its static Backup gets the
        // current save name and a folder under the game root.
        if (companions == null)
            Console.WriteLine("(SaveBackups is not installed, so there is nothing to back up with)");
        else
            companions.GetMethod("Backup").Invoke(null, new object[] { SaveManager.SaveName, folder });
    }

    private void Stop()
    {
        Network.ServerManager.StopConnection();
        Network.ClientManager.StopConnection();
        Money.OnStopClient();
        // Chat lines and the money total are left as they are.
        PlayerManager.Players.Clear();
        Player.LocalPlayer = null;
        Items.Clear();
    }

    /// The host's money display, each nameplate, what each modded player's client was last told, the chat
    /// box and the journal.
    public string Screen()
    {
        var screen = new StringBuilder("money " + PlayerUI.Shown);
        foreach (Player p in PlayerManager.Players)
        {
            // Newlines are flattened so that a nameplate of several lines stays on one screen
            // line.
            if (p.Other != null) screen.Append(" | nameplate " + p.Other.Shown.Replace("\n", " "));
            // Only remote connections collect broadcasts, so the host never gets a client line;
            // the last MoneySyncBroadcast stands for what that client shows now.
            object told = p.Owner.Received.LastOrDefault(m => m.GetType().Name == "MoneySyncBroadcast");
            if (told != null) screen.Append($" | {p.SteamName}'s client shows ${told.GetType().GetField("Money").GetValue(told)}");
        }
        if (ChatManager.IsTyping) screen.Append(" | chat box: " + ChatManager.Box.text);
        if (Thinking.JournalOpen) screen.Append(" | journal open");
        return screen.ToString();
    }

    public void ShowChanges()
    {
        for (; _chatShown < Chat.Lines.Count; _chatShown++)
            Console.WriteLine("[chat] " + Chat.Lines[_chatShown]);

        string screen = Screen();
        if (screen != _screenShown) Console.WriteLine("[screen] " + (_screenShown = screen));
    }
}
