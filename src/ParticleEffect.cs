/*
 * Runs one instance of a particle effect. It emits particles from its ParticleSystem's shared
 * cache, either at a point or at an actor it follows, then ages and moves them and returns them to
 * the cache when they die. ParticleSystem starts an instance through Spawn and updates it every
 * frame. It reuses the instance once it is stopped with no particles left. Emission is one burst
 * followed by a per-second rate spread over frames. It ends when Duration elapses or Stop is
 * called, and particles already out keep updating until their life runs out.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace GameProject1
{
    // One spawned instance of a particle system: emits at a point, or at an actor while the actor is alive.
    public class ParticleEffect
    {
        public ParticleSystem mParticleSystem;
        public List<Particle> mParticles = new List<Particle>();
        /// <summary>
        /// This is true until Start, so a fresh instance emits nothing.
        /// </summary>
        public bool mStopped = true;

        Actor mActor;
        Vector2 mPosition;
        Color mBlendColor = Color.White;
        /// <summary>
        /// Seconds spent emitting since Reset, compared with Duration.
        /// </summary>
        float mAge;
        /// <summary>
        /// Fractional particles owed, carried between frames so low rates still emit over several
        /// updates.
        /// </summary>
        float mEmitCount;
        bool mBurstDone;

        public ParticleEffect(ParticleSystem particleSystem)
        {
            mParticleSystem = particleSystem;
        }

        public void Start(Actor attachTo, Vector2 position)
        {
            mActor = attachTo;
            mPosition = position;
            // Start resets the tint to white, so SetBlendColor must come after Spawn.
            mBlendColor = Color.White;
            Reset();
        }

        public void SetBlendColor(Color color)
        {
            mBlendColor = color;
        }

        // re-colour the live particles, keeping the alpha each has faded to
        public void SetParticleColor()
        {
            for (int i = 0; i < mParticles.Count; ++i)
            {
                mParticles[i].mColor = new Color(mBlendColor.R, mBlendColor.G, mBlendColor.B, mParticles[i].mColor.A);
            }
        }

        // immediate drops the particles now, otherwise they die out
        public void Stop(bool immediate)
        {
            mStopped = true;
            if (immediate)
            {
                for (int i = 0; i < mParticles.Count; ++i)
                {
                    // Each particle goes back to the shared cache before the list is cleared, so
                    // its pool slot is freed.
                    mParticleSystem.ReleaseParticle(mParticles[i]);
                }
                mParticles.Clear();
            }
        }

        // emit again from the start (burst included)
        public void Reset()
        {
            mStopped = false;
            mAge = 0.0f;
            mEmitCount = 0.0f;
            mBurstDone = false;
        }

        public void Update(float dt)
        {
            ParticleSettings settings = mParticleSystem.mSettings;
            ParticleEffectManager manager = mParticleSystem.mManager;

            // While the attached actor is dead nothing is emitted, but mStopped is not set here.
            if (!mStopped && (mActor == null || mActor.Alive))
            {
                if (mActor != null)
                {
                    mPosition = mActor.mPosition;
                }

                if (!mBurstDone)
                {
                    Emit(settings.BurstCount);
                    mBurstDone = true;
                }

                // every particle is drawn once per viewport: emit fewer when the screen is split
                mEmitCount += settings.EmitRate * dt / manager.numViewports;
                // With EmitRate 30, dt 1/60 and two viewports, 0.25 is added per frame: one
                // particle every fourth frame, with the remainder carried.
                int count = (int)mEmitCount;
                mEmitCount -= count;
                Emit(count);

                mAge += dt;
                // A Duration of 0 means emit until Stop. The check follows emitting, so the last
                // frame still emits.
                if (settings.Duration > 0.0f && mAge >= settings.Duration)
                {
                    mStopped = true;
                }
            }

            float rotationDelta = settings.AngularVelocity * dt;
            float scaleDelta = settings.ScaleDelta * dt;
            float opacityDelta = settings.OpacityDelta * dt;
            // Going backwards lets RemoveAt drop dead particles without skipping the next one.
            for (int i = mParticles.Count - 1; i >= 0; --i)
            {
                Particle particle = mParticles[i];
                particle.mTimeRemaining -= dt;
                if (particle.mTimeRemaining <= 0.0f)
                {
                    mParticleSystem.ReleaseParticle(particle);
                    mParticles.RemoveAt(i);
                }
                else
                {
                    particle.Update(rotationDelta, scaleDelta, opacityDelta);
                    Vector2 position = particle.mPosition;
                    // Wraps the particle to the opposite edge of the world.
                    manager.ApplyExtents(ref position);
                    particle.Position = position;
                }
            }
        }

        void Emit(int count)
        {
            ParticleSettings settings = mParticleSystem.mSettings;
            for (int i = 0; i < count; ++i)
            {
                Particle particle = mParticleSystem.mCache.GetNextParticle();
                // When the cache is used up, the rest of count is dropped, not deferred, because
                // mEmitCount has already been reduced.
                if (particle == null)
                {
                    return; // the system's pool is used up
                }

                particle.mParticleSystem = mParticleSystem;
                particle.Position = mPosition;
                particle.mVelocity = RandomMath.RandomDirection() * RandomMath.RandomBetween(settings.MinSpeed, settings.MaxSpeed);
                particle.mAcceleration = Vector2.Zero;
                particle.mRotation = 0.0f;
                particle.mScale = RandomMath.RandomBetween(settings.MinScale, settings.MaxScale);
                particle.mColor = mBlendColor;
                particle.mTimeRemaining = RandomMath.RandomBetween(settings.MinLife, settings.MaxLife);
                mParticles.Add(particle);
            }
        }
    }
}
