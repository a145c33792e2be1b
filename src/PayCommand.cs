using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using FishNet.Connection;
using FishNet.Managing;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace NoSharedMoney
{
    // ----------------------------------------------------------------------
    // /pay
    // ----------------------------------------------------------------------
    //
    // The chat box is itself a FishNet RPC. Even the host's own messages
    // arrive as Server.RpcLogic___SendChatMessage, and the server knows who
    // sent each one, so:
    //
    //   * the same prefix covers singleplayer, a hosted game and normal
    //     multiplayer;
    //   * no client decides an amount or a payee: the server validates what
    //     actually arrived and performs the move.
    //
    // "/pay Name 500" is the form. A "!" prefix is accepted too, because
    // slash commands may be filtered before they reach any handler.

    internal static class PayCommand
    {
        public const string Prefix = "/pay";

        // Slash commands may be caught by the game's command filter, so "!pay"
        // works as well.
        private static readonly string[] Prefixes = { Prefix, "!pay" };

        /// <summary>
        /// Matching is case-insensitive and ignores leading whitespace. A bare "/pay" still counts,
        /// so Handle can answer with the usage line.
        /// </summary>
        public static bool Matches(string message)
        {
            if (string.IsNullOrEmpty(message)) return false;

            string text = message.TrimStart();
            foreach (string p in Prefixes)
            {
                if (text.StartsWith(p, StringComparison.OrdinalIgnoreCase))
                {
                    // "/payroll" and "/paywall" also start with "/pay".
                    return text.Length == p.Length || char.IsWhiteSpace(text[p.Length]);
                }
            }
            return false;
        }

        public static void Handle(string message, NetworkConnection sender)
        {
            Player from = SenderOf(sender);
            if (from == null)
            {
                Announce(sender, "Could not work out who sent that.");
                return;
            }

            // Only spaces separate words. The amount is the last word and everything between is
            // the name, so "/pay Big Fish 500" pays "Big Fish" 500.
            string[] words = (message ?? "").Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 3)
            {
                Announce(sender, "Usage: /pay <name or steam id> <amount>   (or !pay)");
                return;
            }

            string amountWord = words[words.Length - 1];
            string target = string.Join(" ", words, 1, words.Length - 2);

            // TryParse rejects decimals and anything beyond int range, such as "1.5" or
            // "99999999999".
            if (!int.TryParse(amountWord, out int amount))
            {
                Announce(sender, $"'{amountWord}' is not a number.");
                return;
            }
            if (amount <= 0)
            {
                Announce(sender, "You can only send a positive amount.");
                return;
            }

            Player to = Find(target, from);
            if (to == null)
            {
                Announce(sender, $"No player here matches '{target}'.");
                return;
            }
            // Find skips the sender when matching by name, so this check only catches a payment
            // addressed to the sender's own Steam id.
            if (to == from)
            {
                Announce(sender, "You cannot pay yourself.");
                return;
            }
            if (!Wallets.CanHoldMoney(to))
            {
                Announce(sender, "That player cannot be paid right now.");
                return;
            }

            // The balance is checked before anything moves, so /pay never takes a wallet below
            // zero.
            int held = Wallets.Get(from);
            if (amount > held)
            {
                Announce(sender, $"You only have ${held}.");
                return;
            }

            Wallets.Remove(from, amount);
            Wallets.Add(to, amount);

            Refl.PlayMoneySounds(false, from);
            Refl.PlayMoneySounds(true, to);

            string summary = $"{NameOf(from)} paid {NameOf(to)} ${amount}.";
            Broadcast(summary);
            Plugin.Log.LogInfo(summary);
        }

        private static Player SenderOf(NetworkConnection sender)
        {
            // A null connection is the host invoking it locally.
            if (sender == null) return Player.LocalPlayer;

            // A connection with no matching player yields null, which Handle reports back.
            foreach (Player p in PlayerManager.Players)
                if (p != null && p.Owner == sender) return p;

            return null;
        }

        /// <summary>
        /// Text that parses as a non-zero number is treated only as a Steam id, so a player whose
        /// name is all digits cannot be found by name.
        /// </summary>
        private static Player Find(string text, Player asking)
        {
            if (string.IsNullOrEmpty(text)) return null;
            text = text.Trim();

            // Prefer an exact Steam id, which cannot be spoofed by renaming.
            if (ulong.TryParse(text, out ulong steamId) && steamId > 0)
            {
                foreach (Player p in PlayerManager.Players)
                    if (p != null && p.SteamID == steamId)
                        return p;
                return null;
            }

            var partial = new List<Player>();
            foreach (Player p in PlayerManager.Players)
            {
                if (p == null || p == asking) continue;

                string name = p.SteamName;
                if (string.IsNullOrEmpty(name)) continue;

                if (string.Equals(name, text, StringComparison.OrdinalIgnoreCase))
                    return p; // Exact match wins immediately.

                if (name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                    partial.Add(p);
            }

            // Only accept a partial match if it is unambiguous.
            return partial.Count == 1 ? partial[0] : null;
        }

        private static string NameOf(Player player)
        {
            if (player == null) return "someone";
            string name = player.SteamName;
            return string.IsNullOrEmpty(name) ? "a player" : name;
        }

        private static void Announce(NetworkConnection sender, string text)
        {
            // Everyone sees the reply in chat.
            Broadcast(text);

            // Also write it to the log.
            Plugin.Log.LogInfo($"/pay: {text}");
        }

        private static void Broadcast(string text)
        {
            try
            {
                // Sent to the current lobby's chat.
                if (OnlineChatManager.Instance != null)
                    OnlineChatManager.Instance.SendChatMessage(SteamManager.CurrentLobbyID.m_SteamID, text);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Could not announce a payment in chat: {ex.Message}");
            }
        }
    }

    // ----------------------------------------------------------------------
    // Tab completion for /pay
    // ----------------------------------------------------------------------
    //
    // Polled while the chat box is open: Tab completes the payee's name and
    // pressing it again walks through the other matches.

    internal static class PayComplete
    {
        /// <summary>
        /// Reflection is attempted once. _resolved stops later retries even after a failure,
        /// leaving completion off.
        /// </summary>
        private static FieldInfo _instanceField;
        private static FieldInfo _inputField;
        private static bool _resolved;

        // The name completed from an empty argument, so the same key walks the
        // list rather than jumping back when the caret moves to where we put it.
        private static string _stem;
        private static string _lastWritten;
        private static int _next;

        public static void Reset()
        {
            _stem = null;
            _lastWritten = null;
            _next = 0;
        }

        private static bool Resolve()
        {
            if (_resolved) return _instanceField != null && _inputField != null;
            _resolved = true;

            _instanceField = AccessTools.Field(typeof(ChatManager), "_instance");
            _inputField = AccessTools.Field(typeof(ChatManager), "_chatInputField");

            if (_instanceField == null || _inputField == null)
                Plugin.Log.LogWarning("The chat input box could not be reached, so tab completion for /pay is off.");

            return _instanceField != null && _inputField != null;
        }

        private static TMP_InputField Field()
        {
            // _instance is a static field, hence the null target.
            object instance = _instanceField.GetValue(null);
            return instance == null ? null : _inputField.GetValue(instance) as TMP_InputField;
        }

        public static void Tick()
        {
            if (!Plugin.EnablePayCommand.Value) return;
            if (!ChatManager.IsTyping) return;
            if (!Input.GetKeyDown(KeyCode.Tab)) return;
            if (!Resolve()) return;

            try { Complete(); }
            catch (Exception ex) { Plugin.Log.LogWarning($"Tab completion failed: {ex.Message}"); }
        }

        private static void Complete()
        {
            TMP_InputField input = Field();
            if (input == null) return;

            string text = input.text ?? "";
            if (!PayCommand.Matches(text)) return;

            // The words typed so far, command word included.
            string[] words = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            bool trailingSpace = text.EndsWith(" ", StringComparison.Ordinal);

            // "/pay" or "/pay Na" is the thing being finished, or what was last written when Tab is
            // pressed again. Any other shape is already complete, so leave it alone and let Tab do
            // nothing.
            if ((words.Length > 2 || (words.Length == 2 && trailingSpace)) && !IsCycle(text))
                return;

            string stem = words.Length == 2 && !trailingSpace ? words[1] : "";

            // Text identical to what was last written means Tab was pressed again, so the earlier
            // stem and position are reused.
            if (IsCycle(text))
            {
                stem = _stem ?? "";
            }
            else
            {
                _stem = stem;
                _next = 0;
            }

            List<string> candidates = Candidates(stem);
            if (candidates.Count == 0) return;

            // The index wraps around. With 3 candidates, presses pick 0, 1, 2, then 0 again.
            if (_next >= candidates.Count) _next = 0;
            string pick = candidates[_next];
            _next++;

            // The result is always rewritten with "/pay", even when "!pay" was typed.
            string written = PayCommand.Prefix + " " + pick + " ";
            input.text = written;

            // Put the caret at the end, ready for the amount.
            input.caretPosition = written.Length;
            input.stringPosition = written.Length;
            _lastWritten = written;

            if (candidates.Count > 1)
                Plugin.Log.LogInfo($"Tab completion matches: {string.Join(", ", candidates.ToArray())}");
        }

        private static bool IsCycle(string text)
        {
            return _lastWritten != null && string.Equals(text, _lastWritten, StringComparison.Ordinal);
        }

        private static List<string> Candidates(string stem)
        {
            var result = new List<string>();

            foreach (Player p in PlayerManager.Players)
            {
                // The local player is left out, since paying yourself is refused.
                if (p == null || p == Player.LocalPlayer) continue;

                string name = p.SteamName;
                if (string.IsNullOrEmpty(name)) continue;

                if (string.IsNullOrEmpty(stem) || name.IndexOf(stem, StringComparison.OrdinalIgnoreCase) >= 0)
                    result.Add(name);
            }

            // Sorting keeps the Tab order stable between presses while the player list is
            // unchanged.
            result.Sort(StringComparer.OrdinalIgnoreCase);
            return result;
        }
    }
}
