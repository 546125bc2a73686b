/*
 * Orders players for rankings, highest score first. On equal scores, PlayerSurvivorComparer first
 * prefers more lives; after that, both comparers rank local players first, then players without an
 * AI, then the higher UniqueId.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;



namespace GameProject1
{
    public class PlayerScoreComparer : IComparer<Player>
    {
        public int Compare(Player x, Player y)
        {
            if (y.PlayerData.Score == x.PlayerData.Score)
            {
                if (x is LocalPlayer && !(y is LocalPlayer))
                {
                    return -1;
                }

                if (y is LocalPlayer && !(x is LocalPlayer))
                {
                    return 1;
                }

                if (x.AI == null && y.AI != null)
                {
                    return -1;
                }

                if (y.AI == null && x.AI != null)
                {
                    return 1;
                }

                // Distinct ids never tie, so distinct players always compare unequal.
                return y.UniqueId.CompareTo(x.UniqueId);
            }

            // Reversed operands give descending order: with x scoring 10 and y scoring 7, 7 is
            // compared to 10, the result is negative, and x sorts first.
            return y.PlayerData.Score.CompareTo(x.PlayerData.Score);
        }


    }

    public class PlayerSurvivorComparer : IComparer<Player>
    {
        public int Compare(Player x, Player y)
        {
            if (y.PlayerData.Score == x.PlayerData.Score)
            {
                // Lives are compared only between equal scores, again in descending order.
                if (x.PlayerData.Lives != y.PlayerData.Lives)
                {
                    return (y.PlayerData.Lives).CompareTo(x.PlayerData.Lives);
                }

                if (x is LocalPlayer && !(y is LocalPlayer))
                {
                    return -1;
                }

                if (y is LocalPlayer && !(x is LocalPlayer))
                {
                    return 1;
                }

                if (x.AI == null && y.AI != null)
                {
                    return -1;
                }

                if (y.AI == null && x.AI != null)
                {
                    return 1;
                }

                return y.UniqueId.CompareTo(x.UniqueId);
            }

            return y.PlayerData.Score.CompareTo(x.PlayerData.Score);
        }


    }
}
