using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using FishNet;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace NoSharedMoney
{
    /// <summary>
    /// Harmony hooks that move the game's single shared money into per-player wallets. For money,
    /// AddMoney and RemoveMoney are skipped entirely on clients, so only the server ever changes a
    /// balance.
    /// </summary>
    public static class Patches
    {
        public static void ApplyAll(Harmony harmony)
        {
            // MoneyManager: the economy itself.
            PatchMoneyManager(harmony);

            // Save system: per wallet records.
            PatchSaveManager(harmony);

            // Every path that deducts for purchases.
            PatchSpendSites(harmony);

            // These two groups log and carry on when a target method is missing, so a missing
            // target only loses that one feature.
            PatchOwnership(harmony);
            PatchExtras(harmony);
        }

        // ==================================================================
        // Item ownership
        // ==================================================================

        private static void PatchOwnership(Harmony harmony)
        {
            Type t = typeof(Patches);
            // Both hooks record the last player to hold an item, and SellItemPrefix later looks
            // this up to choose who gets paid.
            MethodInfo setHolder = AccessTools.Method(typeof(Item), "SetSyncedHolder");
            if (setHolder != null)
                harmony.Patch(setHolder, postfix: new HarmonyMethod(t, nameof(SetSyncedHolderPostfix)));
            else
                Plugin.Log.LogWarning("Could not find Item.SetSyncedHolder. Sales by other players may be credited to the host.");

            MethodInfo pick = AccessTools.Method(typeof(Item), "PickUp");
            if (pick != null)
                harmony.Patch(pick, postfix: new HarmonyMethod(t, nameof(PickUpPostfix)));
        }

        private static void SetSyncedHolderPostfix(Item __instance, Player newHolder)
        {
            // The holder is recorded only if the call actually left newHolder as the synced
            // holder, so a refused or null hand-off keeps the previous owner.
            if (__instance != null && newHolder != null && __instance.SyncedHolder == newHolder)
                Ownership.Record(__instance, newHolder);
        }

        private static void PickUpPostfix(Item __instance, Player player)
        {
            Ownership.Record(__instance, player);
        }

        private static void PatchMoneyManager(Harmony harmony)
        {
            Type money = typeof(MoneyManager);
            Type t = typeof(Patches);

            // These prefixes return false for money, so the game's own body never runs and the
            // shared total is not touched.
            harmony.Patch(AccessTools.Method(money, "AddMoney"),
                prefix: new HarmonyMethod(t, nameof(AddMoneyPrefix)));

            harmony.Patch(AccessTools.Method(money, "RemoveMoney"),
                prefix: new HarmonyMethod(t, nameof(RemoveMoneyPrefix)));

            harmony.Patch(AccessTools.Method(money, "SellItem"),
                prefix: new HarmonyMethod(t, nameof(SellItemPrefix)));

            // Boss loot is learned when a trophy spawns, so its sales can be shared.
            MethodInfo boss = AccessTools.Method(typeof(BossManager), "SpawnBossTrophy");
            if (boss != null)
                harmony.Patch(boss,
                    prefix: new HarmonyMethod(t, nameof(SpawnBossTrophyPrefix)));
            else
                Plugin.Log.LogWarning("BossManager.SpawnBossTrophy is missing in this build, so boss meat can only be recognised from the creature list.");

            // During a purchase, CanAfford is answered from the buyer's wallet rather than the
            // shared total.
            harmony.Patch(AccessTools.Method(money, "CanAfford"),
                prefix: new HarmonyMethod(t, nameof(CanAffordPrefix)));

            // OnChangeMoney is always skipped, so the game's own reaction to the shared total
            // never runs.
            harmony.Patch(AccessTools.Method(money, "OnChangeMoney"),
                prefix: new HarmonyMethod(t, nameof(SkipPrefix)));

            // Rebuild our wallets when a server or client comes online.
            harmony.Patch(AccessTools.Method(money, "OnStartServer"),
                postfix: new HarmonyMethod(t, nameof(OnStartServerPostfix)));
            harmony.Patch(AccessTools.Method(money, "OnStartClient"),
                postfix: new HarmonyMethod(t, nameof(OnStartClientPostfix)));
            // OnStopClient also handles the case where the server has already gone.
            harmony.Patch(AccessTools.Method(money, "OnStopClient"),
                postfix: new HarmonyMethod(t, nameof(OnStopClientPostfix)));
        }

        // Disk saving is done by the SaveManager.SaveServer patch below,
        // which swaps in the persisted total only while the save is written.

        private static void PatchSaveManager(Harmony harmony)
        {
            // This is a finalizer rather than a postfix, so the shared total is restored even when
            // SaveServer throws.
            harmony.Patch(
                AccessTools.Method(typeof(SaveManager), "SaveServer"),
                prefix: new HarmonyMethod(typeof(Patches), nameof(SaveServerPrefix)),
                finalizer: new HarmonyMethod(typeof(Patches), nameof(SaveServerFinalizer)));
        }

        // ------------------------------------------------------------------
        //
        // Purchases are hooked at the server's RPC bodies, so the buyer is known
        // while the money is checked and removed.

        private static void PatchSpendSites(Harmony harmony)
        {
            var prefix = new HarmonyMethod(typeof(Patches), nameof(SpendPrefix));
            // This is a finalizer so PurchaseContext.Exit still runs if an RPC body throws.
            // Otherwise the purchase context would carry over into whatever runs next.
            var finalizer = new HarmonyMethod(typeof(Patches), nameof(SpendFinalizer));

            // The lookup includes non-public instance methods, because the RPC bodies are matched
            // by name whatever their visibility.
            var methods = typeof(Server).GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            var hooked = new List<string>();

            foreach (string name in SpendMethods)
            {
                // The generated RPC bodies carry a numeric suffix, so match by prefix
                // and take the first one.
                string wanted = "RpcLogic___" + name + "___";
                bool found = false;

                foreach (var m in methods)
                {
                    if (m.Name.StartsWith(wanted, StringComparison.Ordinal))
                    {
                        harmony.Patch(m, prefix: prefix, finalizer: finalizer);
                        hooked.Add(name);
                        found = true;
                        // Only the first matching body is patched for each name. A second body
                        // with the same prefix stays unhooked.
                        break;
                    }
                }

                // An unhooked path runs with no purchase context. CanAfford then gets the game's
                // own answer, and RemoveMoney charges whichever player the game passes.
                if (!found)
                    Plugin.Log.LogError($"Could not find Server.{wanted}* - purchases through '{name}' will be charged to the wrong wallet.");
            }

            Plugin.Log.LogInfo($"Hooked {hooked.Count}/{SpendMethods.Length} purchase paths: {string.Join(", ", hooked.ToArray())}");
        }

        /// <summary>
        /// MethodNameOf tests these names in order by substring, so a name contained in a longer
        /// one must be listed after it.
        /// </summary>
        private static readonly string[] SpendMethods = new[]
        {
            "BuyItem", "BuyBait", "BuyAttachment", "BuyBulletUpgrade", "BuySharpnessUpgrade",
            "BuyBoatMotor", "BuyBoatRadar", "UnlockPocket"
        };

        // ------------------------------------------------------------------

        private static void PatchExtras(Harmony harmony)
        {
            Type t = typeof(Patches);

            // Chat is a FishNet RPC, so we watch the server side receiver, where
            // the sender is known.
            var chatSend = AccessTools.GetDeclaredMethods(typeof(Server))
                .Find(m => m.Name.IndexOf("RpcLogic___SendChatMessage", StringComparison.Ordinal) >= 0 &&
                           m.GetParameters().Length == 2 && m.GetParameters()[0].ParameterType == typeof(string));

            if (chatSend != null)
                harmony.Patch(chatSend, prefix: new HarmonyMethod(t, nameof(ChatPrefix)));
            else
                Plugin.Log.LogWarning("Could not find the server chat handler, so /pay will not work.");

            MethodInfo cmd = AccessTools.Method(typeof(DazedCommands), "IsServerCommand");
            if (cmd != null)
                harmony.Patch(cmd, prefix: new HarmonyMethod(t, nameof(IsServerCommandPrefix)));
            else
                Plugin.Log.LogWarning("Could not find the command filter, so /pay may be blocked. Use !pay instead.");

            // Stop Tab switching to the journal while the chat box is open.
            MethodInfo think = AccessTools.Method(typeof(PlayerThinking), "ThinkingInput");
            if (think != null)
                harmony.Patch(think, prefix: new HarmonyMethod(t, nameof(ThinkingInputPrefix)));
            else
                Plugin.Log.LogWarning("Could not find the journal input handler, so Tab may open the journal while you are typing.");

            // Nameplates appear after OtherPlayer.SetPlayerName, so redraw then.
            MethodInfo named = AccessTools.Method(typeof(OtherPlayer), "SetPlayerName");
            if (named != null)
                harmony.Patch(named, postfix: new HarmonyMethod(t, nameof(SetPlayerNamePostfix)));
            else
                Plugin.Log.LogWarning("OtherPlayer.SetPlayerName is missing, so balances will not appear under player names.");
        }

        // ------------------------------------------------------------------
        // Chat commands
        // ------------------------------------------------------------------
        //
        // One prefix for both the client and the host, so it works in singleplayer,
        // solo, and multiplayer alike. Only the server acts on a parsed command.

        private static bool ChatPrefix(string __0, FishNet.Connection.NetworkConnection __1)
        {
            // Clients, and servers with the command disabled, pass every message through
            // untouched.
            if (!InstanceFinder.IsServerStarted || !Plugin.EnablePayCommand.Value)
                return true;

            if (!PayCommand.Matches(__0))
                return true;

            // A failure is logged and swallowed so chat handling carries on. The command message
            // is still dropped.
            try
            {
                PayCommand.Handle(__0, __1);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("A /pay command failed: " + ex);
            }

            // Never forward a command or payment message to other clients.
            return false;
        }

        private static bool IsServerCommandPrefix(string fullCommand, ref bool __result)
        {
            if (!Plugin.EnablePayCommand.Value || !PayCommand.Matches(fullCommand))
                return true;

            // Report /pay as not being a server command of the game's own.
            __result = false;
            return false;
        }

        private static bool ThinkingInputPrefix()
        {
            // While the chat box has focus, the journal's input handler is skipped for that frame.
            return !ChatManager.IsTyping;
        }

        private static void SetPlayerNamePostfix()
        {
            Balances.RedrawAll();
        }

        /// <summary>
        /// Shared by every hook that must stop the original from running at all.
        /// </summary>
        private static bool SkipPrefix() { return false; }

        // ────────────────────────────────────────────────────────────────────
        // The economy
        // ────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Credits the player's own wallet on the server; clients leave it to the server.
        /// </summary>
        private static bool AddMoneyPrefix(int amount, Player player, Currency currency)
        {
            if (currency != Currency.Money) return true;
            // On a client the call is dropped, because the server's wallet update is the only
            // source of balances.
            if (!InstanceFinder.IsServerStarted) return false;

            Wallets.Add(player, amount);
            Refl.PlayMoneySounds(true, player);
            return false;
        }

        private static bool RemoveMoneyPrefix(int amount, Player player, Currency currency)
        {
            if (currency != Currency.Money) return true;
            if (!InstanceFinder.IsServerStarted) return false;

            // Boat parts are the exception: their cost is shared between the
            // players present.
            if (BoatCosts.Applies(PurchaseContext.Method))
            {
                // RemoveMoney can arrive without a player, so the buyer captured by SpendPrefix
                // stands in.
                BoatCosts.Charge(amount, player ?? PurchaseContext.Buyer);
                return false;
            }

            Wallets.Remove(player, amount);
            Refl.PlayMoneySounds(false, player);
            return false;
        }

        private static bool SellItemPrefix(Item item)
        {
            if (item.Currency != Currency.Money) return true;
            if (!InstanceFinder.IsServerStarted || item == null) return false;

            // The seller is the player who held the item, not necessarily the host.
            // Without this every sale would be credited to the host.
            Player seller = Ownership.Resolve(item);
            if (seller == null)
            {
                if (!Plugin.UnclaimedSalesGoToHost.Value)
                {
                    Plugin.Log.LogInfo($"Sold '{item.GetName()}' for {item.TotalWorth} but nobody had held it; income discarded.");
                    return false;
                }

                // With no local player, the income is dropped without a log line.
                seller = Player.LocalPlayer;
                if (seller == null)
                    return false;

                Plugin.Log.LogInfo($"Sold '{item.GetName()}' for {item.TotalWorth} but nobody had held it; credited the host.");
            }

            if (ShouldShare(item))
            {
                ShareOut(item, seller);
                return false;
            }

            Wallets.Add(seller, item.TotalWorth);
            Refl.PlayMoneySounds(true, seller);
            return false;
        }

        /// <summary>
        /// This runs as a prefix, so both items are known before the trophy spawns, and any later
        /// sale of either can be shared.
        /// </summary>
        private static void SpawnBossTrophyPrefix(Item trophy, Item meat)
        {
            BossLoot.Learn(trophy);
            BossLoot.Learn(meat);
        }

        /// <summary>
        /// Pays the sale out to every player here, or supplies the full amount to
        /// each of them when shared-money duplication is on.
        /// </summary>
        private static void ShareOut(Item item, Player seller)
        {
            int value = item.TotalWorth;

            var players = new List<Player>();
            foreach (Player p in PlayerManager.Players)
            {
                if (p != null && !p.IsDeinitializing && Wallets.CanHoldMoney(p))
                    players.Add(p);
            }

            // With one eligible player or a non-positive value, the seller is paid the whole
            // amount, even if the seller is not among the eligible players.
            if (players.Count <= 1 || value <= 0)
            {
                Wallets.Add(seller, value);
                Refl.PlayMoneySounds(true, seller);
                Plugin.Log.LogInfo($"Shared sale '{item.GetName()}' sold for {value}, but there is only {players.Count} player here, so all of it went to the seller.");
                return;
            }

            // Duplication creates value times the player count in total. For example, 100 with 4
            // players adds 400.
            if (ShouldDuplicate(item))
            {
                foreach (Player p in players)
                {
                    Wallets.Add(p, value);
                    Refl.PlayMoneySounds(true, p);
                }

                Plugin.Log.LogInfo($"Shared sale '{item.GetName()}' sold for {value}, paid in full to each of {players.Count} player(s).");
                return;
            }

            // Example: 100 among 3 players gives a share of 33 and a leftover of 1, so the seller
            // gets 34 and the others 33 each, totalling 100. If the seller is not eligible, the
            // first listed player takes the leftover.
            int share = value / players.Count;
            int leftover = value - share * players.Count;

            // Give the remainder to the seller, so the total paid is exactly what
            // the item sold for.
            Player holder = players.Contains(seller) ? seller : players[0];

            foreach (Player p in players)
            {
                int pay = share + (p == holder ? leftover : 0);
                // When the value is below the player count, the share is 0. For example, 2 among 3
                // gives share 0 and leftover 2, so only the holder is paid.
                if (pay > 0)
                {
                    Wallets.Add(p, pay);
                    Refl.PlayMoneySounds(true, p);
                }
            }

            Plugin.Log.LogInfo($"Shared sale '{item.GetName()}' sold for {value}, split {share} each between {players.Count} player(s)" +
                (leftover > 0 ? $", with {leftover} left over going to the seller." : "."));
        }

        private static bool ShouldShare(Item item)
        {
            // Everything is shared when ShareAllMoney is on. Otherwise only recognised boss loot
            // is shared, and only when that option is on.
            return Plugin.ShareAllMoney.Value || (Plugin.ShareBossMoney.Value && BossLoot.Includes(item));
        }

        private static bool ShouldDuplicate(Item item)
        {
            // Boss loot follows its own duplicate switch. All other shared sales are duplicated
            // unless splitting is on.
            if (Plugin.ShareBossMoney.Value && BossLoot.Includes(item))
                return Plugin.DuplicateBossMoney.Value;

            return !Plugin.SplitSharedMoney.Value;
        }

        private static bool CanAffordPrefix(int cost, ref bool __result, Currency currency)
        {
            if (currency != Currency.Money) return true;
            if (!InstanceFinder.IsServerStarted) return true;

            if (PurchaseContext.Active)
            {
                if (BoatCosts.Applies(PurchaseContext.Method))
                {
                    string missing;
                    // A shared boat cost is refused as a whole if any player present cannot pay
                    // their part.
                    __result = BoatCosts.CanEveryoneAfford(cost, PurchaseContext.Buyer, out missing);
                    if (!__result)
                        Plugin.Log.LogInfo($"Boat purchase of {cost} refused because the cost is shared and somebody cannot pay: {missing}.");

                    return false;
                }

                __result = cost <= Wallets.Get(PurchaseContext.Buyer);
                return false;
            }

            // InsidePurchase without Active means a spend body is running but no buyer was
            // resolved.
            if (PurchaseContext.InsidePurchase)
            {
                // We know a purchase is under way but could not work out for which
                // player, so refuse outright rather than guess.
                __result = false;
                Plugin.Log.LogWarning("A purchase arrived with no identifiable buyer, so it was refused rather than given away.");
                return false;
            }

            // Outside a purchase this is just a query, so let the game answer it.
            return true;
        }

        // ────────────────────────────────────────────────────────────────────
        // Purchase context
        // ────────────────────────────────────────────────────────────────────

        private static void SpendPrefix(object[] __args, MethodBase __originalMethod)
        {
            // This records the buyer and purchase name for CanAfford and RemoveMoney, which the
            // game calls inside this body without saying who is buying.
            PurchaseContext.Enter(ResolveBuyer(__args), MethodNameOf(__originalMethod));
        }

        private static string MethodNameOf(MethodBase method)
        {
            if (method == null)
                return null;

            // The body is named like RpcLogic___BuyBoatMotor___<number>, so return
            // the first known purchase name it contains.
            foreach (string name in SpendMethods)
            {
                if (method.Name.IndexOf(name, StringComparison.Ordinal) >= 0)
                    return name;
            }

            // A name matching no listed purchase is returned whole.
            return method.Name;
        }

        private static void SpendFinalizer() { PurchaseContext.Exit(); }

        private static Player ResolveBuyer(object[] args)
        {
            if (args == null) return null;

            // A player argument is the buyer wherever one exists, regardless of position.
            foreach (object a in args)
                if (a is Player p) return p;

            // Fall back to whoever holds the item being bought.
            foreach (object a in args)
            {
                // The holder is taken from Holder, then SyncedHolder, then LastHolder, and the
                // first non-null one wins.
                if (a is Item item && item != null)
                {
                    Player holder = item.Holder;
                    if (holder == null) holder = item.SyncedHolder;
                    if (holder == null) holder = item.LastHolder;
                    if (holder != null) return holder;
                }
            }

            Plugin.Log.LogWarning("Could not work out who is buying; the purchase will be refused.");
            return null;
        }

        // ────────────────────────────────────────────────────────────────────
        // Persistence
        // ────────────────────────────────────────────────────────────────────

        private static void SaveServerPrefix(out int __state)
        {
            // The real total is captured before anything else, so the finalizer can always put it
            // back.
            __state = Refl.GetStaticMoney();

            // When wallets are not ready, the game saves its own total unchanged.
            if (!InstanceFinder.IsServerStarted || !Wallets.SafeToPersist)
                return;

            Refl.SetStaticMoney(Wallets.PersistedTotal());
        }

        private static void SaveServerFinalizer(int __state)
        {
            // The total is restored before the wallets are saved, so the live shared total never
            // keeps the persisted sum.
            Refl.SetStaticMoney(__state);

            if (InstanceFinder.IsServerStarted)
                Wallets.Save();
        }

        // ────────────────────────────────────────────────────────────────────
        // Lifecycle
        // ────────────────────────────────────────────────────────────────────

        private static void OnStartServerPostfix()
        {
            Wallets.LoadForServer();
        }

        private static void OnStartClientPostfix()
        {
            ClientMoney.Reset();
            // Handlers are registered before the handshake is sent, so a reply has somewhere to
            // land.
            Net.TryRegisterHandlers();
            Net.SendHandshake();
        }

        private static void OnStopClientPostfix()
        {
            ClientMoney.Reset();

            // Once no server is running, write the wallets and clear them.
            if (!InstanceFinder.IsServerStarted)
            {
                Wallets.Save();
                Wallets.OnServerStopped();
            }
        }
    }
}
