/*
 * Sets up the plug-in in three steps, which BepInEx calls in order. Awake binds every setting into
 * a static entry and then applies the Harmony patches, so patched code can read the settings from
 * its first call. Start links to SaveBackups once all plug-ins are loaded, and Update calls
 * PayComplete.Tick every frame.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace NoSharedMoney
{
    /// <summary>
    /// The plug-in BepInEx creates: binds the settings, applies the patches, and links up with SaveBackups once
    /// every plug-in is loaded.
    /// </summary>
    [BepInPlugin(Guid, "NoSharedMoney", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id and as the name of the settings file, nosharedmoney.cfg.
        /// </summary>
        public const string Guid = "nosharedmoney";

        /// <summary>
        /// Set first in Awake because other classes log through it, Refl among them when a member
        /// is missing.
        /// </summary>
        public static ManualLogSource Log;

        /// <summary>
        /// These entries are null until Awake runs; after that, each holds the value from the
        /// settings file or the default given here.
        /// </summary>
        public static ConfigEntry<bool> EnablePayCommand;
        public static ConfigEntry<bool> ShareAllMoney;
        public static ConfigEntry<bool> ShareBossMoney;
        public static ConfigEntry<bool> DuplicateBossMoney;
        public static ConfigEntry<bool> SplitSharedMoney;
        public static ConfigEntry<bool> SplitBoatCosts;
        public static ConfigEntry<bool> UnclaimedSalesGoToHost;
        public static ConfigEntry<bool> ShowBalancesOnNameplates;

        private void Awake()
        {
            Log = Logger;

            EnablePayCommand = Config.Bind("Pay", "EnablePayCommand", true,
                "Let players send each other money with /pay <name or steam id> <amount> (or !pay).");
            ShareAllMoney = Config.Bind("Sharing", "ShareAllMoney", false,
                "Share every sale between everyone here, instead of paying the player who held the item.");
            ShareBossMoney = Config.Bind("Sharing", "ShareBossMoney", true,
                "Share sales of boss loot (trophies and boss meat) between everyone here.");
            DuplicateBossMoney = Config.Bind("Sharing", "DuplicateBossMoney", false,
                "Pay everyone here the full price of shared boss loot, instead of splitting it.");
            SplitSharedMoney = Config.Bind("Sharing", "SplitSharedMoney", true,
                "Split sales shared by ShareAllMoney between everyone here; when off, everyone gets the full price.");
            SplitBoatCosts = Config.Bind("Sharing", "SplitBoatCosts", true,
                "Split the cost of a boat motor or radar between everyone here.");
            UnclaimedSalesGoToHost = Config.Bind("Sharing", "UnclaimedSalesGoToHost", true,
                "Pay the host for a sold item that nobody had held; when off, that income is discarded.");
            ShowBalancesOnNameplates = Config.Bind("Display", "ShowBalancesOnNameplates", true,
                "Show each player's balance under their name.");

            // Applied only after every setting is bound, so no patch reads an entry that is still
            // null.
            Patches.ApplyAll(new Harmony(Guid));
        }

        private void Start()
        {
            // Every plug-in is loaded by now, so SaveBackups is found whatever the load order.
            BackupLink.TryRegister();
        }

        private void Update()
        {
            PayComplete.Tick();
        }
    }
}
