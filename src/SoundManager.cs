/*
 * Plays XACT music and pooled 3D sound effects through the static sInstance that Init creates.
 * Effects tied to an actor are queued, then PreUpdate turns them into playing sounds once
 * listeners are set from the local players and the effect is within its pool's range. Menu effects
 * and calls given a listener position play at once. Positions are made relative by keeping the
 * single emitter at the origin and placing each listener at the negative of its direction to the
 * source. Update fades music and the sfx modifier toward their targets and returns stopped
 * instances to their pools, and IDs from Shoot upward count as world effects for pausing, volume
 * changes and Close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace GameProject1
{
    public class SoundManager
    {
        public static SoundManager sInstance = null;
        /// <summary>
        /// One entry per listener slot; PreUpdate fills as many entries as sListeners has, which is
        /// at most two.
        /// </summary>
        public static LocalPlayer[]     sListeningPlayers = new LocalPlayer[2];
        /// <summary>
        /// Used only as the starting capacity of the two instance lists; nothing here limits how
        /// many instances they hold.
        /// </summary>
        private const int MAX_SOUND_INSTANCES = 300;
        Microsoft.Xna.Framework.Game mGame;
        AudioEngine         mEngine;
        SoundBank           mSoundBank;
        WaveBank            mWaveBank;
        
        AudioCategory       mMusicCategory;
        Cue                 mMusicCue;
        bool                mMusicPlaying;
		bool				mPaused;
        /// <summary>
        /// Shared listener arrays chosen by player count. sListeners points at one of them, so
        /// writing sListeners[i].Position changes that shared listener object.
        /// </summary>
        static AudioListener[] sNullListener    = new AudioListener[0];
        static AudioListener[] sOneListener     = new AudioListener[] { new AudioListener() };
        static AudioListener[] sTwoListeners    = new AudioListener[] { new AudioListener(), new AudioListener() };
        public static AudioListener[] sListeners    = null;

	    /// <summary>
	    /// Indexed by SoundEffectID; each slot holds the spare instances for one effect along with
	    /// settings such as mVolume and mMaxDistSquared.
	    /// </summary>
	    SoundInstancePool[] mSoundEffectInstancePool = new SoundInstancePool[(int)SoundEffectID.Max];
		/// <summary>
		/// Active instances have already been started; pending ones wait for PreUpdate to decide
		/// whether they are heard at all.
		/// </summary>
		List<PositionalSoundEffectInstance> mSoundEffectInstances = new List<PositionalSoundEffectInstance>(MAX_SOUND_INSTANCES);
        List<PositionalSoundEffectInstance> mPendingSoundEffectInstances = new List<PositionalSoundEffectInstance>(MAX_SOUND_INSTANCES);

        /// <summary>
        /// Targets are set through MusicVolume and MuteSfxVolume, and Update moves the current
        /// values toward them.
        /// </summary>
        float   mTargetMusicVolume = 1.0f;
        float   mMusicVolume = 1.0f;
        float   mTargetSfxVolumeModifier = 1.0f;
        float   mSfxVolumeModifier = 1.0f;
		float	mSfxVolume = 1.0f;

        /// <summary>
        /// Stays at the origin, and every listener position is computed relative to it.
        /// </summary>
        public static AudioEmitter sEmitter = new AudioEmitter();

        /// <summary>
        /// For each active listener, takes the direction CalculateDir gives between that player's
        /// view position and the emitter. When the radius is nonzero, the distance is pulled in by
        /// the radius but not below zero. A distScale under 1 grows with distance: with maxDist
        /// 2048 and dist 512, 512 / 512 = 1 squared is 1, so the scale doubles. dist stays 0 when
        /// emitterRadius is 0 or the direction is tiny, which leaves the scale unchanged.
        /// </summary>
        public static void NormaliseListeners(Vector2 emitterPos, float emitterRadius, float distScale, float maxDist)
        {
            for (int i = 0; i < sListeners.Length; ++i)
            {
                float finalDistScale = distScale;
                LocalPlayer listener = sListeningPlayers[i];
                Vector2 dir = Game1.sInstance.GameState.mWorld.CalculateDir(ref listener.mViewPos, ref emitterPos);

                float dist = 0.0f;
                // The 0.01 guard avoids normalising a near-zero vector, which would give NaN
                // components.
                if (emitterRadius > 0.0f && dir.LengthSquared() > 0.01f)
                {
                    dist = dir.Length();
                    dir.Normalize();
                    dir *= Math.Max(0.0f, dist - emitterRadius);
                }

                float zShift = 0x100;

                if (finalDistScale < 1.0f)
                {
                    finalDistScale *= (1.0f + (float)Math.Pow(dist / (maxDist * 0.25f), 2.0f));
                }

                // and zShift it to v high, to throw it all in side left/right speakerwise.
                sListeners[i].Position = new Vector3(dir.X, zShift, dir.Y) * -finalDistScale;
            }
        }

        /// <summary>
        /// Single-listener form that writes only sListeners[0]. The direction comes from the
        /// emitting actor's own world, and the distance scale is applied without the distance-based
        /// boost.
        /// </summary>
        public static void NormaliseListener(Vector2 listenerPos, Actor emittingActor, float emitterRadius, float distScale)
        {
            Vector2 dir = emittingActor.mWorld.CalculateDir(ref listenerPos, ref emittingActor.mPosition);
            
            if (emitterRadius > 0.0f && dir.LengthSquared() > 0.01f)
            {
                float dist = dir.Length();
                dir.Normalize();
                dir *= Math.Max(0.0f, dist - emitterRadius );
            }
            float zShift = 0x100;

            // and zShift it to v high, to throw it all in side left/right speakerwise.
            sListeners[0].Position = new Vector3(dir.X, zShift, dir.Y) * -distScale;
        }


        public SoundManager(Microsoft.Xna.Framework.Game game)
        {
            mGame = game;

            sEmitter.Position = Vector3.Zero;

            // Starts with no listeners, so no positional work happens until PreUpdate sees local
            // players.
            sListeners = sNullListener;
            // Menu effects come before Shoot in SoundEffectID, and the rest of the class treats
            // IDs at or above Shoot as world effects, so new menu IDs must stay below it. Exit
            // clears every slot from 0 up to Max, so every ID needs a pool created here.
            mSoundEffectInstancePool[(int)SoundEffectID.MenuMove    ] = new SoundInstancePool(SoundEffectID.MenuMove,    "MenuMove",   0.5f,  0.000f, 0.000f,  9999.9f, 1.00f, 3, false);
            mSoundEffectInstancePool[(int)SoundEffectID.MenuSelect  ] = new SoundInstancePool(SoundEffectID.MenuSelect,  "MenuForward",0.75f,  0.000f, 0.000f,  9999.9f, 1.00f, 3, false);
            mSoundEffectInstancePool[(int)SoundEffectID.MenuCancel  ] = new SoundInstancePool(SoundEffectID.MenuCancel,  "MenuBack",   0.75f,  0.000f, 0.000f,  9999.9f, 1.00f, 3, false);
            mSoundEffectInstancePool[(int)SoundEffectID.MenuMessage ] = new SoundInstancePool(SoundEffectID.MenuMessage, "MenuForward",0.75f,  0.000f, 0.000f,  9999.9f, 1.00f, 3, false);
            mSoundEffectInstancePool[(int)SoundEffectID.MenuForward ] = new SoundInstancePool(SoundEffectID.MenuForward, "MenuForward",0.75f,  0.000f, 0.000f,  9999.9f, 1.00f, 3, false);
            mSoundEffectInstancePool[(int)SoundEffectID.MenuBack    ] = new SoundInstancePool(SoundEffectID.MenuBack,    "MenuBack",   0.75f,  0.000f, 0.000f,  9999.9f, 1.00f, 3, false);
            mSoundEffectInstancePool[(int)SoundEffectID.MenuError   ] = new SoundInstancePool(SoundEffectID.MenuError,   "MenuError",  0.40f,  0.000f, 0.000f,  9999.9f, 1.00f, 3, false);
            mSoundEffectInstancePool[(int)SoundEffectID.MenuCountdown] =new SoundInstancePool(SoundEffectID.MenuCountdown,"Timer",     0.05f,  0.000f, 0.000f,  9999.9f, 1.00f, 3, false);
            mSoundEffectInstancePool[(int)SoundEffectID.Shoot       ] = new SoundInstancePool(SoundEffectID.Shoot, "ProjectileSpawn",   
                                                            0.30f, -0.125f,  0.125f, 2048.0f, 0.0025f, 64, false);
            mSoundEffectInstancePool[(int)SoundEffectID.ShootBig    ] = new SoundInstancePool(SoundEffectID.ShootBig, "ProjectileSpawn",   
                                                            0.40f, -0.625f, -0.375f, 2048.0f, 0.0025f, 16, false);
            mSoundEffectInstancePool[(int)SoundEffectID.Explosion   ] = new SoundInstancePool(SoundEffectID.Explosion, "Explosion",  
                                                            0.70f, -0.250f,  0.250f, 2048.0f, 0.0050f, 16, false);
            mSoundEffectInstancePool[(int)SoundEffectID.ExplosionInvincible ] = new SoundInstancePool(SoundEffectID.ExplosionInvincible, "ExplosionInvincible",  
                                                            1.00f, -0.250f,  0.250f, 2048.0f, 0.0050f, 16, false);
            mSoundEffectInstancePool[(int)SoundEffectID.Collision   ] = new SoundInstancePool(SoundEffectID.Collision, "Collision",  
                                                            0.60f, -0.250f,  0.250f, 2048.0f, 0.0050f, 64, false);
            mSoundEffectInstancePool[(int)SoundEffectID.PowerUpSpawn] = new SoundInstancePool(SoundEffectID.PowerUpSpawn, "PowerUpSpawn",
                                                            0.50f, -0.000f,  0.000f, 2048.0f, 0.0025f, 4, false);
            mSoundEffectInstancePool[(int)SoundEffectID.PowerUpCollect]=new SoundInstancePool(SoundEffectID.PowerUpCollect, "PowerUpCollect",
                                                            0.60f, -0.000f,  0.000f, 2048.0f, 0.0025f, 4, false);
            mSoundEffectInstancePool[(int)SoundEffectID.CharacterSpawn]=new SoundInstancePool(SoundEffectID.CharacterSpawn, "CharacterSpawn",
                                                            0.30f, -0.000f,  0.000f, 2048.0f, 0.0025f, 16, false);
            mSoundEffectInstancePool[(int)SoundEffectID.CharacterDeath]=new SoundInstancePool(SoundEffectID.CharacterDeath, "CharacterDeath",
                                                            0.70f, -0.000f,  0.000f, 2048.0f, 0.0025f, 16, false);
            mSoundEffectInstancePool[(int)SoundEffectID.BlackHoleIn]=  new SoundInstancePool(SoundEffectID.BlackHoleIn, "BlackHoleIn",
                                                            1.00f, -0.500f,  0.500f, 2048.0f, 0.0025f, 16, false);
            mSoundEffectInstancePool[(int)SoundEffectID.WhiteHoleOut]= new SoundInstancePool(SoundEffectID.WhiteHoleOut, "WhiteHoleOut",
                                                            1.00f, -0.500f,  0.500f, 2048.0f, 0.0025f, 16, false);

            // idle sound effects
            mSoundEffectInstancePool[(int)SoundEffectID.SunIdle     ]= new SoundInstancePool(SoundEffectID.SunIdle, "SunIdle",
                                                            0.50f, -0.000f,  0.000f, 4095.0f+1, 0.001f,  3, true);
            mSoundEffectInstancePool[(int)SoundEffectID.BlackHoleIdle]= new SoundInstancePool(SoundEffectID.BlackHoleIdle, "BlackHoleIdle",
                                                            0.50f, -0.000f,  0.000f, 4095.0f+1, 0.001f, 10, true);
            mSoundEffectInstancePool[(int)SoundEffectID.WhiteHoleIdle]= new SoundInstancePool(SoundEffectID.WhiteHoleIdle, "WhiteHoleIdle",
                                                            0.75f, -0.000f,  0.000f, 4095.0f+1, 0.001f, 10, true);

            // The engine must exist before the banks that take it, and the Music category is read
            // from it so Update can fade the music.
            mEngine     = new AudioEngine("Content\\Audio\\astro cluster.xgs");
            mSoundBank  = new SoundBank(mEngine, "Content\\Audio\\Sound Bank.xsb");
            mWaveBank   = new WaveBank(mEngine, "Content\\Audio\\Wave Bank.xwb");

            mMusicCategory = mEngine.GetCategory("Music");
        }

        /// <summary>
        /// Creates and starts the music cue only while mMusicPlaying is false; once it is set,
        /// further calls do nothing.
        /// </summary>
        public void PlayMusic()
        {
            if (!mMusicPlaying)
            {
                mMusicCue = mSoundBank.GetCue("Astro Cluster");
                mMusicCue.Play();
                mMusicPlaying   = true;
            }
        }

        /// <summary>
        /// Pauses the cue without clearing mMusicPlaying.
        /// </summary>
        public void PauseMusic()
        {
            if (mMusicPlaying)
            {
                mMusicCue.Pause();
            }
        }

        public static void Init(Microsoft.Xna.Framework.Game game)
        {
            sInstance = new SoundManager(game);
        }

        /// <summary>
        /// Reading returns the volume faded so far, but writing only changes the target. A read
        /// straight after a write can therefore still return the old value, until Update moves it
        /// at two units per second.
        /// </summary>
        public float MusicVolume
        {
            get
            {
                return mMusicVolume;
            }
            set
            {
                mTargetMusicVolume = value;
            }
        }

		/// <summary>
		/// Applied directly without fading. New instances get it in PreUpdate; playing ones get it
		/// only when SetSfxVolumes runs.
		/// </summary>
		public float SfxVolume
		{
			get
			{
				return mSfxVolume;
			}
			set
			{
				mSfxVolume = value;
			}
		}

        /// <summary>
        /// Muting lowers the modifier to 0.125 rather than zero; at two units per second, Update
        /// takes 0.4375 seconds to fade it down from 1.
        /// </summary>
        public void MuteSfxVolume(bool mute)
        {
            if (mute)
            {
                mTargetSfxVolumeModifier = 0.125f;
            }
            else
            {
                mTargetSfxVolumeModifier = 1.0f;
            }
        }

        /// <summary>
        /// Reuses NormaliseListeners with no radius and a scale of 1, so each listener sits at
        /// minus the raw direction. Only X and Z are measured, which leaves out the 256 height.
        /// Returns the smallest squared distance, or 99999.9 when there are no listeners, and
        /// overwrites listener positions as a side effect.
        /// </summary>
        public static float CalculateMinimumDistanceSquared(Actor emittingActor)
        {
            NormaliseListeners(emittingActor.mPosition, 0.0f, 1.0f, 99999.9f);

            float minDist = 99999.9f;
            for (int i = 0; i < sListeners.Length; ++i)
            {
                Vector2 dist = new Vector2(sListeners[i].Position.X, sListeners[i].Position.Z);

                float currentDist = dist.LengthSquared();

                if (currentDist < minDist)
                {
                    minDist = currentDist;
                }
            }

            return minDist;
        }

        /// <summary>
        /// Queues the effect instead of playing it, and the next PreUpdate decides whether it is in
        /// range. The returned instance has not started yet, and null means the pool supplied no
        /// instance.
        /// </summary>
        public SoundEffectInstance PlaySoundEffect(SoundEffectID  id, Actor actor, float emitterRadius, float pitchOffset)
        {
            SoundInstancePool instancePool = mSoundEffectInstancePool[(int)id];
            PositionalSoundEffectInstance instance = instancePool.CreateInstance(actor, emitterRadius, pitchOffset);

            if (instance != null)
            {
                mPendingSoundEffectInstances.Add(instance);
                return instance.mInstance;
            }
            return null;
        }

        /// <summary>
        /// Plays at once relative to the given listener position, with no range check. sListeners
        /// is swapped to the one-listener array while the instance is built and positioned, and
        /// restored on both return paths so the per-frame listener set is kept.
        /// </summary>
        public SoundEffectInstance PlaySoundEffect(SoundEffectID id, Vector2 listenerPos, Actor actor, float emitterRadius, float pitchOffset)
        {
            AudioListener[] oldListener = sListeners;

            sListeners = sOneListener;

            SoundInstancePool instancePool = mSoundEffectInstancePool[(int)id];
            PositionalSoundEffectInstance instance = instancePool.CreateInstance(actor, emitterRadius, listenerPos, pitchOffset);

            if (instance != null)
            {
                instance.Apply3D(listenerPos, actor);
                instance.mInstance.Play();
                mSoundEffectInstances.Add(instance);

                sListeners = oldListener;
            
                return instance.mInstance;
            }

            sListeners = oldListener;
            return null;
        }

        /// <summary>
        /// Non-positional playback for menu sounds: it starts at once and is tracked so Update can
        /// return it to its pool when it stops.
        /// </summary>
        public SoundEffectInstance PlaySoundEffect(SoundEffectID id)
        {
            SoundInstancePool instancePool = mSoundEffectInstancePool[(int)id];
            PositionalSoundEffectInstance instance = instancePool.CreateInstance();

            if (instance != null)
            {
                instance.mInstance.Play();
                mSoundEffectInstances.Add(instance);
                return instance.mInstance;
            }
            return null;
        }

        /// <summary>
        /// Must run before queued effects can play. It sets the listener count from the number of
        /// local players, where three or more still get two listeners for the first two players,
        /// and refreshes each listener's view position from its actor.
        /// </summary>
        public void PreUpdate(GameTime gameTime)
        {
            if (Game1.sInstance.GameState.GetLocalPlayers().Count == 0)
            {
                sListeners = sNullListener;
            }
            else  if (Game1.sInstance.GameState.GetLocalPlayers().Count == 1)
            {
                sListeners = sOneListener;
            }
            else
            {
                sListeners = sTwoListeners;
            }

            for (int i = 0; i < sListeners.Length; ++i)
            {
                sListeningPlayers[i] = Game1.sInstance.GameState.GetLocalPlayers()[i];

                // as sfx functions are event driven, need to recalc each frame!
                if (sListeningPlayers[i].Actor != null)
                {
                    sListeningPlayers[i].SetViewPos(sListeningPlayers[i].Actor.mPosition);
                }
            }
            // process the pending sound effects into actual real sound effects, so we can ensure a set frame rate for updates procing.
            
            if (sListeners.Length > 0)
            {
                // Each queued effect is checked against its pool's squared range from the nearest
                // listener. In range, it is positioned and played, given pool volume times
                // SfxVolume times the modifier (0.30 times 1 times 0.125 = 0.0375), and paused at
                // once if the game is paused. Out of range, it goes straight back to its pool.
                foreach (PositionalSoundEffectInstance instance in mPendingSoundEffectInstances)
                {
                    SoundInstancePool instancePool = mSoundEffectInstancePool[(int)instance.mId];
                    if (CalculateMinimumDistanceSquared(instance.mEmittingActor) < instancePool.mMaxDistSquared)
                    {                    
                        instance.Apply3D();

                        instance.mInstance.Play();
                        instance.mInstance.Volume = instancePool.mVolume * sInstance.SfxVolume * sInstance.mSfxVolumeModifier;
                        if (mPaused)
                        {
                            instance.mInstance.Pause();
                        }
                        mSoundEffectInstances.Add(instance);
                    }
                    else
                    {
                        instancePool.Add(instance);
                    }
                }
            }

            mPendingSoundEffectInstances.Clear();
        }

        /// <summary>
        /// Reapplies pool volume times SfxVolume times the modifier to playing world effects only;
        /// paused ones and menu IDs below Shoot keep their volume.
        /// </summary>
        public void SetSfxVolumes()
        {
            for (int i = mSoundEffectInstances.Count - 1; i >= 0; --i)
            {
                // only update the sfx effects.
                if ((int)mSoundEffectInstances[i].mId >= (int)SoundEffectID.Shoot
                    && mSoundEffectInstances[i].mInstance.State == SoundState.Playing)
                {
                    SoundInstancePool instancePool = mSoundEffectInstancePool[(int)mSoundEffectInstances[i].mId];

                    mSoundEffectInstances[i].mInstance.Volume = instancePool.mVolume * sInstance.SfxVolume * sInstance.mSfxVolumeModifier;
                }
            }
        }

        /// <summary>
        /// Acts only when the state changes. Pausing stops playing world effects, and resuming
        /// restarts only the ones left paused, so menu sounds and music carry on. PreUpdate also
        /// checks mPaused for effects that start while paused.
        /// </summary>
        public void Pause(bool paused)
        {
            // only pause stuff in the world for yes.
            if (paused != mPaused)
            {
                mPaused = paused;

                if (mPaused)
                {
                    for (int i = mSoundEffectInstances.Count - 1; i >= 0; --i)
                    {
                        // just sfx etc.
                        if ((int)mSoundEffectInstances[i].mId >= (int)SoundEffectID.Shoot
                            && mSoundEffectInstances[i].mInstance.State == SoundState.Playing)
                        {
                            mSoundEffectInstances[i].mInstance.Pause();
                        }
                    }
                }
                else
                {
                    for (int i = mSoundEffectInstances.Count - 1; i >= 0; --i)
                    {
                        // just sfx etc.
                        if ((int)mSoundEffectInstances[i].mId >= (int)SoundEffectID.Shoot
                            && mSoundEffectInstances[i].mInstance.State == SoundState.Paused)
                        {
                            mSoundEffectInstances[i].mInstance.Resume();
                        }
                    }
                }
            }
        }

        public void Update(float dt)
        {
            // Fade example: at dt = 1/60 the step is 1/30, so going from 0 to 1 takes about 30
            // updates. Clamping to the target prevents overshoot and ends the fade exactly.
            if (mMusicVolume != mTargetMusicVolume)
            {
                // move towards the target by two units per second.
                if (mMusicVolume < mTargetMusicVolume)
                {
                    mMusicVolume += dt * 2.0f;
                    mMusicVolume = Math.Min(mMusicVolume, mTargetMusicVolume);
                }
                else
                {
                    mMusicVolume -= dt * 2.0f;
                    mMusicVolume = Math.Max(mMusicVolume, mTargetMusicVolume);
                }
                mMusicCategory.SetVolume(mMusicVolume);
            }

            // Changing the modifier reruns SetSfxVolumes so that playing world effects follow the
            // fade.
            if (mSfxVolumeModifier != mTargetSfxVolumeModifier)
            {
                // move towards the target by two units per second.
                if (mSfxVolumeModifier < mTargetSfxVolumeModifier)
                {
                    mSfxVolumeModifier += dt * 2.0f;
                    mSfxVolumeModifier = Math.Min(mSfxVolumeModifier, mTargetSfxVolumeModifier);
                }
                else
                {
                    mSfxVolumeModifier -= dt * 2.0f;
                    mSfxVolumeModifier = Math.Max(mSfxVolumeModifier, mTargetSfxVolumeModifier);
                }
                SetSfxVolumes();
            }

            // Walks backwards so that RemoveAt does not skip entries. Stopped instances go back to
            // their pool, and the rest are updated only while there are listeners.
            for (int i = mSoundEffectInstances.Count - 1; i >= 0; --i)
            {
                if (mSoundEffectInstances[i].mInstance.State == SoundState.Stopped)
                {
                    List<PositionalSoundEffectInstance> instancePool = mSoundEffectInstancePool[(int)mSoundEffectInstances[i].mId];

                    instancePool.Add(mSoundEffectInstances[i]);
                    mSoundEffectInstances.RemoveAt(i);
                    continue;
                }

                if (sListeners.Length > 0)
                {
                    mSoundEffectInstances[i].Update();
                }
            }
        }

        /// <summary>
        /// Stops the world effects in both lists and returns them to their pools, then empties both
        /// lists whatever the IDs.
        /// </summary>
        public void Close()
        {
			for (int i = mSoundEffectInstances.Count - 1; i >= 0; --i)
			{
                if ((int)mSoundEffectInstances[i].mId >= (int)SoundEffectID.Shoot)
                {
				    mSoundEffectInstances[i].mInstance.Stop();
				    List<PositionalSoundEffectInstance> instancePool = mSoundEffectInstancePool[(int)mSoundEffectInstances[i].mId];
				    instancePool.Add(mSoundEffectInstances[i]);
                }
			}

			for (int i = mPendingSoundEffectInstances.Count - 1; i >= 0; --i)
			{
                if ((int)mPendingSoundEffectInstances[i].mId >= (int)SoundEffectID.Shoot)
                {
				    mPendingSoundEffectInstances[i].mInstance.Stop();
				    List<PositionalSoundEffectInstance> instancePool = mSoundEffectInstancePool[(int)mPendingSoundEffectInstances[i].mId];
				    instancePool.Add(mPendingSoundEffectInstances[i]);
                }
			}

			mSoundEffectInstances.Clear();
			mPendingSoundEffectInstances.Clear();

        }

        /// <summary>
        /// Stops every tracked instance, menu sounds included, then empties both lists and every
        /// pool.
        /// </summary>
        public void Exit()
        {
            for (int i = mSoundEffectInstances.Count - 1; i >= 0; --i)
            {
                mSoundEffectInstances[i].mInstance.Stop();
            }

            mSoundEffectInstances.Clear();

            for (int i = mPendingSoundEffectInstances.Count - 1; i >= 0; --i)
            {
                mPendingSoundEffectInstances[i].mInstance.Stop();
            }

            mPendingSoundEffectInstances.Clear();

            for (int i = 0; i < (int)SoundEffectID.Max; ++i)
            {
                mSoundEffectInstancePool[i].Clear();
            }
        }
    }
}
