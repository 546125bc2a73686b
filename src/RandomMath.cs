/*
 * Shares one Random across the game for uniform floats and unit direction vectors.
 */
using System;
using Microsoft.Xna.Framework;

namespace GameProject1
{
    public static class RandomMath
    {
        private static Random random = new Random();

        public static Random Random
        {
            get { return RandomMath.random; }
        }

        public static float RandomBetween(float minimum, float maximum)
        {
            // NextDouble lies in [0, 1), so the result lies in [minimum, maximum); for -0.25 to
            // 0.25, a draw of 0.5 gives 0.
            return minimum + (float)random.NextDouble() * (maximum - minimum);
        }

        public static Vector2 RandomDirection()
        {
            float angle = RandomBetween(0.0f, MathHelper.TwoPi);
            return new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle));
        }

        public static Vector2 RandomDirection(float minimumAngle, float maximumAngle)
        {
            // Inputs are in degrees and shifted back a quarter turn, so 0 degrees gives (0, -1)
            // and 90 degrees gives (1, 0).
            float angle = RandomBetween(MathHelper.ToRadians(minimumAngle), MathHelper.ToRadians(maximumAngle)) - MathHelper.PiOver2;
            return new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle));
        }
    }
}
