// Stand-in for the game itself, which can't be had here: the classes and members that NoSharedMoney reads or
// patches, with plain bodies that do what the game would. Patched methods are kept from being inlined, so the
// patches take.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using FishNet.Connection;
using Steamworks;
using TMPro;
using UnityEngine;

public enum Currency { Money, Tokens }

public enum BossType { None, Boss }

public class Player : MonoBehaviour
{
    public static Player LocalPlayer;

    public NetworkConnection Owner;
    public ulong SteamID;
    public string SteamName;
    public bool IsDeinitializing;
    public OtherPlayer Other;
}

public static class PlayerManager
{
    public static readonly List<Player> Players = new List<Player>();
}

public class Item : MonoBehaviour
{
    public Player Holder;
    public Player SyncedHolder;
    public Player LastHolder;
    public Currency Currency = Currency.Money;
    public int TotalWorth;
    public Creature Creature;

    public string GetName() => name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PickUp(Player player)
    {
        Holder = SyncedHolder = player;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSyncedHolder(Player newHolder)
    {
        if (SyncedHolder != null) LastHolder = SyncedHolder;
        Holder = SyncedHolder = newHolder;
    }
}

public class Creature : MonoBehaviour
{
    public BossType BossType;
#pragma warning disable CS0169, CS0649 // Filled from the game's creature data.
    private Item _spawnOnDeath;
    private Item _meat;
#pragma warning restore CS0169, CS0649
}

public static class GameInfo
{
    public static readonly List<Creature> Creatures = new List<Creature>();
    public static int AllCreatureCount => Creatures.Count;
    public static Creature GetCreature(int index) => Creatures[index];
}

public static class BossManager
{
    /// What the last boss left behind.
    public static readonly List<Item> Spawned = new List<Item>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SpawnBossTrophy(Item trophy, Item meat)
    {
        Spawned.Clear();
        // The stub's Instantiate only makes a shallow copy of the item's fields and names it with
        // "(Clone)" on the end, whereas Unity's copies the whole GameObject, its components and
        // children, into the scene.
        Spawned.Add(UnityEngine.Object.Instantiate(trophy));
        Spawned.Add(UnityEngine.Object.Instantiate(meat));
    }
}

public class MoneyManager : MonoBehaviour
{
    public static MoneyManager Instance;

    // The one money total that every player shares.
    private static int _money;

    public static event Action OnItemSold;

    /// <summary>
    /// The constructor can set Instance because this stub's MonoBehaviour is a plain class made
    /// with new, whereas Unity does not support creating a MonoBehaviour with new and attaches it
    /// to a GameObject instead.
    /// </summary>
    public MoneyManager() { Instance = this; }

