/*
 * Holds the shared state of one effect type: its settings, its texture, a ParticleCache sized for
 * the worst case, and a fixed set of ParticleEffect instances split between an active list and a
 * free queue. Spawn hands out a free instance, else takes over a stopped active one, else returns
 * a spare. Update runs each active instance and queues finished ones as free again. Draw walks the
 * cache's particle list, not the effects.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GameProject1
{
    // One registered effect type: its settings, texture, particle pool and effect instances.
    public class ParticleSystem
    {
        public ParticleEffectManager mManager;
        public ParticleSettings mSettings;
        public Texture2D mTexture;
        public Vector2 mOrigin;
        public ParticleCache mCache;

        List<ParticleEffect> mActiveEffects;
        Queue<ParticleEffect> mFreeEffects;
        ParticleEffect mSpareEffect;    // handed out when every instance is emitting; never updated or drawn

        public ParticleSystem(ParticleEffectManager manager, ParticleSettings settings, Texture2D texture, int maxInstances)
        {
            mManager = manager;
            mSettings = settings;
            mTexture = texture;
            // Rotation and scale pivot on the texture centre.
            mOrigin = new Vector2(texture.Width, texture.Height) / 2;

            // most particles one instance has alive at once (the +1 covers emitting in whole updates)
            int particlesPerEffect = settings.BurstCount + (int)Math.Ceiling(settings.EmitRate * settings.MaxLife) + 1;
            // BurstCount 10, EmitRate 20 and MaxLife 1.5 give 10 + 30 + 1 = 41 per instance, so 4
            // instances get a cache of 164.
            mCache = new ParticleCache(maxInstances * particlesPerEffect);

            mActiveEffects = new List<ParticleEffect>(maxInstances);
            mFreeEffects = new Queue<ParticleEffect>(maxInstances);
            for (int i = 0; i < maxInstances; ++i)
            {
                mFreeEffects.Enqueue(new ParticleEffect(this));
            }
            mSpareEffect = new ParticleEffect(this);
        }

        public ParticleEffect Spawn(Actor attachTo, Vector2 position)
        {
            ParticleEffect effect = null;
            if (mFreeEffects.Count > 0)
            {
                effect = mFreeEffects.Dequeue();
            }
            else
            {
                // take over the oldest instance that is only letting its particles die out
                for (int i = 0; i < mActiveEffects.Count; ++i)
                {
                    if (mActiveEffects[i].mStopped)
                    {
                        effect = mActiveEffects[i];
                        mActiveEffects.RemoveAt(i);
                        // Stop(true) returns the taken-over instance's remaining particles to the
                        // cache before it restarts.
                        effect.Stop(true);
                        break;
                    }
                }
            }

            if (effect == null)
            {
                // Callers never get null. The spare is never Started or listed as active, so
                // nothing it is told to do shows.
                return mSpareEffect;
            }

            effect.Start(attachTo, position);
            mActiveEffects.Add(effect);
            return effect;
        }

        public void ReleaseParticle(Particle particle)
        {
            // The cache is given the particle's current index in its Particles list, found by
            // IndexOf.
            mCache.ReleaseParticle(particle, mCache.Particles.IndexOf(particle));
        }

        public void Update(float dt)
        {
            // Going backwards lets finished effects be removed during the loop.
            for (int i = mActiveEffects.Count - 1; i >= 0; --i)
            {
                ParticleEffect effect = mActiveEffects[i];
                effect.Update(dt);

                // finished: stopped and no particles left
                if (effect.mStopped && effect.mParticles.Count == 0)
                {
                    mActiveEffects.RemoveAt(i);
                    mFreeEffects.Enqueue(effect);
                }
            }
        }

        public void Clear()
        {
            for (int i = 0; i < mActiveEffects.Count; ++i)
            {
                mActiveEffects[i].mStopped = true;
                // Particles are dropped here without ReleaseParticle, and mCache.Reset is then
                // called for the whole pool.
                mActiveEffects[i].mParticles.Clear();
                mFreeEffects.Enqueue(mActiveEffects[i]);
            }
            mActiveEffects.Clear();
            mCache.Reset();
        }

        public void Draw(ViewportRenderer renderer)
        {
            // Drawing from the cache list draws the particles of every instance in one pass.
            List<Particle> particles = mCache.Particles;
            for (int i = 0; i < particles.Count; ++i)
            {
                Particle particle = particles[i];
                renderer.Draw(mTexture, particle.mPosition, null, particle.mColor, particle.mRotation, mOrigin, particle.mScale, SpriteEffects.None, 1.0f);
            }
        }
    }
}
