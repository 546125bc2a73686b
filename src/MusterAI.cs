/*
 * Steers a character in the cluster muster game mode, which has a muster orbitron and possibly a
 * musterer. Target selection follows the hunter pattern of keeping the current target and scanning
 * four characters per Update, but the musterer is strongly preferred. With a target chosen, facing
 * chases or flees it and is then pulled toward the muster orbitron when someone else is the
 * musterer. With no target and no musterer, the character heads straight for a nearby muster
 * orbitron. Base-class direction change and avoidance run last and can override all of this.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace GameProject1
{
    public class MusterAI : CharacterAI
    {
        const int mAnalysisStep = 4;
        int mAnalysisIndex;
        /// <summary>
        /// Squared distance within which a character with no target heads for the muster orbitron;
        /// Normal and unlisted levels keep the 2048-unit default.
        /// </summary>
        float mMusterDistance = 2048 * 2048;

        public MusterAI(AILevel skillLevel)
            : base(skillLevel)
        {
            switch(skillLevel)
            {
                case AILevel.Novice:
                    mMusterDistance = 1024 * 1024;
                    break;

                case AILevel.Easy:
                    mMusterDistance = 1300 * 1300;
                    break;

                case AILevel.Normal:
                default:
                    break;

                case AILevel.Hard:
                    mMusterDistance = 3064 * 3064;
                    break;

                case AILevel.Ultra:
                    mMusterDistance = 4096 * 4096;
                    break;
            }
        }

        /// <summary>
        /// The musterer rules come first. Being the musterer makes every target a flee above Novice
        /// skill. A musterer target is chased while the character's own health is above the low
        /// threshold and the target's is below the high one. Otherwise the usual hunter checks
        /// apply.
        /// </summary>
        private bool ShouldChase(Character target, Character currentMusterer)
        {
            //Pick off the currentMusterer
            if (currentMusterer == mCharacter)
            {
                // Relies on the AILevel declaration order placing Novice below the other levels.
                if (mSkillLevel > AILevel.Novice)
                {
                    return false;
                }
            }
            else if(currentMusterer == target)
            {
                if (mCharacter.HealthPercent > mMinHealthThresh && target.HealthPercent < mMaxHealthThresh)
                {
                    return true;
                }
            }

            if (mCharacter.Age < 1.0f)
            {
                return false;
            }

            if (target.HasPowerUp(PowerUpType.Invincibility))
            {
                return false;
            }

            if (mCharacter.HasPowerUp(PowerUpType.Invincibility))
            {
                return true;
            }

            if (!mCharacter.HasPowerUp(PowerUpType.Speed) && target.HasPowerUp(PowerUpType.Speed))
            {
                return false;
            }

            if (mCharacter.HealthPercent <= mMinHealthThresh && target.HealthPercent >= mMaxHealthThresh)
            {
                return false;
            }
            return true;
        }

        public override void Update(float dt, ref Vector2 facing, ref Vector2 fireDir)
        {
            // Without a game mode or muster orbitron, the method returns early and leaves facing
            // and fireDir as they were.
            if (mCharacter.mWorld.mGameState.GameMode == null || ((GameModeClusterMuster)mCharacter.mWorld.mGameState.GameMode).MusterOrbitron == null)
            {
                return;
            }

            Player currentMusterer = ((GameModeClusterMuster)mCharacter.mWorld.mGameState.GameMode).Musterer;
            // The musterer is a Player; its Actor is cast to Character so it can be compared with
            // targets.
            Character musterer = (currentMusterer == null) ? null : (Character)currentMusterer.Actor;

            //Keep an eye on current target
            Character newTarget = null;
            float maxTargetDist = mMaxTargetDist;
            if (mCurrentTarget != null && !mCurrentTarget.Alive)
            {
                mCurrentTarget = null;
            }

            if (mCurrentTarget != null)
            {
                mCurrentTargetTimer += dt;
                Vector2 dir = mCharacter.mWorld.CalculateDir(mCharacter, mCurrentTarget);
                float distSq = dir.LengthSquared();

                // A kept musterer counts as ten times nearer: at 600 units (360000 squared) it
                // scores 36000, like an enemy about 190 units away. In the scan below this applies
                // only when ShouldChase agrees.
                if (mCurrentTarget == musterer)
                {
                    distSq /= 10.0f;
                }
                else if (mCurrentTarget.HasPowerUp(PowerUpType.Invisibility))
                {
                    if (mCurrentTarget.mFireDir == Vector2.Zero && mCurrentTargetTimer > mMaxTargetTimer)
                    {
                        distSq = mMaxTargetDist * 2;
                    }
                    else
                    {
                        distSq *= 2;
                    }
                }

                if (distSq <= mMaxTargetDist)
                {
                    newTarget = mCurrentTarget;
                    maxTargetDist = distSq;
                }
            }
            else
            {
                mCurrentTargetTimer = 0;
            }

            //Get a target
            List<Character> characters = mCharacter.mWorld.GetCharacters();
            int analysisIndexEnd = Math.Min(mAnalysisIndex + mAnalysisStep, characters.Count);
            while (mAnalysisIndex < analysisIndexEnd)
            {
                Character target = characters[mAnalysisIndex];
                bool isEnemy = mCharacter.mWorld.IsEnemy(target, mCharacter);
                if (isEnemy && target.Alive)
                {
                    Vector2 dirToCharacter = mCharacter.mWorld.CalculateDir(mCharacter, target);
                    float distSq = dirToCharacter.LengthSquared();

                    if (target == musterer && ShouldChase(target, musterer))
                    {
                        distSq /= 10.0f;
                    }
                    else if (target.HasPowerUp(PowerUpType.Invisibility))
                    {
                        if (target.mFireDir == Vector2.Zero)
                        {
                            distSq = mMaxTargetDist * 2;
                        }
                        else
                        {
                            distSq *= 2;
                        }
                    }

                    if (distSq < maxTargetDist)
                    {
                        newTarget = target;
                        maxTargetDist = distSq;
                    }
                }

                mAnalysisIndex++;
            }
            if (mAnalysisIndex >= characters.Count)
            {
                mAnalysisIndex = 0;
            }

            mCurrentTarget = newTarget;
            fireDir = CalculateFireDir(newTarget);

            Vector2 musterDir = mCharacter.mWorld.CalculateDir(mCharacter, ((GameModeClusterMuster)mCharacter.mWorld.mGameState.GameMode).MusterOrbitron);
            if (newTarget != null)
            {
                if (maxTargetDist > 64 * 64)
                {
                    if (ShouldChase(mCurrentTarget, musterer))
                    {
                        facing = fireDir;
                    }
                    else
                    {
                        facing = -fireDir;
                    }

                    //Pull towards the muster if the current target isn't the musterer
                    if (musterer != mCurrentTarget && musterer != mCharacter && musterer != null)
                    {
                        // Pull strength is twice the target distance over the muster distance,
                        // capped at 1; the muster distance is clamped to at least 1 to avoid
                        // dividing by zero. A target 300 away with the muster 1200 away gives 0.5.
                        // A target 600 away with the muster 1000 away gives 1, so facing points
                        // fully at the muster.
                        float len = Math.Max(1, musterDir.Length());
                        Vector2 dirToTarget = mCharacter.mWorld.CalculateDir(mCharacter, mCurrentTarget);
                        float distToTarget = dirToTarget.Length();
                        float pullInStrength = Math.Min(2.0f * distToTarget / len, 1);

                        musterDir.Normalize();
                        facing = Vector2.Lerp(facing, musterDir, pullInStrength);
                    }
                }
            }
            else if(musterer == null && musterDir.LengthSquared() < mMusterDistance)
            {
                musterDir.Normalize();
                facing = musterDir;
            }
            ApplyDirChange(dt, ref facing);
            ApplyAvoidance(ref facing);
        }
    }

}
