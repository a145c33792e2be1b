using System;
using System.Collections.Generic;
using FishNet.Connection;
using HarmonyLib;
using UnityEngine;

namespace NoSharedMoney
{
    /// <summary>
    /// Who pays when one player buys the motor or the radar for a boat everyone is on.
    /// </summary>
    internal static class BoatCosts
    {
        /// <summary>
        /// Ordinal comparison, so a method name must match exactly, including case.
        /// </summary>
        private static readonly HashSet<string> _shared = new HashSet<string>(StringComparer.Ordinal)
        {
            "BuyBoatMotor", "BuyBoatRadar"
        };

        /// True for the two purchases a whole boat gets shared by, when the setting is on.
        public static bool Applies(string method)
        {
            return Plugin.SplitBoatCosts.Value && method != null && _shared.Contains(method);
        }

        /// Everyone on <see cref="PlayerManager"/> right now, in the game's own order.
        public static List<Player> Present()
        {
            var result = new List<Player>();
            foreach (Player p in PlayerManager.Players)
            {
                if (p != null) result.Add(p);
            }
            return result;
        }

        /// <summary>
        /// Whether everyone present can pay their share, with the buyer taking any remainder. When someone
        /// cannot, <paramref name="reason"/> lists who is short and by what amount they need.
        /// </summary>
        public static bool CanEveryoneAfford(int cost, Player buyer, out string reason)
        {
            reason = null;
            List<Player> crew = Present();

            // With one player or nobody present, the buyer alone must cover the whole cost.
            if (crew.Count <= 1) return cost <= Wallets.Get(buyer);

            // For example, a cost of 100 among 3 players gives a share of 33 and a remainder of 1,
            // so one player needs 34 and the others 33.
            int share = cost / crew.Count;
            int remainder = cost - share * crew.Count;
            // This uses the same choice as Charge, so the check and the charge always agree on who
            // takes the remainder.
            Player worstOff = crew.Contains(buyer) ? buyer : crew[0];

            var shortfalls = new List<string>();
            foreach (Player player in crew)
            {
                int need = share + (player == worstOff ? remainder : 0);
                if (Wallets.Get(player) >= need) continue;
                shortfalls.Add(Name(player) + " needs " + need);
            }

            if (shortfalls.Count == 0) return true;
            reason = string.Join(", ", shortfalls.ToArray());
            return false;
        }

        /// <summary>
        /// Take the share from everyone, and the remainder from the buyer, or from the first player when the
        /// buyer is not present.
        /// </summary>
        public static void Charge(int cost, Player buyer)
        {
            List<Player> crew = Present();
            if (crew.Count <= 1)
            {
                Wallets.Remove(buyer, cost);
                Refl.PlayMoneySounds(false, buyer);
                return;
            }

            int share = cost / crew.Count;
            int remainder = cost - share * crew.Count;
            // The buyer takes the remainder when present, otherwise the first player in the game's
            // order.
            Player worstOff = crew.Contains(buyer) ? buyer : crew[0];

            foreach (Player player in crew)
            {
                int take = share + (player == worstOff ? remainder : 0);
                // When the cost is below the player count, the share is 0 and those players are
                // skipped without a sound.
                if (take <= 0) continue;
                Wallets.Remove(player, take);
                Refl.PlayMoneySounds(false, player);
            }

            Plugin.Log.LogInfo(string.Format("Boat purchase of {0} split {1} each between {2} player(s)",
                cost, share, crew.Count) + (remainder > 0 ? string.Format(", with {0} extra on {1}.", remainder, Name(worstOff)) : "."));
        }

        private static string Name(Player player)
        {
            if (player == null) return "someone";
            string name = player.SteamName;
            return string.IsNullOrEmpty(name) ? "a player" : name;
        }
    }
}
