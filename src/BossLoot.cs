using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace NoSharedMoney
{
    /// <summary>
    /// Which sellable item a boss drops, learned once and then looked up cheaply.
    ///
    /// A boss's loot is split among everyone. The game keeps that list on the creature, so every creature is
    /// scanned once when the first check runs, which also covers a boss nobody has killed yet.
    /// </summary>
    internal static class BossLoot
    {
        /// <summary>
        /// Names are compared ignoring case.
        /// </summary>
        private static readonly HashSet<string> _names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private static bool _scanned;

        public static void Reset()
        {
            _names.Clear();
            _scanned = false;
        }

        /// <summary>
        /// Remember an item as boss loot. A clone takes the prefab's name with "(Clone)" on the end, so the
        /// name is stored without it.
        /// </summary>
        public static void Learn(Item prefab)
        {
            if (prefab == null) return;
            string name = BaseName(prefab.name);
            // Add returns false for a name already known, so each item is logged only once.
            if (!string.IsNullOrEmpty(name) && _names.Add(name)) Plugin.Log.LogInfo($"'{name}' counts as boss loot, so selling it will be split between everyone.");
        }

        private static string BaseName(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // For example, "Tooth(Clone)" and "Tooth (Clone)" both become "Tooth". Anything after
            // "(Clone)" is dropped too.
            int i = name.IndexOf("(Clone)", StringComparison.OrdinalIgnoreCase);
            return (i < 0 ? name : name.Substring(0, i)).Trim();
        }

        /// <summary>Walk every creature once and record anything that is boss loot. Runs at most once per game.</summary>
        public static void Scan()
        {
            if (_scanned) return;

            int count = GameInfo.AllCreatureCount;
            // With no creatures loaded yet, _scanned stays false so a later check runs the scan.
            if (count == 0) return;

            // Set before reading so a failure cannot be retried on every sale afterwards.
            _scanned = true;
            int bosses = 0;

            try
            {
                for (int i = 0; i < count; i++)
                {
                    Creature creature = GameInfo.GetCreature(i);
                    if (creature == null || creature.BossType == BossType.None) continue;
                    bosses++;

                    Learn(Field(creature, "_spawnOnDeath"));
                    Learn(Field(creature, "_meat"));
                }

                Plugin.Log.LogInfo($"Checked {count} creature(s) and found {bosses} boss type(s) dropping {_names.Count} sellable item(s) that will be split.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not read the boss loot list up front, so it will be learned when a boss dies instead: " + e.Message);
            }
        }

        private static Item Field(Creature creature, string name)
        {
            // Each type in the chain is searched with DeclaredOnly, because a private field
            // declared on a base class is not returned when searching from the derived type.
            for (Type t = creature.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo field = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
                // A field holding something that is not an Item gives null, which Learn ignores.
                if (field != null) return field.GetValue(creature) as Item;
            }
            return null;
        }

        /// <summary>True for an item belonging to a boss and for anything learned as boss loot.</summary>
        public static bool Includes(Item item)
        {
            if (item == null) return false;

            Creature own = item.Creature;
            // An item whose own creature is a boss counts without needing the scan.
            if (own != null && own.BossType != BossType.None) return true;

            Scan();
            string name = BaseName(item.name);
            return name != null && _names.Contains(name);
        }
    }
}
