/*
 * Packs a 2D vector whose components lie in -1..1 into one byte per axis, and unpacks it back to
 * floats.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GameProject1
{
    public struct ByteVector2
    {
        public byte X;
        public byte Y;

        public ByteVector2( byte X, byte Y )
        {
            this.X = X;
            this.Y = Y;
        }

        public ByteVector2( Vector2 vector2 )
        {
            // Maps -1..1 onto 0..255, and the added half rounds to the nearest byte; for example,
            // 0 becomes 127.5 + .5, which truncates to 128.
            this.X = (byte)((vector2.X + 1)/2*255 + .5f);
            this.Y = (byte)((vector2.Y + 1)/2*255 + .5f);
        }

        public Vector2 Vector2
        {
            // Subtracts half a step before rescaling, so byte 128 decodes to exactly 0:
            // (127.5/255)*2 - 1 = 0.
            get { return new Vector2( ( X - .5f )/255*2 - 1, ( Y - .5f )/255*2 - 1 ); }
            set
            {
                X = (byte)(((value.X + 1)/2)*255 + .5f);
                Y = (byte)(((value.Y + 1)/2)*255 + .5f);
            }
        }
    }
}
