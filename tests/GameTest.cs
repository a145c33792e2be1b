/*
 * Starts the plug-in once for the whole run inside a throwaway folder, then gives every test the
 * same running host, reset to a stopped game and default settings. Because that host and the
 * plug-in's settings are static and shared, tests must run one at a time.
 */
using System;
using System.IO;
using System.Linq;
using NoSharedMoney;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The plug-in, with SaveBackups beside it, started once through the example host as BepInEx would start
/// it; each test begins from a stopped game with the default settings.
/// </summary>
public abstract class GameTest
{
    /// <summary>
    /// A new temporary folder for each run, so the copied plug-ins and saves never meet those of an
    /// earlier run.
    /// </summary>
    protected static readonly string Folder = Path.Combine(Path.GetTempPath(), "nosharedmoney-tests-" + Guid.NewGuid().ToString("N"));
    protected static readonly GameHost Game;
    protected static readonly string StartLog;

    static GameTest()
    {
        string plugins = Path.Combine(Folder, "BepInEx", "plugins");
        Directory.CreateDirectory(plugins);
        foreach (string dll in new[] { "NoSharedMoney.dll", "Newtonsoft.Json.dll", "SaveBackups.dll" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, dll), Path.Combine(plugins, dll));

        TextWriter console = Console.Out;
        var log = new StringWriter();
        // Console output is captured only while the host starts, and is restored in finally even
        // if starting throws, so StartLog holds just the start messages.
        Console.SetOut(log);
        try { Game = new GameHost(Folder); }
        finally { Console.SetOut(console); }
        StartLog = log.ToString();
    }

    protected GameTest()
    {
        // xUnit builds a new instance for every test, so this reset runs before each one, and the
        // game is stopped before the wallet and save folders are deleted.
        Game.Do("stop");
        foreach (string folder in new[] { "NoSharedMoney", "Saves" })
            if (Directory.Exists(Path.Combine(Folder, folder))) Directory.Delete(Path.Combine(Folder, folder), true);

        Plugin.EnablePayCommand.Value = true;
        Plugin.ShareAllMoney.Value = false;
        Plugin.ShareBossMoney.Value = true;
        Plugin.DuplicateBossMoney.Value = false;
        Plugin.SplitSharedMoney.Value = true;
        Plugin.SplitBoatCosts.Value = true;
        Plugin.UnclaimedSalesGoToHost.Value = true;
        Plugin.ShowBalancesOnNameplates.Value = true;

        ChatManager.IsTyping = false;
        Game.Thinking.JournalOpen = false;
        Game.Chat.Lines.Clear();
    }

    protected static void Do(params string[] lines)
    {
        foreach (string line in lines) Game.Do(line);
    }

    protected static int Money(string name) => Wallets.Get(Game.Find(name));

    /// <summary>
    /// Null when nothing has been said yet.
    /// </summary>
    protected static string LastChat => Game.Chat.Lines.LastOrDefault();

    /// Alice hosts with 100; Bob and Carol join with the plug-in.
    protected static void ThreePlayers()
    {
        Do("host Alice 1", "join Bob 2", "join Carol 3", "earn Alice 100");
    }
}
