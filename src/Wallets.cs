using System;
using System.Collections.Generic;
using System.IO;
using FishNet.Connection;
using Newtonsoft.Json;

namespace NoSharedMoney
{
    /// <summary>
    /// Each player's money, held by the server and keyed by Steam id. Every change is sent on to the player's
    /// own client, and the balances of everyone present to every client, so modded clients can show them.
    /// </summary>
    public static class Wallets
    {
        private const string FileName = "wallets.json";

        private static readonly Dictionary<ulong, int> _money = new Dictionary<ulong, int>();
        private static readonly HashSet<NetworkConnection> _modded = new HashSet<NetworkConnection>();
        private static bool _loaded;

        /// True once this save's wallets are loaded, so writing them cannot overwrite a file with less.
        public static bool SafeToPersist => _loaded;

        public static int Get(Player player)
        {
            return player != null && _money.TryGetValue(player.SteamID, out int money) ? money : 0;
        }

        public static void Add(Player player, int amount)
        {
            Set(player, Get(player) + amount);
        }

        public static void Remove(Player player, int amount)
        {
            Set(player, Get(player) - amount);
        }

        /// <summary>
        /// A player without a Steam id has no wallet to key, and money paid before the wallets are loaded
        /// would be lost to the load, so neither can be paid.
        /// </summary>
        public static bool CanHoldMoney(Player player)
        {
            return player != null && player.SteamID != 0 && _loaded;
        }

        /// What the game's own save stores in place of its shared total: every wallet added up.
        public static int PersistedTotal()
        {
            int total = 0;
            foreach (int money in _money.Values)
                total += money;
            return total;
        }

        private static void Set(Player player, int money)
        {
            if (player == null)
            {
                Plugin.Log.LogWarning("Money moved with no player attached, so no wallet was changed.");
                return;
            }

            _money[player.SteamID] = money;
            if (player.Owner != null && _modded.Contains(player.Owner))
                Net.SendMoney(player.Owner, money);
            PushBalances();
        }

        private static void PushBalances()
        {
            // Everyone here, so a new player shows $0 rather than nothing.
            var ids = new List<ulong>();
            var money = new List<int>();
            foreach (Player p in PlayerManager.Players)
            {
                if (p == null) continue;
                ids.Add(p.SteamID);
                money.Add(Get(p));
            }
            Net.PushBalances(ids.ToArray(), money.ToArray());
        }

        /// <summary>
        /// A client that speaks our protocol gets its own balance and everyone's from now on.
        /// </summary>
        public static void MarkModded(NetworkConnection conn, int version)
        {
            if (version != Net.ProtocolVersion)
            {
                Plugin.Log.LogWarning($"Client {conn.ClientId} has NoSharedMoney protocol {version}, but this host has {Net.ProtocolVersion}, so it will not be sent balances.");
                return;
            }

            _modded.Add(conn);
            Plugin.Log.LogInfo($"Client {conn.ClientId} has NoSharedMoney.");

            Player player = null;
            foreach (Player p in PlayerManager.Players)
                if (p != null && p.Owner == conn) player = p;

            Net.SendMoney(conn, Get(player));
            PushBalances();
        }

        private static string FilePath()
        {
            return Path.Combine(WalletStore.PublicPathFor(SaveManager.SaveName), FileName);
        }

        /// <summary>
        /// Reads the current save's wallets. Players not in the file start at 0. Only a load that worked makes
        /// the wallets safe to save.
        /// </summary>
        public static void LoadForServer()
        {
            _money.Clear();
            _loaded = false;

            string path = FilePath();
            try
            {
                if (File.Exists(path))
                {
                    var saved = JsonConvert.DeserializeObject<Dictionary<ulong, int>>(File.ReadAllText(path));
                    if (saved != null)
                        foreach (KeyValuePair<ulong, int> wallet in saved)
                            _money[wallet.Key] = wallet.Value;
                }

                _loaded = true;
                Plugin.Log.LogInfo($"Loaded {_money.Count} wallet(s) for '{SaveManager.SaveName}'.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Could not read the wallets in {path}, so they will not be saved this session: {e.Message}");
            }
        }

        /// Writes the wallets beside this save. Nothing is written unless they were loaded.
        public static void Save()
        {
            if (!_loaded) return;

            string path = FilePath();
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonConvert.SerializeObject(_money, Formatting.Indented));
                Plugin.Log.LogInfo($"Saved {_money.Count} wallet(s) to {path}.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Could not save the wallets to {path}: {e.Message}");
            }
        }

        /// Forget everything, ready for the next game.
        public static void OnServerStopped()
        {
            _money.Clear();
            _modded.Clear();
            _loaded = false;

            Ownership.Clear();
            BossLoot.Reset();
            Balances.Reset();
            PayComplete.Reset();
        }
    }
}
