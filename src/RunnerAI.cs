/*
 * Steers a character that mostly keeps away from enemies. Target selection matches the hunter's:
 * keep the current target and scan four characters per Update. ShouldChase defaults to fleeing, so
 * facing usually points away from the nearest enemy while fireDir still aims at it. Base-class
 * direction change and avoidance run last.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace GameProject1
{
    public class RunnerAI : CharacterAI
    {
        /// <summary>
        /// Characters examined per Update; the index persists, so the whole list is covered over
        /// several calls and wraps to 0 at the end.
        /// </summary>
        const int mAnalysisStep = 4;
        int mAnalysisIndex;

        public RunnerAI(AILevel skillLevel) : base(skillLevel)
        {
        }

        /// <summary>
        /// The first matching rule wins. Beyond the shared early checks, holding the damage
        /// power-up against a target without it chases while the character's own health is above
        /// 25%. Otherwise the runner chases only when its health is at or above the high threshold
        /// and the target's is at or below the low one.
        /// </summary>
        private bool ShouldChase(Character target)
        {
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

            if (mCharacter.HasPowerUp(PowerUpType.Damage) && !target.HasPowerUp(PowerUpType.Damage))
            {
                return mCharacter.HealthPercent > 0.25f;
            }

            if (mCharacter.HealthPercent >= mMaxHealthThresh && target.HealthPercent <= mMinHealthThresh)
            {
                return true;
            }

            return false;
        }

        public override void Update(float dt, ref Vector2 facing, ref Vector2 fireDir)
        {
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

                // An invisible current target that has stopped firing is dropped once
                // mMaxTargetTimer seconds have passed since the last Update without a target;
                // while it fires, it counts as twice as far.
                if (mCurrentTarget.HasPowerUp(PowerUpType.Invisibility))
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

                // Strictly less here, so a current target exactly at the range limit is dropped,
                // unlike in the hunter.
                if (distSq < mMaxTargetDist)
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

                    if (target.HasPowerUp(PowerUpType.Invisibility))
                    {
                        // A newly scanned invisible enemy that is not firing is pushed out of
                        // range at once, without the grace period given to the current target.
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

            // Only beyond 64 units does the target set facing, and fleeing simply reverses the aim
            // direction.
            if (newTarget != null && maxTargetDist > 64 * 64)
            {
                if (ShouldChase(mCurrentTarget))
                {
                    facing = fireDir;
                }
                else
                {
                    facing = -fireDir;
                }
            }

            ApplyDirChange(dt, ref facing);
            ApplyAvoidance(ref facing);
        }
    }
}
