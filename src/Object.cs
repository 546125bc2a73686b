using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace GameProject1
{
    /*
     * Base of the gravity bodies (Sun, BlackHole, WhiteHole): the World pulls everything towards them.
     * Each plays an idle sound loop, started mPlayIdleStartTime seconds after it comes to life.
     */
    public class Object : Actor
    {
        protected SoundEffectInstance mSoundInstance;
        protected float mPlayIdleStartTime;

        public override bool Alive
        {
            set
            {
                if (value == true)
                {
                    // A random 0..1 second delay, so bodies brought alive together do not start
                    // their idle loops at the same instant.
                    mPlayIdleStartTime = RandomMath.RandomBetween(0.0f, 1.0f);
                }
                else if (mSoundInstance != null)
                {
                    mSoundInstance.Stop();
                    // Nulled so that UpdateIdleSound starts a fresh loop if the body comes alive
                    // again.
                    mSoundInstance = null;
                }
                base.Alive = value;
            }
        }

        public Object(World world, Player owner)
            : base(world, owner)
        {
        }

        // Starts the idle loop once its delay has run out, as Sun does.
        protected void UpdateIdleSound(float dt, SoundEffectID idleSound)
        {
            // Once started, the loop is never restarted here; only setting Alive to false clears
            // it.
            if (mSoundInstance == null)
            {
                if (mPlayIdleStartTime <= 0.0f)
                {
                    mSoundInstance = mWorld.PlaySoundEffect(idleSound, this, mRadius, 0.0f);
                }
                else
                {
                    mPlayIdleStartTime -= dt;
                }
            }
        }
    }
}
