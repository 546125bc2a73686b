/*
 * Steering and aiming logic shared by the computer-controlled character types, tuned per skill
 * level. The constructor rolls randomized search radii, aim lead and health thresholds.
 * SetCharacter must be called before ApplyAvoidance, its facing helpers or CalculateFireDir, since
 * they read the controlled character and its world. Subclasses override Update to pick a target
 * and set facing and fire direction, then call ApplyDirChange and ApplyAvoidance. ApplyAvoidance
 * first steers toward an orbitron, then lets the nearest power-up replace that, and finally bends
 * the result away from nearby bodies.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace GameProject1
{
    public class CharacterAI
    {
        /// <summary>
        /// The target, power-up and orbitron search distances are kept squared so they can be
        /// compared with LengthSquared without a square root; mAvoidanceDist is a plain distance,
        /// used as a query radius and as a linear falloff span.
        /// </summary>
        protected float mMaxTargetDist = 512 * 512;
        protected float mAvoidanceDist = 512;
        protected float mPowerUpSearchDist = 512 * 512;
        protected float mOrbitronSearchDist = 512 * 512;
        protected float mMaxTargetTimer = 0.5f;
        protected float mMaxHealthThresh = 1.1f;
        protected float mMinHealthThresh = -1.0f;
        /// <summary>
        /// Starts negative so that the first ApplyDirChange call without a target picks a random
        /// heading at once.
        /// </summary>
        private float mNextDirChangeTimer = -9.9f;
        protected float mMinDirChangeTime = 2.0f;
        public float mMaxDirChangeTime = 30.0f;

        protected Character mCurrentTarget = null;
        protected float mCurrentTargetTimer = 0.0f;
        /// <summary>
        /// Scales how far ahead of a moving target CalculateFireDir aims; 0 aims straight at it.
        /// </summary>
        protected float mShootAheadLerpVal = 0.0f;

        public AILevel mSkillLevel = AILevel.Normal;
        protected Character mCharacter = null;

        /// <summary>
        /// Static, so every instance shares it; ApplyAvoidance clears it before each query.
        /// </summary>
        private static Dictionary<GameObject, int> mNearbyObjects = new Dictionary<GameObject, int>(64);

        public CharacterAI(AILevel skillLevel)
        {
            mSkillLevel = skillLevel;

            // Each case multiplies a base distance by a random factor and squares it where the
            // field is kept squared. For Normal, a factor of 0.75 gives 525 units (stored as
            // 275625) and 1.25 gives 875 units (765625). The defaults above are kept only when no
            // case matches.
            switch (skillLevel)
            {
                case AILevel.Novice:
                    mMaxTargetDist = (float)Math.Pow(500.0f * RandomMath.RandomBetween(1.00f, 1.25f), 2);
                    mAvoidanceDist = 256 * RandomMath.RandomBetween(0.75f, 1.25f);
                    mPowerUpSearchDist = (float)Math.Pow(256 * RandomMath.RandomBetween(0.75f, 1.25f), 2);
                    mOrbitronSearchDist = (float)Math.Pow(384 * RandomMath.RandomBetween(0.75f, 1.25f), 2);
                    mShootAheadLerpVal = RandomMath.RandomBetween(0.0f, 0.05f);
                    mMinHealthThresh = RandomMath.RandomBetween(0.0f, 0.05f);
                    mMaxHealthThresh = RandomMath.RandomBetween(0.95f, 1.10f);
                    break;

                case AILevel.Easy:
                    mMaxTargetDist = (float)Math.Pow(600 * RandomMath.RandomBetween(0.85f, 1.25f), 2);
                    mAvoidanceDist = 384 * RandomMath.RandomBetween(0.75f, 1.25f);
                    mPowerUpSearchDist = (float)Math.Pow(384 * RandomMath.RandomBetween(0.75f, 1.25f), 2);
                    mOrbitronSearchDist = (float)Math.Pow(450 * RandomMath.RandomBetween(0.75f, 1.25f), 2);
                    mShootAheadLerpVal = RandomMath.RandomBetween(0.0f, 0.1f);
                    mMinHealthThresh = RandomMath.RandomBetween(0.0f, 0.1f);
                    mMaxHealthThresh = RandomMath.RandomBetween(0.90f, 1.10f);
                    break;

                case AILevel.Normal:
                    mMaxTargetDist = (float)Math.Pow(700 * RandomMath.RandomBetween(0.75f, 1.25f), 2);
                    mAvoidanceDist = 384 * RandomMath.RandomBetween(0.75f, 1.25f);
                    mPowerUpSearchDist = (float)Math.Pow(512 * RandomMath.RandomBetween(0.75f, 1.25f), 2);
                    mOrbitronSearchDist = (float)Math.Pow(512 * RandomMath.RandomBetween(0.75f, 1.25f), 2);
                    mMaxTargetTimer = 1.0f;
                    mShootAheadLerpVal = RandomMath.RandomBetween(0.0f, 0.2f);
                    mMinHealthThresh = RandomMath.RandomBetween(0.1f, 0.3f);
                    mMaxHealthThresh = RandomMath.RandomBetween(0.80f, 1.10f);
                    break;

                case AILevel.Hard:
                    mMaxTargetDist = (float)Math.Pow(900 * RandomMath.RandomBetween(0.75f, 1.25f), 2);
                    mAvoidanceDist = 512 * RandomMath.RandomBetween(0.75f, 1.25f);
                    mPowerUpSearchDist = (float)Math.Pow(768 * RandomMath.RandomBetween(0.75f, 1.25f), 2);
                    mOrbitronSearchDist = (float)Math.Pow(512 * RandomMath.RandomBetween(0.75f, 1.25f), 2);
                    mMaxTargetTimer = 1.0f;
                    mShootAheadLerpVal = RandomMath.RandomBetween(0.0f, 0.3f);
                    mMinHealthThresh = RandomMath.RandomBetween(0.1f, 0.4f);
                    mMaxHealthThresh = RandomMath.RandomBetween(0.70f, 1.00f);
                    break;

                case AILevel.Ultra:
                    mMaxTargetDist = (float)Math.Pow(1100 * RandomMath.RandomBetween(0.75f, 1.25f), 2);
                    mAvoidanceDist = 512 * RandomMath.RandomBetween(0.75f, 1.25f);
                    mPowerUpSearchDist = (float)Math.Pow(1024 * RandomMath.RandomBetween(0.75f, 1.25f), 2);
                    mOrbitronSearchDist = (float)Math.Pow(768 * RandomMath.RandomBetween(0.75f, 1.25f), 2);
                    mMaxTargetTimer = 1.0f;
                    mShootAheadLerpVal = RandomMath.RandomBetween(0.0f, 0.4f);
                    mMinHealthThresh = RandomMath.RandomBetween(0.2f, 0.5f);
                    mMaxHealthThresh = RandomMath.RandomBetween(0.60f, 0.90f);
                    break;
            }
        }

        public void SetCharacter(Character character)
        { 
            mCharacter = character;
        }

        /// <summary>
        /// Empty in the base class; overrides receive facing and fireDir by reference and may
        /// overwrite either or leave it unchanged.
        /// </summary>
        public virtual void Update(float dt, ref Vector2 facing, ref Vector2 fireDir)
        {
        }

        /// <summary>
        /// Counts the timer down by dt. Once it reaches zero with no target held, it picks a random
        /// unit heading (sin, cos of an angle in 0 to 2π) and rearms the timer between the min and
        /// max change times. While a target is held the timer stays at or below zero, so a new
        /// heading comes on the first call after the target is lost.
        /// </summary>
        public virtual void ApplyDirChange(float dt, ref Vector2 facing)
        {
            if (mNextDirChangeTimer <= 0)
            {
                if (mCurrentTarget == null)
                {
                    float angle = RandomMath.RandomBetween(0, 2 * (float)Math.PI);
                    facing = new Vector2((float)Math.Sin(angle), (float)Math.Cos(angle));
                    mNextDirChangeTimer = RandomMath.RandomBetween(mMinDirChangeTime, mMaxDirChangeTime);
                }
            }
            else
            {
                mNextDirChangeTimer -= dt;
            }
        }

        /// <summary>
        /// Order matters: the two helpers replace facing outright, and the loop below only blends
        /// it, so obstacle steering has the last word.
        /// </summary>
        public virtual void ApplyAvoidance(ref Vector2 facing)
        {
            ApplyOrbitronFacing(ref facing);
            ApplyPowerUpFacing(ref facing);

            mNearbyObjects.Clear();
            Vector2 pos = mCharacter.mPosition;
            mCharacter.mWorld.ApplyExtents(ref pos);
            mCharacter.mWorld.GetActors(pos, mAvoidanceDist, ref mNearbyObjects);

            foreach (Actor actor in mNearbyObjects.Keys)
            {
                // White holes are skipped, and black holes count only when GetWhiteHole returns
                // null.
                if (actor.Alive && !(actor is WhiteHole))
                {
                    if (!(actor is BlackHole) || ((BlackHole)actor).GetWhiteHole() == null)
                    {
                        Object body = (actor as Object);

                        if (body != null)
                        {
                            Vector2 dirToBody = mCharacter.mWorld.CalculateDir(mCharacter, body);
                            float len = dirToBody.Length();
                            body.GetGravityModifier();
                            // Heavier bodies get a wider keep-out margin: mass 5000 gives 1.5 + 1
                            // = 2.5, so a body of radius 100 is treated as radius 250.
                            float modifier = 1.5f + (float)Math.Sqrt((body.mMass / 5000.0f));
                            float planetDist = Math.Max(0.0f, len - body.mRadius * modifier);

                            //0.0f <= planetDist < mAvoidanceDist 
                            //LERP over 1-0
                            if (planetDist < mAvoidanceDist)
                            {
                                // Square-root falloff that is 1 at the enlarged surface and 0 at
                                // the edge of the range: with mAvoidanceDist 384 and planetDist
                                // 150, lerpVal = sqrt(234 / 384) ≈ 0.78.
                                float lerpVal = (float)Math.Sqrt((mAvoidanceDist - planetDist) / mAvoidanceDist);
                                // currDir is the point reached by travelling as far as the body
                                // along the current facing. dirToAvoid points from the body to
                                // that point, so its length is how close the current course passes
                                // the body.
                                Vector2 currDir = facing * len;
                                Vector2 dirToAvoid = currDir - dirToBody;
                                float passDist = dirToAvoid.Length();

                                // In the example above, the course is bent only if it passes
                                // within 250 + 32 = 282 units of the body. Facing is then blended
                                // toward the side it already leans to, and the blend is not
                                // renormalized.
                                float safeDist = body.mRadius * modifier + 32;
                                if (passDist < safeDist)
                                {
                                    dirToAvoid.Normalize();
                                    facing = Vector2.Lerp(facing, dirToAvoid, lerpVal);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Keeps a running minimum, so the closest live power-up inside the search radius wins and
        /// facing becomes the unit vector toward it. With none in range, facing is left untouched.
        /// </summary>
        public virtual void ApplyPowerUpFacing(ref Vector2 facing)
        {
            float maxTargetDist = mPowerUpSearchDist;
            foreach (PowerUp powerup in mCharacter.mWorld.GetPowerUps())
            {
                if (powerup.Alive)
                {
                    Vector2 dirToPowerUp = mCharacter.mWorld.CalculateDir(mCharacter, powerup);
                    float sqrDist = dirToPowerUp.LengthSquared();

                    if (sqrDist < maxTargetDist)
                    {
                        maxTargetDist = sqrDist;
                        facing = Vector2.Normalize(dirToPowerUp);
                    }
                }
            }
        }

        public virtual void ApplyOrbitronFacing(ref Vector2 facing)
        {
            Vector2 vel = mCharacter.mVelocity;
            // Below this speed vel is left unnormalized, so dot stays near zero and every orbitron
            // gets a factor near 0.5.
            if (vel.LengthSquared() > 0.01f)
            {
                vel.Normalize();
            }

            Vector2 pos = mCharacter.mPosition;
            mCharacter.mWorld.ApplyExtents(ref pos);
            float maxTargetDist = mOrbitronSearchDist;

            foreach (Actor actor in mCharacter.mWorld.GetOrbitrons())
            {
                if (actor.Alive)
                {
                    Orbitron orbitron = (actor as Orbitron);
                    if (orbitron != null && orbitron.GetParent() == null)
                    {
                        Vector2 dirToOrbitron = mCharacter.mWorld.CalculateDir(ref pos, ref orbitron.mPosition);
                        float sqrDist = dirToOrbitron.LengthSquared();

                        // The range check uses the unscaled distance; only the ranking below uses
                        // the scaled one.
                        if (sqrDist < mOrbitronSearchDist)
                        {
                            dirToOrbitron.Normalize();
                            float dot = Vector2.Dot(dirToOrbitron, vel);
                            // (1 - dot) / 2 favours orbitrons along the current motion. At 300
                            // units (90000 squared), one straight ahead scores 0, one to the side
                            // 45000, and one directly behind keeps 90000.
                            float factor = 1 - (dot + 1) / 2;
                            sqrDist *= factor;

                            if (sqrDist < maxTargetDist)
                            {
                                maxTargetDist = sqrDist;
                                facing = dirToOrbitron;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns zero when there is no target. Otherwise it takes the world's direction to the
        /// target, whose length is the separation. When that direction and the target's velocity
        /// are both non-trivial, it adds a lead of distance × (velocity / max velocity) ×
        /// mShootAheadLerpVal and normalizes. At 400 units, with the target moving sideways at full
        /// speed and a value of 0.2, the lead is 80 units, about 11 degrees. If the lead is
        /// skipped, the vector returned is not normalized.
        /// </summary>
        public virtual Vector2 CalculateFireDir(Character target)
        {
            if (target != null)
            {
                Vector2 fireDir = mCharacter.mWorld.CalculateDir(mCharacter, target);

                if (fireDir.LengthSquared() > 0.1f && target.mVelocity.LengthSquared() > 0.1f)
                {
                    float dist = fireDir.Length();
                    fireDir += dist * (target.mVelocity / target.GetMaxVelocity()) * mShootAheadLerpVal;
                    fireDir.Normalize();
                }

                return fireDir;
            }
            else
            {
                return Vector2.Zero;
            }
        }
    }
}
