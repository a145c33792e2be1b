using System.Runtime.CompilerServices;

namespace NoSharedMoney
{
    /// <summary>
    /// Remembers who was last holding each item.
    /// </summary>
    public static class Ownership
    {
        class Holder
        {
            public Player Player;
        }

        /// <summary>
        /// The weak keys do not keep an item alive, and its entry goes away with it without any
        /// removal here.
        /// </summary>
        static ConditionalWeakTable<Item, Holder> _lastHeldBy = new ConditionalWeakTable<Item, Holder>();

        /// <summary>Record that <paramref name="player"/> currently has <paramref name="item"/> in hand.</summary>
        public static void Record(Item item, Player player)
        {
            // Only the server records holders, so on a client Resolve never finds an entry from
            // this table.
            if (item == null || player == null || !FishNet.InstanceFinder.IsServerStarted) return;
            // An existing entry is reused, so the latest holder overwrites the previous one.
            _lastHeldBy.GetOrCreateValue(item).Player = player;
        }

        /// <summary>
        /// Who to charge for <paramref name="item"/>'s value, or null if nobody can be resolved.
        ///
        /// Tries the item's current holder, then its synced holder, then the last player recorded here, and
        /// finally the game's own last holder.
        /// </summary>
        public static Player Resolve(Item item)
        {
            if (item == null) return null;
            if (item.Holder != null) return item.Holder;
            if (item.SyncedHolder != null) return item.SyncedHolder;

            // A holder recorded here takes precedence over the game's own LastHolder.
            if (_lastHeldBy.TryGetValue(item, out Holder held) && held.Player != null) return held.Player;

            return item.LastHolder;
        }

        /// <summary>Forget everything, for when the host leaves and a new session starts.</summary>
        public static void Clear()
        {
            // Replacing the table drops every entry at once.
            _lastHeldBy = new ConditionalWeakTable<Item, Holder>();
        }
    }
}
