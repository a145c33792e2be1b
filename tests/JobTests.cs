/*
 * Drives each plug-in feature end to end through the host's text commands, then checks wallets,
 * the game's own money total, chat and files.
 */
using System.IO;
using System.Linq;
using NoSharedMoney;
using Xunit;

/// One short test a job.
public class JobTests : GameTest
{
    [Fact]
    public void StartHooksEveryPatchTarget()
    {
        // The start log must report every purchase path hooked and no failure messages.
        Assert.Contains("Hooked 8/8 purchase paths", StartLog);
        Assert.DoesNotContain("Could not", StartLog);
        Assert.DoesNotContain("missing", StartLog);
    }

    [Fact]
    public void EarningsAndSpendingLandInTheNamedWalletAndClientsLeaveThemToTheServer()
    {
        Do("host Alice 1", "join Bob 2", "earn Bob 50", "lose Bob 20");
        Assert.Equal(30, Money("Bob"));
        Assert.Equal(0, Money("Alice"));

        // Once the server is gone this is only a client, which changes nothing.
        Game.Network.ServerManager.StopConnection();
        // Neither Bob's wallet nor the game's total moves.
        Do("earn Bob 5", "earn Alice 5");
        Assert.Equal(30, Money("Bob"));
        Assert.Equal(0, MoneyManager.Money);
    }

    [Fact]
    public void SalePaysWhoHeldTheItemAndUnclaimedSalesFollowTheSetting()
    {
        // Bob held the tuna, so its 40 goes to him; the boot had no holder, so its 5 goes to the
        // host Alice.
        Do("host Alice 1", "join Bob 2", "pickup Bob Tuna 40", "sell Tuna", "sell Boot 5");
        Assert.Equal(40, Money("Bob"));
        Assert.Equal(5, Money("Alice"));

        Plugin.UnclaimedSalesGoToHost.Value = false;
        // With the setting off, an unheld sale pays nobody.
        Do("sell Boot 5");
        Assert.Equal(5, Money("Alice"));
    }

    [Fact]
    public void SharedSalesAreSplitOrDuplicatedAsTheSettingsSay()
    {
        ThreePlayers();
        // Boss loot is known from the trophy's prefab, and sold as its "(Clone)".
        Do("boss Tooth 100 Meat 30", "pickup Bob Tooth", "sell Tooth");
        // The 100 is split three ways, 33 each, and the leftover 1 goes to the seller Bob: Alice
        // 133, Bob 34, Carol 33.
        Assert.Equal(new[] { 133, 34, 33 }, new[] { Money("Alice"), Money("Bob"), Money("Carol") });

        Plugin.DuplicateBossMoney.Value = true;
        // Duplicated boss money pays the full 30 to every player instead of splitting it.
        Do("pickup Carol Meat", "sell Meat");
        Assert.Equal(new[] { 163, 64, 63 }, new[] { Money("Alice"), Money("Bob"), Money("Carol") });

        Plugin.ShareAllMoney.Value = true;
        Plugin.SplitSharedMoney.Value = false;
        // ShareAllMoney makes an ordinary sale shared too, and without splitting each player gets
        // the whole 10.
        Do("pickup Carol Tuna 10", "sell Tuna");
        Assert.Equal(new[] { 173, 74, 73 }, new[] { Money("Alice"), Money("Bob"), Money("Carol") });
    }

    [Fact]
    public void PurchaseIsChargedToItsBuyerAndRefusedWhenTheyCannotPay()
    {
        // Bob pays 20 of his 30; the bait then costs 20 against his 10 and is refused, while
        // Alice's wallet is never touched.
        Do("host Alice 1", "join Bob 2", "earn Alice 100", "earn Bob 30", "buy Bob BuyItem 20", "buy Bob BuyBait 20");
        Assert.Equal(10, Money("Bob"));
        Assert.Equal(100, Money("Alice"));
    }

