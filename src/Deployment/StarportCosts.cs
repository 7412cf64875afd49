/*
 * Charges the starport's build bill. Each base amount is scaled by the multiplier and rounded up,
 * every material is checked against the player's inventory, and nothing is taken unless all of
 * them suffice. Describe formats the same counts, so the shown and charged amounts always agree.
 */
using System;

namespace PelleRex.Starport.Deployment
{
    /// <summary>
    /// 建站材料：基础账单按倍率向上取整，从玩家背包一次扣齐，缺一样就一样都不扣。
    /// </summary>
    public static class StarportCosts
    {
        // 物品 id 与 1× 数量：钢材、钛合金、框架材料、处理器。
        private static readonly int[,] BaseBill = { { 1102, 200 }, { 1103, 100 }, { 1104, 40 }, { 1105, 30 } };

        private static int CountFor(int index, double multiplier)
        {
            // Rounded first so 200 × 0.1 is 20, not 21.
            return (int)Math.Ceiling(Math.Round(BaseBill[index, 1] * multiplier, 6));
        }

        private static string ItemName(int itemId)
        {
            ItemProto item = LDB.items != null ? LDB.items.Select(itemId) : null;
            // When the item table is missing or has no such item, the name falls back to "#" and
            // the id.
            return item != null ? item.name : "#" + itemId;
        }

        public static bool Consume(double multiplier, out string reason)
        {
            reason = "";
            StorageComponent package = GameMain.mainPlayer != null ? GameMain.mainPlayer.package : null;
            if (package == null)
            {
                reason = "玩家背包不可用";
                return false;
            }

            for (int i = 0; i < BaseBill.GetLength(0); i++)
            {
                int have = package.GetItemCount(BaseBill[i, 0]);
                int need = CountFor(i, multiplier);
                // Every shortfall is collected, not just the first, each as "name have/need" and
                // separated by 、.
                if (have < need) { reason += (reason.Length > 0 ? "、" : "") + ItemName(BaseBill[i, 0]) + " " + have + "/" + need; }
            }

            if (reason.Length > 0) { return false; }
            // Items are taken only after the first pass found no shortfall. The out value from
            // TakeItem is ignored.
            for (int i = 0; i < BaseBill.GetLength(0); i++)
            {
                int inc;
                package.TakeItem(BaseBill[i, 0], CountFor(i, multiplier), out inc);
            }

            return true;
        }

        public static string Describe(double multiplier)
        {
            string text = "";
            for (int i = 0; i < BaseBill.GetLength(0); i++)
            {
                text += (i > 0 ? " · " : "") + ItemName(BaseBill[i, 0]) + "×" + CountFor(i, multiplier);
            }

            return text;
        }
    }
}
