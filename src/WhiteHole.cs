using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace GameProject1
{
    /*
     * A white hole: the exit of its black hole. Its negative gravity modifier pushes everything away.
     */
    public class WhiteHole : Object
    {
        private BlackHole mBlackHole;

        /// <summary>
        /// A mass of 999.9 and a gravity modifier of −1 turn its pull into a strong push; the
        /// looping animation starts at construction.
        /// </summary>
        public WhiteHole(World world)
            : base(world, null)
        {
            SetAccel(999.9f);
            mMass = 999.9f;
            SetGravityModifier(-1.0f);

            PlayAnim(AnimationID.WhiteHole, true, true, true);
        }

        public void SetBlackHole(BlackHole blackHole)
        {
            mBlackHole = blackHole;
        }

        public override void Update(float dt)
        {
            UpdateIdleSound(dt, SoundEffectID.WhiteHoleIdle);
            base.Update(dt);
        }

        // Nothing bounces off a white hole: what comes out of it is pushed away by its gravity
        public override void ApplyCollision(Actor actor)
        {
        }
    }
}
