/*
 * Keeps the balance the host last sent this client and hands each new value, with the size of its
 * change, to the game.
 */
namespace NoSharedMoney
{
    public static class ClientMoney
    {
        public static int Money { get; private set; }
        public static void Apply(int money)
        {
            int delta = money - Money;
            Money = money;
            Refl.SetStaticMoney(money);
            Refl.RaiseOnItemSold();
            // A drop from 50 to 30 passes 20 and false.
            PlayerUI.SetMoney(money, delta < 0 ? -delta : delta, delta > 0, Currency.Money);
        }
        public static void Reset() { Money = 0; Refl.SetStaticMoney(0); }
    }
}
