/*
 * Checks the edge rules the features rest on: pay command errors, who gets a split remainder,
 * refused buyerless purchases, reader bounds, the order used to find a sale's holder, and failing
 * saves.
 */
using System;
using System.IO;
using System.Reflection;
using FishNet.Serializing;
using NoSharedMoney;
using Xunit;

/// The rules that the jobs rest on.
public class RuleTests : GameTest
{
    /// <summary>
    /// Each wrong command gets its own answer and moves no money; the id 1 is Alice's own, a name
    /// matches regardless of case, and a word that only starts with pay is plain chat.
    /// </summary>
    [Theory]
    [InlineData("/pay Bob", "Usage: /pay <name or steam id> <amount>   (or !pay)")]
    [InlineData("/pay Bob 1.5", "'1.5' is not a number.")]
    [InlineData("/pay Bob 0", "You can only send a positive amount.")]
    [InlineData("/pay Zed 5", "No player here matches 'Zed'.")]
    [InlineData("/pay o 5", "No player here matches 'o'.")]
    [InlineData("/pay 1 5", "You cannot pay yourself.")]
    [InlineData("!pay bob 101", "You only have $100.")]
    [InlineData("!payroll 5", "Alice: !payroll 5")]
    public void PayAnswersEachMistake(string message, string answer)
    {
        Do("host Alice 1", "join Bob 2", "join Carol 3", "earn Alice 100", "chat Alice " + message);
        Assert.Equal(answer, LastChat);
        Assert.Equal(100, Money("Alice"));
        Assert.Equal(0, Money("Bob"));
    }

    [Fact]
    public void SplitRemainderGoesToTheFirstPlayerWhenTheSellerHasLeft()
    {
        ThreePlayers();
        // Dan held the tooth but left, so the leftover 1 of 100 split three ways goes to the first
        // player, Alice.
        Do("join Dan 4", "boss Tooth 100 Meat 1", "pickup Dan Tooth", "leave Dan", "sell Tooth");
        Assert.Equal(new[] { 134, 33, 33 }, new[] { Money("Alice"), Money("Bob"), Money("Carol") });
    }

    [Fact]
    public void PurchaseWithNoBuyerIsRefused()
    {
        Do("host Alice 1", "earn Alice 100");
        // The purchase arrives with no buyer, so it is refused and neither Alice's wallet nor the
        // game's total changes.
        Game.Server.Call("BuyBoatMotor", 10, new Item { name = "BoatMotor" });
        Assert.Equal(100, Money("Alice"));
        Assert.Equal(100, MoneyManager.Money);
    }

    [Fact]
    public void BalancesReaderKeepsToItsBounds()
    {
        Net.RegisterSerializers();
        // Writes a message with count ids and one more money entry than ids.
        byte[] Written(int count)
        {
            var writer = new Writer();
            GenericWriter<BalancesBroadcast>.Write(writer, new BalancesBroadcast { Ids = new ulong[count], Money = new int[count + 1] });
            return writer.ToArray();
        }

        // 64 entries read back; 65, or a negative count, reads as empty.
        Assert.Equal(64, GenericReader<BalancesBroadcast>.Read(new Reader(Written(64))).Ids.Length);
        Assert.Empty(GenericReader<BalancesBroadcast>.Read(new Reader(Written(65))).Ids);
        Assert.Empty(GenericReader<BalancesBroadcast>.Read(new Reader(BitConverter.GetBytes(-1))).Money);
    }

    [Fact]
    public void SaleHolderIsTheHolderThenSyncedHolderThenLastRecordedThenTheGamesLastHolder()
    {
        ThreePlayers();
        Do("pickup Bob A 1", "hand Carol A", "pickup Bob B 10", "pickup Bob C 100");
        // A has no current or synced holder, and its last recorded holder is Carol, who was handed
        // it, so its 1 goes to her even though the game's LastHolder is Alice.
        Game.Items["A"].Holder = Game.Items["A"].SyncedHolder = null;
        Game.Items["A"].LastHolder = Game.Find("Alice");
        Game.Items["B"].Holder = null;
        // B's synced holder Carol gets its 10; C is still held by Bob, which beats its synced
        // holder, so Bob gets 100.
        Game.Items["B"].SyncedHolder = Game.Find("Carol");
        Game.Items["C"].SyncedHolder = Game.Find("Carol");
        Do("sell A", "sell B", "sell C");
        Assert.Equal(new[] { 100, 100, 11 }, new[] { Money("Alice"), Money("Bob"), Money("Carol") });

        Do("pickup Bob D 1000");
        Game.Items["D"].Holder = Game.Items["D"].SyncedHolder = null;
        Game.Items["D"].LastHolder = Game.Find("Carol");
        // With the records cleared, only the game's LastHolder is left, so Carol gets the 1000.
        Ownership.Clear();
        Do("sell D");
        Assert.Equal(1011, Money("Carol"));
    }

    [Fact]
    public void GamesTotalIsPutBackWhenItsSaveThrows()
    {
        Do("host Alice 1 Broken", "join Bob 2", "earn Alice 10", "earn Bob 20");
        Directory.CreateDirectory(Path.Combine(Folder, "Saves"));
        // A file where the save's folder belongs makes the save throw.
        File.WriteAllText(Path.Combine(Folder, "Saves", "Broken"), "a file where the save's folder goes");
        Assert.Throws<IOException>(() => SaveManager.SaveServer());
        // The game's total is set back to Alice's own 10 even though the save failed.
        Assert.Equal(10, MoneyManager.Money);
    }

    [Fact]
    public void WalletsThatFailedToLoadAreNeverSaved()
    {
        string file = Path.Combine(Folder, "NoSharedMoney", "Save1", "wallets.json");
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        // Wallets that could not be read must not be overwritten by a later save or stop.
        File.WriteAllText(file, "{ not json");
        Do("host Alice 1", "earn Alice 10", "save", "stop");
        Assert.Equal("{ not json", File.ReadAllText(file));
    }
}
