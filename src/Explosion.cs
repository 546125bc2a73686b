/*
 * An actor that plays the explosion animation once and marks itself dead when it stops. Initialize
 * rearms an existing instance so it can be reused at a new position with a zero age and a random
 * rotation.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;

namespace GameProject1
{
    public class Explosion : Actor
    {
        public Explosion(World world)
            : base(world, null)
        {
            PlayAnim(AnimationID.Explosion, false, true, false);
        }

        public void Initialize(Vector2 position)
        {
            Position = position;
            Alive = true;
            mAge = 0.0f;
            PlayAnim(AnimationID.Explosion, false, true, false);
            RandomMath.RandomBetween(-0.25f, 0.25f);

            mAnimControl.Rotation = RandomMath.RandomBetween(0, MathHelper.TwoPi);
        }

        public override void Update(float dt)
        {
            if (!mAnimControl.IsAnimPlaying(AnimationID.Explosion, true))
                Alive = false;
            base.Update(dt);
        }


        public override void UpdateVelocity(float dt)
        {
            // Eases velocity toward mFacing: accel 4 and dt 0.1 close 40 percent of the gap, and
            // the cap at 1 stops a long frame from overshooting.
            mVelocity = Vector2.Lerp(mVelocity, mFacing, Math.Min(mAccel * dt, 1.0f));

            Position = mPosition + (mVelocity * dt);
        }
    }
}
