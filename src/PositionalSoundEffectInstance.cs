/*
 * Plays pooled sound effects positioned in 3D relative to the listeners. Each SoundInstancePool
 * loads one effect and creates a fixed number of instances up front. CreateInstance hands out the
 * last instance, removing it from the list, after setting its emitter, random pitch and volume.
 * Each positional instance passes its emitter position, radius and distance settings to
 * SoundManager, which fills the shared static listeners and emitter that the instance then hands
 * to Apply3D. Looping instances repeat this on every Update, so the sound follows its actor.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;

namespace GameProject1
{
    public class PositionalSoundEffectInstance
    {
        public SoundEffectInstance mInstance;
        public SoundEffectID mId;
        public Actor mEmittingActor;
        public Vector2? mEmitterPos = null;
        public Vector2? mListenerPos = null;
        public float mRadius = 0;
        public float mDistScale = 1.0f;
        public float mMaxDist = 9999.9f;

        /// <summary>
        /// Creates the underlying instance at construction; the emitting actor stays null until
        /// Reset is given an actor.
        /// </summary>
        public PositionalSoundEffectInstance(SoundEffectID id, SoundEffect effect, float distScale, bool loop, float maxDist)
        {
            mInstance = effect.CreateInstance();
            mId = id;
            mDistScale = distScale;
            mEmittingActor = null;
            mInstance.IsLooped = loop;
            mMaxDist = maxDist;
        }

        public void Reset(Actor emittingActor, float radius)
        {
            mEmittingActor = emittingActor;
            // The emitter position is captured once here, so a non-looping sound stays where the
            // actor was when it was handed out.
            mEmitterPos = new Vector2?(emittingActor.mPosition);
            mRadius = radius;
        }

        public void Reset(Actor emittingActor, float radius, Vector2 listenerPos)
        {
            mRadius = radius;
        }

        public void Reset()
        {
        }


        public void Apply3D()
        {
            // Looped instances re-read the actor's position on each call. mEmitterPos must already
            // hold a value, as the actor overload of Reset provides, or reading Value throws.
            if (mInstance.IsLooped)
            {
                mEmitterPos = new Vector2?(mEmittingActor.mPosition);
            }

            // NormaliseListeners writes the static SoundManager.sListeners and sEmitter, so it
            // must run just before they are read on the next line.
            SoundManager.NormaliseListeners(mEmitterPos.Value, mRadius, mDistScale, mMaxDist);
            try
            {
                mInstance.Apply3D(SoundManager.sListeners, SoundManager.sEmitter);
            }
            catch (Exception e)
            {
                // Failures in Apply3D are logged to the console instead of being thrown to the
                // caller.
                Console.WriteLine("Unable to Apply 3D : " + e.Message);
            }
        }

        public void Apply3D(Vector2 listenerPos, Actor emittingActor)
        {
            // Uses a caller-supplied listener position and actor through NormaliseListener instead
            // of the stored emitter position.
            SoundManager.NormaliseListener(listenerPos, emittingActor, mRadius, mDistScale);
            try
            {
                mInstance.Apply3D(SoundManager.sListeners, SoundManager.sEmitter);
            }
            catch (Exception e)
            {
                Console.WriteLine("Unable to Apply 3D : " + e.Message);
            }
        }

        public void Update()
        {
            /*Used for looping sounds*/
            if (mInstance.IsLooped)
                Apply3D();
        }
    }

    public class SoundInstancePool : List<PositionalSoundEffectInstance>
    {
        public SoundEffectID mId;
        private SoundEffect mEffect;
        public string mFilename;
        public float mVolume;
        public float mMinPitch;
        public float mMaxPitch;
        public float mEmitterRadius;
        public float mMaxDistSquared;
        /// <summary>
        /// maxInstances sets both the starting capacity of the list and the number of instances
        /// attempted; any creation that throws InstancePlayLimitException is logged and skipped, so
        /// the pool can end up smaller.
        /// </summary>
        public SoundInstancePool(SoundEffectID id, string filename, float volume, float minPitch, float maxPitch, float maxDist, float distScale, int maxInstances, bool loop)
            : base(maxInstances)
        {

            mId = id;
            mFilename = filename;
            mVolume = volume;
            mMinPitch = minPitch;
            mMaxPitch = maxPitch;
            // Stored squared, so 30 becomes 900, while the plain value goes to each instance.
            mMaxDistSquared = maxDist * maxDist;

            // The effect is loaded once from the Audio\Sfx content folder and shared by every
            // instance in the pool.
            mEffect = Game1.sInstance.Content.Load<SoundEffect>(@"Audio\Sfx\" + filename);

            for (int index = 0; index < maxInstances; index++)
            {
                try
                {
                    PositionalSoundEffectInstance positionalInst = new PositionalSoundEffectInstance(mId, mEffect, distScale, loop, maxDist);
                    positionalInst.mInstance.Volume = mVolume;
                    Add(positionalInst);
                }
                catch (InstancePlayLimitException e)
                {
                    Console.WriteLine("Failed to create sound instance:  "+e.Message);
                }
            }
        }

        public PositionalSoundEffectInstance CreateInstance(Actor actor, float emitterRadius, float pitchOffset)
        {
            // Takes from the end of the list, so removal needs no shifting. An empty pool returns
            // null, and the returned instance is no longer in the pool.
            if (Count > 0)
            {
                PositionalSoundEffectInstance instance = this[this.Count - 1];
                instance.Reset(actor, emitterRadius);
                float rndPitch = RandomMath.RandomBetween(mMinPitch, mMaxPitch);
                // Pitch is kept within -1 to 1: a random 0.8 plus an offset of 0.5 gives 1.3,
                // which is clamped to 1.
                instance.mInstance.Pitch = MathHelper.Clamp(rndPitch + pitchOffset, -1, 1);
                // Volume is the pool volume scaled by the global effects volume, so 0.5 times 0.8
                // gives 0.4.
                instance.mInstance.Volume = mVolume * SoundManager.sInstance.SfxVolume;
                RemoveAt(Count - 1);
                return instance;
            }
            return null;
        }

        public PositionalSoundEffectInstance CreateInstance(Actor actor, float emitterRadius, Vector2 listenerPos, float pitchOffset)
        {
            if (Count > 0)
            {
                PositionalSoundEffectInstance instance = this[this.Count - 1];
                instance.Reset(actor, emitterRadius, listenerPos);
                float rndPitch = RandomMath.RandomBetween(mMinPitch, mMaxPitch);
                instance.mInstance.Pitch = MathHelper.Clamp(rndPitch + pitchOffset, -1, 1);
                instance.mInstance.Volume = mVolume * SoundManager.sInstance.SfxVolume;
                RemoveAt(Count - 1);
                return instance;
            }
            return null;
        }

        /// <summary>
        /// Hands out an instance after setting only its volume; emitter, radius and pitch are left
        /// as they were.
        /// </summary>
        public PositionalSoundEffectInstance CreateInstance()
        {
            if (Count > 0)
            {
                PositionalSoundEffectInstance instance = this[this.Count - 1];
                instance.Reset();
                instance.mInstance.Volume = mVolume * SoundManager.sInstance.SfxVolume;
                RemoveAt(Count - 1);
                return instance;
            }

            return null;
        }

    }
}
