using System.Collections.Generic;
using System.Reflection;
using FishNet.Connection;
using HarmonyLib;
using UnityEngine;

namespace NoSharedMoney
{
    /// <summary>
    /// Every other player's balance, shown under the nameplate that already sits over each player's head.
    ///
    /// The server sends every balance to every modded client, so clients can draw them as well as the host.
    /// </summary>
    internal static class Balances
    {
        // Found once and cached. Resolving the field by name each time is needlessly slow and re-logs if it
        // ever fails.
        private static FieldInfo _nameField;
        private static bool _resolved;

        /// Drop everything when leaving a game, so balances never carry over to whoever joins next.
        public static void Reset()
        {
            // Nameplates already drawn are not redrawn here.
            _known.Clear();
        }

        /// Take a fresh copy of everyone's balances and redraw.
        /// <paramref name="ids"/> and <paramref name="money"/> are parallel arrays, as the message carries them.
        public static void Apply(ulong[] ids, int[] money)
        {
            if (ids == null || money == null) return;

            // Clearing before filling means a player left out of this message loses their old
            // balance instead of keeping a stale one.
            _known.Clear();
            // When the arrays differ in length, the extra entries of the longer one are ignored. A
            // repeated id keeps the last value.
            for (int i = 0; i < ids.Length && i < money.Length; i++)
                _known[ids[i]] = money[i];

            RedrawAll();
        }

        public static bool TryGet(ulong steamID, out int money)
        {
            return _known.TryGetValue(steamID, out money);
        }

        private static bool Resolve()
        {
            // Resolution runs only once. After a failed lookup, later calls return false without
            // searching or logging again.
            if (_resolved) return _nameField != null;
            _resolved = true;

            // Private on the game's own OtherPlayer, so AccessTools does the search.
            _nameField = AccessTools.Field(typeof(OtherPlayer), "_nameText");
            if (_nameField == null) Plugin.Log.LogWarning("OtherPlayer._nameText is missing in this build, so balances will not appear under player names.");
            return _nameField != null;
        }

        /// <summary>Redraw every nameplate.</summary>
        public static void RedrawAll()
        {
            if (!Plugin.ShowBalancesOnNameplates.Value || !Resolve()) return;

            foreach (Player player in PlayerManager.Players)
                Redraw(player);
        }

        /// <summary>
        /// Draw one player's balance under their name. A player without a known balance keeps the plain name.
        /// The local player is skipped.
        /// </summary>
        public static void Redraw(Player player)
        {
            if (player == null || player == Player.LocalPlayer || !Plugin.ShowBalancesOnNameplates.Value || !Resolve()) return;

            try
            {
                // OtherPlayer holds the nameplate.
                OtherPlayer other = player.Other;
                if (other == null) return;

                TMPro.TextMeshProUGUI name = _nameField.GetValue(other) as TMPro.TextMeshProUGUI;
                if (name == null) return;

                string label = player.SteamName;
                if (string.IsNullOrEmpty(label)) label = "Player";

                if (!_known.TryGetValue(player.SteamID, out int money))
                {
                    // Writing the plain label removes a balance drawn earlier that is no longer
                    // known.
                    name.text = label;
                    return;
                }

                // For example, a player named "Player" with 250 shows as
                // "Player\n<size=70%>$250</size>", a second line at 70% size.
                name.text = label + "\n<size=70%>$" + money + "</size>";
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Could not draw a balance under a player name: " + e.Message);
            }
        }

        private static readonly Dictionary<ulong, int> _known = new Dictionary<ulong, int>();
    }
}
