/*
 * Finds MoneyManager's private money field, its OnItemSold event field and its PlayMoneySounds
 * method once, on first use. Through them the plug-in reads and writes the total, raises the event
 * and plays the sounds. Each accessor does nothing, or returns 0, when its member was not found.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace NoSharedMoney
{
    /// <summary>
    /// Reflection into MoneyManager's private money members. A member missing from this build is logged once
    /// and then left alone.
    /// </summary>
    internal static class Refl
    {
        private static FieldInfo _money;
        private static FieldInfo _onItemSold;
        private static MethodInfo _sounds;
        private static bool _resolved;

        private static void Resolve()
        {
            if (_resolved) return;
            // Set before the lookups, so warnings for missing members are logged only once.
            _resolved = true;

            _money = Found(AccessTools.Field(typeof(MoneyManager), "_money"), "MoneyManager._money");
            _onItemSold = Found(AccessTools.Field(typeof(MoneyManager), "OnItemSold"), "MoneyManager.OnItemSold");
            _sounds = Found(AccessTools.Method(typeof(MoneyManager), "PlayMoneySounds"), "MoneyManager.PlayMoneySounds");
        }

        private static T Found<T>(T member, string name) where T : MemberInfo
        {
            if (member == null) Plugin.Log.LogWarning($"{name} is missing in this build, so it is skipped.");
            return member;
        }

        /// The game's one money total.
        public static int GetStaticMoney()
        {
            Resolve();
            return _money == null ? 0 : (int)_money.GetValue(null);
        }

        public static void SetStaticMoney(int money)
        {
            Resolve();
            // Writes the field directly, so no MoneyManager method runs and nothing is told of the
            // change.
            _money?.SetValue(null, money);
        }

        /// Whatever listens for sales refreshes its view of the money.
        public static void RaiseOnItemSold()
        {
            Resolve();
            // Reads the event's backing delegate, which is null when nobody listens; each handler
            // then gets null for every parameter, which is no arguments for a plain Action.
            if (_onItemSold?.GetValue(null) is Delegate handlers)
                handlers.DynamicInvoke(new object[handlers.GetType().GetMethod("Invoke").GetParameters().Length]);
        }

        public static void PlayMoneySounds(bool increase, Player player)
        {
            Resolve();
            // An instance method, so the sounds are skipped until a MoneyManager exists.
            if (_sounds != null && MoneyManager.Instance != null)
                _sounds.Invoke(MoneyManager.Instance, new object[] { increase, player });
        }
    }
}
