using Torvono.Game;
using Torvono.Gathering;
using Torvono.Player;
using UnityEngine;

namespace Torvono.Trade
{
    /// <summary>
    /// The merchant: sell gathered goods for rupees, buy items such as medicine,
    /// and buy Torvono tokens for rupees.
    /// </summary>
    public static class Market
    {
        /// <summary>What the merchant pays per unit of each item.</summary>
        public static int SellPrice(Item item)
        {
            // These are per-unit payouts; buying costs twice this plus one (see BuyPrice).
            switch (item)
            {
                case Item.PalmWood:   return 2;
                case Item.SidrWood:   return 3;
                case Item.CoralStone: return 3;
                case Item.Clay:       return 2;
                case Item.Salt:       return 2;
                case Item.Dates:      return 3;
                case Item.Shells:     return 2;
                case Item.Wool:       return 4;
                case Item.Meat:       return 5;
                case Item.Milk:       return 3;
                case Item.Eggs:       return 3;
                case Item.SidrHoney:  return 30;
                case Item.Pearl:      return 80;
                case Item.Gold:       return 50;
                case Item.Arfaj:      return 3;
                // Any item not listed, including Fossil, pays 50.
                default:              return 50;   // anything else
            }
        }

        /// <summary>Whether the merchant sells this item - honey, pearls, fossils and gold are only found.</summary>
        public static bool ForSale(Item item) =>
            item != Item.SidrHoney && item != Item.Pearl && item != Item.Fossil && item != Item.Gold;

        /// <summary>What the merchant charges per unit - medicine in particular must be buyable.</summary>
        public static int BuyPrice(Item item) => SellPrice(item) * 2 + 1;

        /// <summary>Sells up to <paramref name="amount"/>. Returns how many were sold.</summary>
        public static int Sell(GameObject player, Item item, int amount)
        {
            var inv = player != null ? player.GetComponent<Inventory>() : null;
            var stats = player != null ? player.GetComponent<PlayerStats>() : null;
            if (inv == null || stats == null) return 0;
            int n = Mathf.Min(amount, inv.Count(item));
            // The stock is removed before rupees are paid; a failed removal pays nothing.
            if (n <= 0 || !inv.TryRemove(item, n)) return 0;
            stats.AddRupees(n * SellPrice(item));
            return n;
        }

        /// <summary>Buys up to <paramref name="amount"/> units of an item. Returns how many were bought.</summary>
        public static int Buy(GameObject player, Item item, int amount)
        {
            var inv = player != null ? player.GetComponent<Inventory>() : null;
            var stats = player != null ? player.GetComponent<PlayerStats>() : null;
            if (inv == null || stats == null || !ForSale(item)) return 0;
            int price = BuyPrice(item);
            // The count is capped by what the rupees cover and by the free bag room for this item.
            int n = Mathf.Min(amount, Mathf.Min(stats.Rupees / price, inv.Room(item)));
            // When both limits are hit, the rupee message wins.
            if (n <= 0) { PrototypeHUD.Show(stats.Rupees < price ? "Not enough rupees." : "Your bag is full!", 2f); return 0; }
            // If the spend fails nothing is added, so the bag and purse stay consistent.
            if (!stats.TrySpend(n * price)) return 0;
            inv.Add(item, n, false);
            return n;
        }

        /// <summary>Exchange rate: 100 rupees buys one Torvono token.</summary>
        public static int BuyTokens(GameObject player, int amount)
        {
            var stats = player != null ? player.GetComponent<PlayerStats>() : null;
            if (stats == null) return 0;
            // Rupees are converted to whole tokens only; for example 250 rupees buys at most 2.
            int n = Mathf.Min(amount, stats.Rupees / 100);
            if (n <= 0) { PrototypeHUD.Show("Not enough rupees.", 2f); return 0; }
            if (!stats.TrySpend(n * 100)) return 0;
            stats.AddTorvonoTokens(n);
            return n;
        }
    }

    /// <summary>A trading post: sell, buy gear, or buy the goods the towns are known for.</summary>
    public class TradingPost : Torvono.Story.Interactable
    {
        /// <summary>Which town this stall is in.</summary>
        public string townName = "Al-Qibla";
        /// <summary>
        /// True when the stall is showing town goods instead of items; each open resets it to
        /// false.
        /// </summary>
        public static bool Goods;

        /// <summary>
        /// Only one stall is open at a time; these statics describe it for the UI.
        /// </summary>
        public static TradingPost Open { get; private set; }
        public static GameObject User { get; private set; }
        public static bool Selling = true;
        private static int _closedFrame = -1;

        public override string Prompt => "Trading Post (buy and sell)";
        public override string PromptArabic => "التاجر: بيع وشراء";

        public override void Interact(GameObject player)
        {
            // The press that just closed the stall must not open it again.
            if (Time.frameCount == _closedFrame) return;
            // Opening always starts on the selling page, and the open frame is recorded so Update
            // doesn't close it on the same press.
            Open = this; User = player; Selling = true; Goods = false; _openedFrame = Time.frameCount;
            // Player input stays blocked under the "trade" key until Close releases it.
            Core.TorvonoInput.Block("trade", true);
        }

        public static void Close()
        {
            if (Open == null) return;
            // The closing frame is stored so Interact ignores the press that closed the stall.
            _closedFrame = Time.frameCount;     // any press this very frame belongs to the closing, not to buying
            Open = null; User = null;
            Core.TorvonoInput.Block("trade", false);
        }

        private int _openedFrame;
        private void Update()
        {
            // Only the open stall listens, and it skips the frame it was opened in.
            if (Open != this || Time.frameCount == _openedFrame) return;   // the press that opened us doesn't close
            if (Core.TorvonoInput.MenuClosePressed || Core.TorvonoInput.EscapePressed) Close();
        }

        protected override void OnDisable()
        {
            // A stall switched off while open would otherwise leave input blocked under "trade".
            if (Open == this) Close();
            base.OnDisable();
        }
    }
}
