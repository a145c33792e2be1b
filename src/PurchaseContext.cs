namespace NoSharedMoney
{
    /// <summary>
    /// Tracks which purchase the game is currently handling, and for whom.
    ///
    /// The build-a-boat purchases (BuyBoatMotor and BuyBoatRadar) take no player argument, so a prefix could
    /// not know who pressed the terminal. This records it around the game's own body so the money removal
    /// underneath can be split between everyone on the boat.
    /// </summary>
    public static class PurchaseContext
    {
        /// <summary>Whose purchase this is, or null outside one.</summary>
        public static Player Buyer;

        // Which RPC is being run.
        public static string Method;

        static int _depth;
        /// <summary>True while a tracked purchase is running and has a buyer.</summary>
        public static bool Active => _depth > 0 && Buyer != null;

        /// <summary>True while any purchase method is running.</summary>
        public static bool InsidePurchase => _depth > 0;

        /// <summary>Record a buyer and method. Nested purchases are counted, and everything clears when the outermost one exits.</summary>
        public static void Enter(Player buyer, string method)
        {
            _depth++;
            // A nested Enter with a null buyer or method keeps the outer purchase's values.
            if (buyer != null) Buyer = buyer;
            if (method != null) Method = method;
        }

        public static void Exit()
        {
            _depth--;
            // The depth is clamped at zero so an extra Exit cannot make the next outermost Enter
            // count as nested.
            if (_depth <= 0) { _depth = 0; Buyer = null; Method = null; }
        }
    }
}
