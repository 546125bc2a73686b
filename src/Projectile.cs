/*
 * An Actor configured from its shooter's fire parameters: Initialise copies position, velocity,
 * owner, scale and color, plays a firing sound and spawns a particle trail, and handles being
 * called again on an existing instance. Update fades the sprite in and out over its lifetime, then
 * kills it, while velocity eases toward the facing vector. Setting Alive always stops and drops
 * the trail.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
namespace GameProject1
{
    /*
     * Projectiles.
     */
    public class Projectile : Actor
    {
        public override bool Alive
        {
            // Because Initialise assigns Alive = true first, this also stops any leftover trail
            // before a new one is spawned.
            set
            {
                if (mTrailEffect != null)
                {
                    mTrailEffect.Stop(false); // Stop emitting particles
                    mTrailEffect = null;
                }
                base.Alive = value;
            }
        }

        public Projectile(World world) : base(world, null)
        {
            // Default animation from the Fire character's projectile until SetFireParams plays the
            // shooter's one.
            PlayAnim(CharacterDB.sInstance.GetParams(CharacterType.Fire).mFireParams.mAnimID, true, true, true);
        }

        public void Initialise(Vector2 pos, Vector2 velocity, Vector2 facing, Actor actor)
        {
            Alive = true;
            mAge = 0.0f;
            mOwner = actor.GetOwner();
            SetFireParams(actor.GetFireParams(true));

            Position = pos;
            mVelocity = velocity;
            SetFacing(facing * mMaxVelocity);
            
            // Angle measured clockwise from screen-up: facing (0,-1) gives 0, facing (1,0) gives
            // π/2.
            mAnimControl.Rotation = (float)Math.Atan2(facing.X, -facing.Y);

            SetDefaultScale(actor.GetFireParams(true).mScale);
            SetColor(actor.GetColor());
            
            // Play firing sound with pan depending on projectile type
            float pan = 0.0f;
            // Pan shifts Fuzz shots 0.25 one way and Elec shots 0.25 the other; other types stay
            // centred.
            if (actor.GetFireParams(true).mAnimID == AnimationID.ProjectileFuzz)
            {
                pan += 0.25f;
            }
            else if (actor.GetFireParams(true).mAnimID == AnimationID.ProjectileElec)
            {
                pan -= 0.25f;
            }
            // Scale above 1.1 picks the big sound; with no sound listeners the normal shot plays
            // at the shooter's position through SoundManager instead of through the world.
            if (actor.GetFireParams(true).mScale > 1.1f)
            {
                mWorld.PlaySoundEffect(SoundEffectID.ShootBig, this, 0.0f, pan);
            }
            else if (SoundManager.sListeners.Length == 0)
            {
                SoundManager.sInstance.PlaySoundEffect(SoundEffectID.Shoot, actor.mPosition, this, 0.0f, pan);
            }
            else
            {
                mWorld.PlaySoundEffect(SoundEffectID.Shoot, this, 0.0f, pan);
            }
            
            // Emit particles
            if (ParticleEffectManager == null) return;
            
            // Cleanup existing trail
            if (mTrailEffect != null) 
            { 
                mTrailEffect.Stop(false); // Stop emitting particles
                mTrailEffect = null;
            }
            
            // Create new trail
            if (actor.GetFireParams(true).mAnimID == AnimationID.ProjectileFuzz)
            {
                mTrailEffect = ParticleEffectManager.SpawnEffect(ParticleEffectType.FuzzProjTrail, this);
            }
            else if (actor.GetFireParams(true).mAnimID == AnimationID.ProjectilePlasma)
            {
                mTrailEffect = ParticleEffectManager.SpawnEffect(ParticleEffectType.PlasmaProjTrail, this);
            }
            else
            {
                mTrailEffect = ParticleEffectManager.SpawnEffect(ParticleEffectType.FireProjTrail, this);
            }

            // Tints the trail with the shooter's color; Update replaces this with the faded color
            // each frame.
            mTrailEffect.SetBlendColor(actor.GetColor());
        }

        public override void Update(float dt)
        {
            // Die
            if (mAge >= mFireParams.mLifetime)
            {
                Alive = false;  // This also stops the particle trail if appropriate

                if (mTrailEffect != null) 
                { 
                    mTrailEffect.Stop(false); // Stop emitting particles
                    mTrailEffect = null;
                }
            }
            else
            {
                // Fade in/out
                byte newAlpha = 255;
                if (mAge < 0.2f)
                {
                    // Fade-in over 0.2 seconds: at age 0.1 the ratio is 0.5 and the cast truncates
                    // 127.5 to 127.
                    newAlpha = (byte)(Math.Max(Math.Min(mAge / 0.2f, 1.0f), 0.0f) * 255);
                }
                else if (mAge > mFireParams.mLifetime - 0.5f)
                {
                    // Fade-out over the last 0.5 seconds: lifetime 2 and age 1.75 give 0.25 / 0.5
                    // = 0.5, alpha 127; with a lifetime under 0.7 the fade-in branch wins while
                    // age is below 0.2.
                    newAlpha = (byte)(Math.Max(Math.Min((mFireParams.mLifetime - mAge) / 0.5f, 1.0f), 0.0f) * 255);
                }

                Color newColor = GetColor();
                newColor.A = newAlpha;
                mAnimControl.Color = newColor;

                if (mTrailEffect != null)
                {
                    mTrailEffect.SetBlendColor(newColor);
                }
            }

            base.Update(dt);
        }

        // Accelerate towards target velocity
        public override void UpdateVelocity(float dt)
        {  
            // The lerp factor is clamped to 1 so a long frame cannot overshoot the target; e.g.
            // accel 4 and dt 0.016 close 6.4% of the gap.
            mVelocity = Vector2.Lerp(mVelocity, mFacing, Math.Min(mAccel * dt, 1.0f));
            Position = mPosition + mVelocity * dt;
        }

        public override void SetFireParams(FireParams fireParams)
        {
            mFireParams = fireParams;
            SetColor(fireParams.mColor);
            MaxVelocity = fireParams.mMaxVelocity;
            mMass = fireParams.mMass;
            SetAccel(fireParams.mAccel);
            PlayAnim(fireParams.mAnimID, true, true, true);
        }

        public override bool CanModifyLocally()
        {
            return true;
        }

        public override void ApplyGravity(ref float gravityForce, ref Vector2 gravityDir, Actor sourceActor) 
        {
            // Pull scales with the source actor's mass and gravity modifier, not the projectile's
            // own, and is added straight to velocity.
            var force = gravityForce * sourceActor.mMass * sourceActor.GetGravityModifier();
            mVelocity += gravityDir * force;
        }

        public float GetDamage()
        {
            return mFireParams.mPayload;
        }

        public override void ApplyProjectileCollision(Projectile projectile)
        {
            mWorld.PlaySoundEffect(SoundEffectID.Explosion, this, 0.0f, 0.0f);
            // The explosion sits midway between both projectiles; damage is this payload plus a
            // quarter of the other's, e.g. 10 and 8 give 12, and both are killed.
            var explosionPos = (mPosition + projectile.mPosition) / 2.0f;
            mWorld.CreateExplosion(explosionPos);
            mWorld.ApplyExplosionDamage(explosionPos, GetDamage() + projectile.GetDamage() * 0.25f, GetOwner(), projectile.GetOwner());

            Alive = false;
            projectile.Alive = false;
        }

    }
}
