using FishNet.Broadcast;

namespace NoSharedMoney
{
    /// The server tells one client its player's own balance.
    public struct MoneySyncBroadcast : IBroadcast
    {
        public int Money;
    }

    /// Each modded client says which protocol it speaks, so the server knows to send it balances.
    public struct ModHandshakeBroadcast : IBroadcast
    {
        public int Version;
    }

    /// Every balance, as parallel arrays of Steam ids and money.
    public struct BalancesBroadcast : IBroadcast
    {
        public ulong[] Ids;
        public int[] Money;
    }
}
