/*
 * Holds a mutable integer X/Y pair and converts it to an XNA float Vector2 on demand.
 */
using Microsoft.Xna.Framework;

namespace GameProject1
{
    public class Vector2Int
    {
        public int X;
        public int Y;

        public Vector2Int(int x, int y)
        {
            X = x;
            Y = y;
        }

        public Vector2 ToVector2()
        {
            return new Vector2(X, Y);
        }
    }
}
