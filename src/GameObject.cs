/*
 * Stores an object's float position with a truncated integer copy and a collision radius; writing
 * through Position updates both, while assigning mPosition directly leaves mPositionInt unchanged.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GameProject1
{
    public class GameObject
    {
        public Vector2 mPosition = new Vector2(0, 0);
        public Vector2Int mPositionInt = new Vector2Int(0, 0);
        public float mRadius = 32;

        public virtual Vector2 Position
        {
            set
            {
                mPosition = value;
                mPositionInt.X = (int)value.X;
                mPositionInt.Y = (int)value.Y;
            }
        }
    }
}
