using System;
using Microsoft.Xna.Framework;

namespace GameProject1
{
    /*
     * An asteroid: moves with the gravity of the gravity bodies and bounces off what it hits.
     * The level data usually sets its animation, mass and scale.
     */
    public class Asteroid : Actor
    {
        /// <summary>
        /// Mass defaults to 10 until level data overrides it.
        /// </summary>
        public Asteroid(World world)
            : base(world, null)
        {
            mMass = 10.0f;

            PlayAnim(AnimationID.Asteroid1, true, true, true);
        }
    }
}
