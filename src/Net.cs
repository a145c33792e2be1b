/*
 * Carries three message types over FishNet: the handshake goes from client to server, while a
 * client's own balance and the table of all balances go from server to client. RegisterSerializers
 * installs the read and write functions for all three once. TryRegisterHandlers attaches the
 * receivers, which pass messages on to Wallets.MarkModded, ClientMoney.Apply and Balances.Apply.
 * The send methods do nothing unless the matching side has started; of them, only PushBalances
 * calls RegisterSerializers itself.
 */
using System;
using FishNet;
using FishNet.Connection;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

namespace NoSharedMoney
{
    // Messages between the host and modded clients: a handshake from each client, each client's own balance,
    // and everyone's balances.
    public static class Net
    {
        /// <summary>
        /// Sent in every handshake, and the server hands it to Wallets.MarkModded with the
        /// connection.
        /// </summary>
        public const int ProtocolVersion = 1;

        /// <summary>
        /// Each flag is set just before its one-time registration, so repeated calls are harmless.
        /// </summary>
        static bool _serializersRegistered;
        /// <summary>
        /// Server and client are tracked apart because either manager can be null on a call, and
        /// that side then registers on a later one.
        /// </summary>
        static bool _serverRegistered;
        static bool _clientRegistered;

        public static void RegisterSerializers()
        {
            if (_serializersRegistered) return;
            _serializersRegistered = true;

            // Each reader must consume fields in the same order and width as its writer.
            GenericWriter<MoneySyncBroadcast>.SetWrite((w, v) =>
            {
                w.WriteInt32(v.Money);
            });
            GenericReader<MoneySyncBroadcast>.SetRead(r => new MoneySyncBroadcast
            {
                Money = r.ReadInt32()
            });

            GenericWriter<ModHandshakeBroadcast>.SetWrite((w, v) =>
            {
                w.WriteInt32(v.Version);
            });
            GenericReader<ModHandshakeBroadcast>.SetRead(r => new ModHandshakeBroadcast
            {
                Version = r.ReadInt32()
            });

            GenericWriter<BalancesBroadcast>.SetWrite((w, v) =>
            {
                // Writes only whole pairs: the shorter array sets the count, and a null array
                // gives zero, so 3 ids with 2 amounts writes 2 pairs.
                int count = v.Ids != null && v.Money != null ? Math.Min(v.Ids.Length, v.Money.Length) : 0;
                w.WriteInt32(count);
                for (int i = 0; i < count; i++)
                {
                    w.WriteUInt64(v.Ids[i]);
                    w.WriteInt32(v.Money[i]);
                }
            });
            GenericReader<BalancesBroadcast>.SetRead(r =>
            {
                int count = r.ReadInt32();
                // A count below 0 or above 64 becomes zero, giving empty arrays instead of a large
                // allocation from a bad message.
                if (count < 0 || count > 64) count = 0;
                var ids = new ulong[count];
                var money = new int[count];
                for (int i = 0; i < count; i++)
                {
                    ids[i] = r.ReadUInt64();
                    money[i] = r.ReadInt32();
                }
                return new BalancesBroadcast { Ids = ids, Money = money };
            });
        }

        public static void TryRegisterHandlers()
        {
            // Returns before any flag is set, so a later call can still register everything.
            if (InstanceFinder.NetworkManager == null) return;

            RegisterSerializers();

            if (!_serverRegistered && InstanceFinder.ServerManager != null)
            {
                _serverRegistered = true;
                // The true argument makes the server accept this message only from authenticated
                // connections.
                InstanceFinder.ServerManager.RegisterBroadcast<ModHandshakeBroadcast>(OnHandshakeFromClient, true);
                Plugin.Log.LogDebug("Registered server broadcast handler.");
            }

            if (!_clientRegistered && InstanceFinder.ClientManager != null)
            {
                _clientRegistered = true;
                InstanceFinder.ClientManager.RegisterBroadcast<MoneySyncBroadcast>(OnMoneyFromServer);
                InstanceFinder.ClientManager.RegisterBroadcast<BalancesBroadcast>(OnBalancesFromServer);
                Plugin.Log.LogDebug("Registered client broadcast handler.");
            }
        }

        static void OnHandshakeFromClient(NetworkConnection conn, ModHandshakeBroadcast msg, Channel channel)
        {
            Wallets.MarkModded(conn, msg.Version);
        }

        static void OnMoneyFromServer(MoneySyncBroadcast msg, Channel channel)
        {
            ClientMoney.Apply(msg.Money);
        }

        /// <summary>
        /// Balances.Apply replaces the whole known table and redraws nameplates.
        /// </summary>
        static void OnBalancesFromServer(BalancesBroadcast msg, Channel channel)
        {
            Balances.Apply(msg.Ids, msg.Money);
        }

        /// Send every wallet to all modded clients.
        public static void PushBalances(ulong[] ids, int[] money)
        {
            // Only a running server sends, so on a plain client this returns.
            if (!InstanceFinder.IsServerStarted || InstanceFinder.ServerManager == null) return;
            try
            {
                // Called here as well so the writer exists even if handlers have not been
                // registered yet.
                RegisterSerializers();
                InstanceFinder.ServerManager.Broadcast(new BalancesBroadcast { Ids = ids, Money = money }, true, Channel.Reliable);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not send balances to clients: " + e.Message);
            }
        }

        public static void SendHandshake()
        {
            // Only a started client sends; the server side answers by marking the connection.
            if (!InstanceFinder.IsClientStarted || InstanceFinder.ClientManager == null) return;
            try
            {
                InstanceFinder.ClientManager.Broadcast(new ModHandshakeBroadcast { Version = Net.ProtocolVersion }, Channel.Reliable);
            }
            catch (Exception e) { Plugin.Log.LogError("Failed to send handshake: " + e); }
        }

        public static void SendMoney(NetworkConnection conn, int money)
        {
            // Quietly skips a null or inactive connection, since there is nobody to receive it.
            if (!InstanceFinder.IsServerStarted || InstanceFinder.ServerManager == null || conn == null || !conn.IsActive)
                return;

            try
            {
                // Goes to this one connection only, unlike PushBalances which broadcasts to all
                // clients.
                InstanceFinder.ServerManager.Broadcast(conn, new MoneySyncBroadcast { Money = money }, true, Channel.Reliable);
            }
            catch (Exception e) { Plugin.Log.LogError("Failed to send money to client " + conn.ClientId + ": " + e); }
        }
    }
}
