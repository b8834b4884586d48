using System;
using GTA;
using GTA.Native;
using StreetsOfLS.Jobs;

namespace StreetsOfLS.Core
{
    // Your in-game money.
    //
    // While the player is in the body of one of the story characters, money is
    // read from and written to that character's own cash stat; otherwise the
    // player's money is used directly.
    public static class Wallet
    {
        /// <summary>
        /// Index into CashStats: michael 0, franklin 1, trevor 2. Any other value, including null,
        /// gives -1, which means the player's own money.
        /// </summary>
        private static int ProxyIndex() =>
            SkinChanger.ProxyCharacter == "michael" ? 0
            : SkinChanger.ProxyCharacter == "franklin" ? 1
            : SkinChanger.ProxyCharacter == "trevor" ? 2 : -1;

        private static readonly string[] CashStats =
            { "SP0_TOTAL_CASH", "SP1_TOTAL_CASH", "SP2_TOTAL_CASH" };

        public static int Money
        {
            get
            {
                int p = ProxyIndex();
                if (p < 0) return Game.Player.Money;
                OutputArgument o = new OutputArgument();
                Function.Call(Hash.STAT_GET_INT, Game.GenerateHash(CashStats[p]), o, -1);
                return o.GetResult<int>();
            }
            set
            {
                int p = ProxyIndex();
                // Outside a story body the value goes to Game.Player.Money unclamped. In one, -50
                // would be stored as 0.
                if (p < 0) { Game.Player.Money = value; return; }
                // The stat never goes below zero.
                Function.Call(Hash.STAT_SET_INT, Game.GenerateHash(CashStats[p]),
                              Math.Max(0, value), true);
            }
        }
    }
}
