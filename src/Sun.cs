/*
 * A world object placed at the origin with very large mass and acceleration, playing the Sun
 * animation. Update starts the idle sound once a countdown runs out. A projectile that hits it
 * explodes and dies. A body that touches it is pushed out of overlap and bounced, and characters
 * that touch it are killed outright. The CollidedThisFrame flag on both actors keeps a pair from
 * being resolved twice in a frame.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace GameProject1
{
    public class Sun : Object
    {
        public Sun(World world)
            : base(world, null)
        {
            Position = Vector2.Zero;

            // A mass of 999.9 makes the sun's weight close to 1 when the mass split below is used.
            SetAccel(999.9f);
            mMass = 999.9f;

            PlayAnim(AnimationID.Sun, true, true, true);
        }

        public override void Update(float dt)
        {
            // The sound starts only while mSoundInstance is null. mPlayIdleStartTime counts down
            // by dt until it reaches zero or less, and then the idle sound is requested.
            if (mSoundInstance == null)
            {
                if (mPlayIdleStartTime <= 0.0f)
                {
                    mSoundInstance = mWorld.PlaySoundEffect(SoundEffectID.SunIdle, this, mRadius, 0.0f);
                }
                else
                {
                    mPlayIdleStartTime -= dt;
                }
            }


            base.Update(dt);
        }

        public override void ApplyProjectileCollision(Projectile projectile)
        {
            mWorld.PlaySoundEffect(SoundEffectID.Explosion, this, 0.0f, 0.0f);
            mWorld.CreateExplosion(projectile.mPosition);
            // Every projectile that hits the sun is destroyed, whatever its payload.
            projectile.Alive = false;
        }

        public override void ApplyCollision(Actor actor)
        {
            // Skips the pair if both sides already collided this frame, so the same contact is not
            // resolved a second time from the other side.
            if ((actor.CollidedThisFrame == true) && (CollidedThisFrame == true))
                return;

            Vector2 pushDir = mWorld.CalculateDir(actor, this);
            float dist = pushDir.Length();
            float distMin = mRadius + actor.mRadius;

            // Scales the separation vector by the overlap fraction. For example, with radii 50 +
            // 30 = 80 and a distance of 60, the factor is 0.25, giving an offset 15 units long.
            Vector2 positionOffset = pushDir * ((distMin - dist) / distMin);

            pushDir /= dist;

            Vector2 actorVelocityStore = actor.mVelocity;
            Vector2 starVelocityStore = mVelocity;

            float totalMass = actor.mMass + mMass;
            float actorWeight = actor.mMass / totalMass;
            float starWeight = mMass / totalMass;

            //cache the point of impact
            float actorImpact = Vector2.Dot(actor.mVelocity, pushDir);
            float starImpact = Vector2.Dot(mVelocity, pushDir);

            // Only the closing speed along the contact direction counts, and Math.Max stops bodies
            // that are already separating from getting any impulse. Doubling that speed reflects
            // it, and the 1.1 factor adds extra bounce. For example, a closing speed of 100 gives
            // a change of 220.
            Vector2 velocityDelta = (2.0f * pushDir * Math.Max(actorImpact - starImpact, 0.0f));

            velocityDelta *= 1.1f;

            Vector2 actorVelocityTemp = actor.mVelocity;
            Vector2 starVelocityTemp = mVelocity;

            // There are three cases. If the actor is fixed, only the sun moves. If the sun is
            // fixed or the actor is not a Sun, only the actor moves. Otherwise each body moves by
            // the other's share of the total mass.
            if (actor.GetFixedPos())
            {
                starVelocityTemp += velocityDelta;
                Position = mPosition + positionOffset;
            }
            else if (GetFixedPos() || !(actor is Sun))
            {
                actorVelocityTemp -= velocityDelta;
                actor.Position = actor.mPosition - positionOffset;
            }
            else
            {
                actorVelocityTemp -= velocityDelta * starWeight;
                actor.mPosition = actor.mPosition - positionOffset * starWeight;

                starVelocityTemp += velocityDelta * actorWeight;
                Position = mPosition + positionOffset * actorWeight;
            }

            actor.mVelocity = actorVelocityTemp;
            actor.SetFacing(actorVelocityTemp);
            mVelocity = starVelocityTemp;
            SetFacing(starVelocityTemp);

            float actorVelocityChange;
            float starVelocityChange;
            {
                actorVelocityChange = (actorVelocityTemp - actorVelocityStore).LengthSquared();
                starVelocityChange = (starVelocityTemp - starVelocityStore).LengthSquared();
            }

            // A collision sound plays only when a squared change in velocity exceeds 200000, a
            // speed change of about 447. The actor's sound takes priority over the sun's.
            if (actorVelocityChange > 200000.0f)
            {
                mWorld.PlaySoundEffect(SoundEffectID.Collision, actor, 0.0f, 0.0f);
            }
            else if (starVelocityChange > 200000.0f)
            {
                mWorld.PlaySoundEffect(SoundEffectID.Collision, this, 0.0f, 0.0f);
            }


            // Damage applies only if the actor accepts a health change. A character loses all its
            // health, an Orbitron does so only while its health is above 0.5, and other actors
            // take none.
            if (actor.CanModifyHealth( -1.0f))
            {
                if (actor is Character)
                {
                    // kill the character instantly
                    actor.ModifyHealth(-actor.GetHealth(), GetOwner());
                }
                else if (actor is Orbitron && actor.GetHealth() > .5f)
                {
                    actor.ModifyHealth(-actor.GetHealth(), GetOwner());
                }
            }
            // Setting the flag on both actors makes the reverse pairing return early at the top of
            // this method.
            actor.CollidedThisFrame = true;
            CollidedThisFrame = true;
        }
    }
}
