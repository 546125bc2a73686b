/*
 * Owns one ParticleSystem per ParticleEffectType, indexed by the enum value, and passes Update,
 * Clear and Draw to the registered slots. RegisterParticleEffect reads a settings XML file and
 * loads its texture through the ContentManager before building the system. Init must give the
 * world size before ApplyExtents can wrap the positions each ParticleEffect hands it. Effects read
 * numViewports to divide their emit rate. A second Draw overload renders a given particle list on
 * screen.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace GameProject1
{
    // Holds one ParticleSystem per registered ParticleEffectType, spawns, updates and draws their effects.
    public class ParticleEffectManager
    {
        public int numViewports = 1;

        ContentManager mContent;
        /// <summary>
        /// Slots stay null until registered or after UnregisterParticleEffect; Update, Clear and
        /// Draw skip null slots.
        /// </summary>
        ParticleSystem[] mParticleSystems = new ParticleSystem[(int)ParticleEffectType.NumParticleEffectType];
        Vector4 mExtents;
        Vector2 mExtentsSize;

        public ParticleEffectManager(ContentManager content)
        {
            mContent = content;
        }

        public void RegisterParticleEffect(ParticleEffectType type, string filename, int maxInstances)
        {
            ParticleSettings settings = ParticleSettings.Load(filename);
            Texture2D texture = mContent.Load<Texture2D>(settings.TextureName);
            // Registering a type again replaces its system along with its pool and active effects.
            mParticleSystems[(int)type] = new ParticleSystem(this, settings, texture, maxInstances);
        }

        public void UnregisterParticleEffect(ParticleEffectType type)
        {
            mParticleSystems[(int)type] = null;
        }

        // the world's size: particles wrap around its edges as actors do
        public void Init(Vector2 extentsSize)
        {
            mExtentsSize = extentsSize;
            // Extents are (left, top, right, bottom) centred on the origin, so a size of 2000×1000
            // gives (-1000,-500,1000,500).
            mExtents = new Vector4(-extentsSize.X / 2, -extentsSize.Y / 2, extentsSize.X / 2, extentsSize.Y / 2);
        }

        public void ApplyExtents(ref Vector2 pos)
        {
            // At most one world size is added or subtracted per axis per call. With width 2000, an
            // x of 1010 becomes -990.
            if (pos.X < mExtents.X) pos.X += mExtentsSize.X;
            else if (pos.X > mExtents.Z) pos.X -= mExtentsSize.X;
            if (pos.Y < mExtents.Y) pos.Y += mExtentsSize.Y;
            else if (pos.Y > mExtents.W) pos.Y -= mExtentsSize.Y;
        }

        public void Clear()
        {
            for (int i = 0; i < mParticleSystems.Length; ++i)
            {
                if (mParticleSystems[i] != null)
                {
                    mParticleSystems[i].Clear();
                }
            }
        }

        public void Update(GameTime gameTime)
        {
            // All systems advance by the same dt in seconds.
            float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;
            for (int i = 0; i < mParticleSystems.Length; ++i)
            {
                if (mParticleSystems[i] != null)
                {
                    mParticleSystems[i].Update(dt);
                }
            }
        }

        // draws the particles of the systems that use this blend mode, at their world positions
        public void Draw(ViewportRenderer renderer, SpriteBlendMode blendMode)
        {
            for (int i = 0; i < mParticleSystems.Length; ++i)
            {
                // Only systems whose settings match blendMode draw in this call, so the caller can
                // batch each blend mode separately.
                if (mParticleSystems[i] != null && mParticleSystems[i].mSettings.BlendMode == blendMode)
                {
                    mParticleSystems[i].Draw(renderer);
                }
            }
        }

        // menu selection: particles of an effect spawned at (0,0), drawn on screen from start towards end (an x):
        // each particle moves from start to end over its life, offset by its own position
        public void Draw(ViewportRenderer renderer, List<Particle> particles, Vector2 start, float end)
        {
            for (int i = 0; i < particles.Count; ++i)
            {
                Particle particle = particles[i];
                ParticleSystem particleSystem = particle.mParticleSystem;
                Vector2 position = start + particle.mPosition;
                // The x offset grows with the share of MaxLife used. With MaxLife 2, 0.5 s left,
                // start.X 100 and end 300, the offset is 0.75 × 200 = 150. A particle whose life
                // is below MaxLife starts part way along.
                position.X += (1.0f - particle.mTimeRemaining / particleSystem.mSettings.MaxLife) * (end - start.X);
                renderer.DrawFixed(particleSystem.mTexture, position, null, particle.mColor, particle.mRotation, particleSystem.mOrigin, particle.mScale, SpriteEffects.None, 1.0f);
            }
        }

        public ParticleEffect SpawnEffect(ParticleEffectType type, Actor attachTo)
        {
            // The effect starts at the actor's current position and then follows the actor on each
            // Update.
            return mParticleSystems[(int)type].Spawn(attachTo, attachTo.mPosition);
        }

        public ParticleEffect SpawnEffect(ParticleEffectType type, Vector2 position)
        {
            return mParticleSystems[(int)type].Spawn(null, position);
        }
    }
}