    [Fact]
    public void BoatPartIsSplitBetweenEveryoneAndRefusedWhenSomeoneCannotPay()
    {
        ThreePlayers();
        // The 100 motor costs 33 each, plus the leftover 1 for the buyer: Alice pays 34 of 100,
        // Bob and Carol 33 of their 50.
        Do("earn Bob 50", "earn Carol 50", "buy Alice BuyBoatMotor 100");
        Assert.Equal(new[] { 66, 17, 17 }, new[] { Money("Alice"), Money("Bob"), Money("Carol") });

        // The 60 radar needs 20 from each, but Bob and Carol have only 17, so the whole purchase
        // is refused and nobody pays.
        Do("buy Bob BuyBoatRadar 60");
        Assert.Equal(new[] { 66, 17, 17 }, new[] { Money("Alice"), Money("Bob"), Money("Carol") });
    }

    [Fact]
    public void PayMovesMoneyAndAnnouncesIt()
    {
        Do("host Alice 1", "join Bob 2", "earn Alice 100", "chat Alice /pay Bob 40");
        Assert.Equal(60, Money("Alice"));
        Assert.Equal(40, Money("Bob"));
        Assert.Equal("Alice paid Bob $40.", LastChat);
    }

    [Fact]
    public void TabCompletesAndCyclesPayeeNames()
    {
        Do("host Alice 1", "join Bob 2", "join Carol 3", "type /pay ca", "tab");
        Assert.Equal("/pay Carol ", ChatManager.Box.text);

        // With no partial name, repeated tabs walk through the other players and wrap around, and
        // the tab never opens the journal.
        Do("type /pay", "tab", "tab");
        Assert.Equal("/pay Carol ", ChatManager.Box.text);
        Do("tab");
        Assert.Equal("/pay Bob ", ChatManager.Box.text);
        Assert.False(Game.Thinking.JournalOpen);

        // A completed name with a space in it still moves on to the next match.
        Game.Find("Carol").SteamName = "Carol Ann";
        Do("type /pay", "tab", "tab");
        Assert.Equal("/pay Carol Ann ", ChatManager.Box.text);
        Do("tab");
        Assert.Equal("/pay Bob ", ChatManager.Box.text);
    }

    [Fact]
    public void WalletsSurviveSaveStopAndNewHost()
    {
        Do("host Alice 1 Lake Save", "join Bob 2", "earn Alice 70", "earn Bob 30", "save");
        // The game's save stores the sum of all wallets, 70 + 30, while the host's own total is
        // back at 70 afterward.
        Assert.Equal("money=100", File.ReadAllText(Path.Combine(Folder, "Saves", "Lake Save", "save.txt")).Trim());
        Assert.Equal(70, MoneyManager.Money);

        Do("stop", "host Alice 1 Lake Save", "join Bob 2");
        Assert.Equal(70, Money("Alice"));
        Assert.Equal(30, Money("Bob"));
    }

    [Fact]
    public void ModdedClientGetsItsOwnBalanceAndEveryonesOnNameplates()
    {
        Do("host Alice 1", "join Bob 2", "join Carol 3 unmodded", "earn Alice 10", "earn Bob 25");
        // The host sees its own balance; Bob's nameplate shows his balance under his name at 70%
        // size, and his connection got his 25 in a sync message.
        Assert.Equal("$10", PlayerUI.Shown);
        Assert.Equal("Bob\n<size=70%>$25</size>", Game.Find("Bob").Other.Shown);
        Assert.Equal(25, Game.Find("Bob").Owner.Received.OfType<MoneySyncBroadcast>().Last().Money);

        // Another protocol is not taken as the plug-in.
        GameHost.Handshake(Game.Find("Carol").Owner, Net.ProtocolVersion + 1);
        // Carol answered with a different protocol version, so she still gets no sync messages.
        Do("earn Carol 5");
        Assert.Empty(Game.Find("Carol").Owner.Received.OfType<MoneySyncBroadcast>());
    }

    [Fact]
    public void SaveBackupsBacksTheWalletsUpWithTheSave()
    {
        Assert.Contains("Registered with SaveBackups", StartLog);
        // A backup taken after a save holds the wallets file in its own folder.
        Do("host Alice 1", "earn Alice 42", "save", "backup backups/one");
        Assert.Contains("42", File.ReadAllText(Path.Combine(Folder, "backups", "one", "nosharedmoney", "wallets.json")));
    }
}