    public static int Money => _money;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddMoney(int amount, Player player, Currency currency)
    {
        if (currency == Currency.Money) Change(_money + amount);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveMoney(int amount, Player player, Currency currency)
    {
        if (currency == Currency.Money) Change(_money - amount);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SellItem(Item item)
    {
        AddMoney(item.TotalWorth, item.Holder, item.Currency);
        OnItemSold?.Invoke();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAfford(int cost, Currency currency)
    {
        return currency != Currency.Money || cost <= _money;
    }

    private void Change(int money)
    {
        int old = _money;
        _money = money;
        OnChangeMoney(old, money, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnChangeMoney(int prev, int next, bool asServer)
    {
        PlayerUI.SetMoney(next, Math.Abs(next - prev), next > prev, Currency.Money);
    }

    // The coin sound, played on that player's client; there is no sound here.
    private void PlayMoneySounds(bool increase, Player player) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStartServer() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStartClient() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStopClient() { }
}

public static class PlayerUI
{
    /// The money display on the local player's screen.
    public static string Shown = "$0";

    public static void SetMoney(int money, int amount, bool increase, Currency currency)
    {
        if (currency == Currency.Money) Shown = "$" + money;
    }
}

public static class SaveManager
{
    public static string SaveName = "Save1";

    public static string FolderFor(string saveName) => Path.Combine(Paths.GameRootPath, "Saves", saveName);

    /// Writes the current save, with the money total, into its folder.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SaveServer()
    {
        string folder = FolderFor(SaveName);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "save.txt"), "money=" + MoneyManager.Money + "\n");
    }
}

public class Server : MonoBehaviour
{
    /// FishNet's part: runs the server body of the RPC with this name.
    public void Call(string rpc, params object[] args)
    {
        foreach (MethodInfo method in GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic))
        {
            if (method.Name.StartsWith("RpcLogic___" + rpc + "___", StringComparison.Ordinal))
            {
                method.Invoke(this, args);
                return;
            }
        }
        throw new ArgumentException("There is no RPC named " + rpc);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RpcLogic___BuyItem___2166136261(int cost, Player player) => Spend(cost, player);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RpcLogic___BuyBait___1390247553(int cost, Player player) => Spend(cost, player);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RpcLogic___BuyAttachment___3916478262(int cost, Player player) => Spend(cost, player);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RpcLogic___BuyBulletUpgrade___2404836811(int cost, Player player) => Spend(cost, player);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RpcLogic___BuySharpnessUpgrade___871390215(int cost, Player player) => Spend(cost, player);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RpcLogic___UnlockPocket___3041893517(int cost, Player player) => Spend(cost, player);

    // The boat terminal sends the part being fitted, not the player at it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RpcLogic___BuyBoatMotor___1823554310(int cost, Item part) => Spend(cost, null);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RpcLogic___BuyBoatRadar___2758413951(int cost, Item part) => Spend(cost, null);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RpcLogic___SendChatMessage___2971370318(string message, NetworkConnection conn)
    {
        Player sender = PlayerManager.Players.Find(p => p.Owner == conn);
        OnlineChatManager.Instance.SendChatMessage(SteamManager.CurrentLobbyID.m_SteamID, (sender?.SteamName ?? "?") + ": " + message);
    }

    private static void Spend(int cost, Player player)
    {
        if (MoneyManager.Instance.CanAfford(cost, Currency.Money))
            MoneyManager.Instance.RemoveMoney(cost, player, Currency.Money);
    }
}

public class ChatManager : MonoBehaviour
{
    private static ChatManager _instance;
    private TMP_InputField _chatInputField = new TMP_InputField();

    public static bool IsTyping;

    public ChatManager() { _instance = this; }

    /// The local player's chat box.
    public static TMP_InputField Box => _instance._chatInputField;
}

public class OnlineChatManager : MonoBehaviour
{
    public static OnlineChatManager Instance;

    public OnlineChatManager() { Instance = this; }

    /// What the lobby's chat shows.
    public readonly List<string> Lines = new List<string>();

    public void SendChatMessage(ulong lobbyId, string text) => Lines.Add(text);
}

public static class SteamManager
{
    public static CSteamID CurrentLobbyID;
}

public static class DazedCommands
{
    /// The game runs its own slash commands itself, and they never reach the chat.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsServerCommand(string fullCommand) => fullCommand.StartsWith("/", StringComparison.Ordinal);
}

public class PlayerThinking : MonoBehaviour
{
    public bool JournalOpen;

    public void Update() => ThinkingInput();

    // Tab opens and closes the journal.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ThinkingInput()
    {
        // Here GetKeyDown is true only for keys the host has passed to Input.Press, until
        // Input.EndFrame clears them, whereas Unity reads the real keyboard for the frame the key
        // went down.
        if (Input.GetKeyDown(KeyCode.Tab)) JournalOpen = !JournalOpen;
    }
}

public class OtherPlayer : MonoBehaviour
{
    private TextMeshProUGUI _nameText = new TextMeshProUGUI();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPlayerName(string playerName) => _nameText.text = playerName;

    /// What the nameplate over this player's head shows.
    public string Shown => _nameText.text;
}
