using System;
using Microsoft.Xna.Framework;

namespace GameProject1
{
    /*
     * A planet: moves with the gravity of the gravity bodies and bounces off what it hits.
     * The level data usually sets its animation, mass and scale.
     */
    public class Planet : Actor
    {
        public Planet(World world)
            : base(world, null)
        {
            // Only a starting value; the level data usually sets its own mass.
            mMass = 100.0f;

            PlayAnim(AnimationID.Planet1, true, true, true);
        }
    }
}
