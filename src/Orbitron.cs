/*
 * Simulates an orbitron, a small actor that either orbits a parent Character or drifts free until
 * it latches onto one. Initialize prepares it either for a parent or as a free actor of a given
 * type. Each Update regenerates health, sizes the orbitron by health and sums attraction and
 * repulsion into a facing, which acts as a target velocity for UpdateVelocity. Update also
 * detaches the orbitron when it strays too far, and attaches it to a nearby character when it is
 * free and healthy. PreDraw derives the drawn and trail colors from fades, age and the parent's
 * power-ups. Authority checks decide which machine applies damage and which sends attach, detach
 * and death messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using GameProject1.Events;

namespace GameProject1
{
    public class Orbitron : Actor
    {
        #region Properties
        public override bool Alive
        {
            set
            {
                // Setting it dead while attached detaches it from its parent before the base
                // setter runs; the constructor's Alive = false has no parent, so it skips this
                // step.
                if (!value && mParent != null)
                {
                    mParent.DetachOrbitron(this);
                }
                base.Alive = value;
            }
        }

        private byte mIndex;
        public byte Index
        {
            get { return mIndex; }
        }

        /// <summary>
        /// Used in Update as the greatest distance from a character at which a free orbitron may
        /// attach to it.
        /// </summary>
        public const float MIN_ATTACHMENT_DIST = 200.0f;
        /// <summary>
        /// Floor for mDetachmentDist, which Update lowers back toward this value at 100 per unit of
        /// dt.
        /// </summary>
        public const float MIN_DETACHMENT_DIST = 256.0f;
        /// <summary>
        /// Length of PreDraw's color fade in dt units; free orbitrons complete it in half that
        /// time.
        /// </summary>
        private const float MAX_COLOR_TIME = 15.0f;

        /// <summary>
        /// Base detachment range, widened per orbit slot by CalculateDetachmentDist; values above
        /// the minimum decay back in Update.
        /// </summary>
        public float mDetachmentDist = MIN_DETACHMENT_DIST;
        public float mRegenerationRate = 0.1f;

        public Color mSourceColor = Color.White;
        public Color mTargetColor = Color.White;
        public Color mCurrentColor = Color.White;

        /// <summary>
        /// Progress of the fade from mSourceColor to mTargetColor; at MAX_COLOR_TIME or above,
        /// mTargetColor shows unblended.
        /// </summary>
        public float mColorTime;
        public bool mIsMuster;
        #endregion

        #region Fields
        /// <summary>
        /// Created once in the constructor and refilled on each FireProjectile call before being
        /// raised through the parent.
        /// </summary>
        private GameProject1.Events.FireEventArgs mFireEventArgs;
        /// <summary>
        /// Filled only while free, with characters within 512 of the orbitron; the attachment
        /// search casts every key to Character.
        /// </summary>
        private Dictionary<GameObject, int> mNearbyCharacters = new Dictionary<GameObject, int>(16);
        #endregion

        #region Methods
        private Character mParent;
        public CharacterType mCharacterType;
        /// <summary>
        /// Slot in the parent's orbit. Repulsion between siblings is divided by its square root,
        /// and each step widens the detachment range by 5.
        /// </summary>
        public int mOrbitIndex;
        public float mFireTimeRemaining;

        public Orbitron(World world, byte index) :
            base(world, null)
        {
            mFireEventArgs = new GameProject1.Events.FireEventArgs(GameProject1.Events.EventType.FireProjectile, Vector2.Zero, Vector2.Zero, Vector2.Zero, this);

            mIndex = index;

            // Initialize Orbitron
            Alive = false;

            mOrbitIndex = 1;

            mMass = 0.05f;

            SetAccel(4.0f);
            MaxVelocity = 1200.0f;

            mFireTimeRemaining = 0.0f;

            // Random speed between 0.5 and 1.0, so orbitrons created together animate at different
            // rates; Initialize replays the animation for the real character type.
            float animSpeed = (RandomMath.RandomBetween(5, 10) / 10.0f);
            SetAnimSpeed(animSpeed);
            PlayAnim(CharacterDB.sInstance.GetParams(CharacterType.Fire).mOrbitronAnimId, true, true, true);
        }

        public void Initialize(Character parent, Vector2 pos, bool resetState)
        {
            // Clears any pending network position correction that UpdateVelocity would otherwise
            // apply.
            mNetDeltaPos = Vector2.Zero;
            mNetPosUpdates = 0;

            CharacterParams characterParams = CharacterDB.sInstance.GetParams(parent.mCharacterType);

            Alive = true;

            // Without resetState, age, health, velocity, facing, max health, max velocity and
            // regeneration all keep their previous values; this overload also leaves mIsMuster
            // unchanged.
            if (resetState)
            {
                mAge = 0.0f;
                // Orbitrons get half the type's max health, 1.5 times its max velocity and twice
                // its regeneration rate.
                mMaxHealth = characterParams.mMaxHealth * 0.5f;
                mHealth = mMaxHealth;
                MaxVelocity = (characterParams.mMaxVelocity * 1.5f);
                mRegenerationRate = (characterParams.mRegenerationRate * 2);
                mVelocity = Vector2.Zero;
                mFacing = Vector2.Zero;
            }

            // The previous trail is stopped and dropped, so a new one is spawned below whenever
            // mParticleEffectManager is set.
            if (mTrailEffect != null)
            {
                mTrailEffect.Stop(false);
                mTrailEffect = null;
            }

            mParent = parent;
            mCharacterType = mParent.mCharacterType;
            mOwner = parent.GetOwner();
            Position = pos;

            if (mParticleEffectManager != null)
            {
                if (mTrailEffect == null)
                {
                    // Plasma and Fuzz get their own trails, Elec uses the fire trail, and every
                    // other type uses the Muster trail.
                    if (mParent.mCharacterType == CharacterType.Plasma)
                        mTrailEffect = ParticleEffectManager.SpawnEffect(ParticleEffectType.PlasmaTrail, this);
                    else if (mParent.mCharacterType == CharacterType.Fuzz)
                        mTrailEffect = ParticleEffectManager.SpawnEffect(ParticleEffectType.FuzzTrail, this);
                    else if (mParent.mCharacterType == CharacterType.Elec)
                        mTrailEffect = ParticleEffectManager.SpawnEffect(ParticleEffectType.FireTrail, this);
                    else
                        mTrailEffect = ParticleEffectManager.SpawnEffect(ParticleEffectType.MusterTrail, this);
                }
                else
                {
                    mTrailEffect.Reset();
                }
            }

            // Takes the parent's color at once instead of fading to it.
            SetColor(parent.mDesiredColor, true);

            // Fire parameters come from the parent without power-ups; GetFireParams adds the
            // parent's power-ups only when asked.
            SetFireParams(parent.GetFireParams(false));

            PlayAnim(characterParams.mOrbitronAnimId, true, true, true);

            // A zero-length Update applies the health-based scale and the invincibility state
            // without moving anything, because forces and base.Update are skipped when dt is 0.
            Update(0.0f);
        }

        /// <summary>
        /// Sets the orbitron up as a free actor of the given type without assigning a parent.
        /// Unlike the parented overload, it always refreshes max health, max velocity and
        /// regeneration, and only age, health, velocity and facing depend on resetState.
        /// </summary>
        public void Initialize(Vector2 pos, CharacterType characterType, bool resetState)
        {
            mNetDeltaPos = Vector2.Zero;
            mNetPosUpdates = 0;

            mCharacterType = characterType;
            mIsMuster = (characterType == CharacterType.Muster);

            Alive = true;

            CharacterParams characterParams = CharacterDB.sInstance.GetParams(characterType);

            SetFireParams(characterParams.mFireParams);

            mMaxHealth = characterParams.mMaxHealth * 0.5f;
            MaxVelocity = (characterParams.mMaxVelocity * 1.5f);
            mRegenerationRate = (characterParams.mRegenerationRate * 2);

            if (resetState)
            {
                mHealth = mMaxHealth;
                mAge = 0.0f;
                mVelocity = Vector2.Zero;
                mFacing = Vector2.Zero;
            }

            if (mTrailEffect != null)
            {
                mTrailEffect.Stop(false);
                mTrailEffect = null;
            }

            Position = pos;

            // Unlike the parented overload, this spawns a trail without checking
            // mParticleEffectManager.
            if (mTrailEffect == null)
            {
                if (characterType == CharacterType.Plasma)
                    mTrailEffect = ParticleEffectManager.SpawnEffect(ParticleEffectType.PlasmaTrail, this);
                else if (characterType == CharacterType.Fuzz)
                    mTrailEffect = ParticleEffectManager.SpawnEffect(ParticleEffectType.FuzzTrail, this);
                else if (characterType == CharacterType.Elec)
                    mTrailEffect = ParticleEffectManager.SpawnEffect(ParticleEffectType.FireTrail, this);
                else
                    mTrailEffect = ParticleEffectManager.SpawnEffect(ParticleEffectType.MusterTrail, this);
            }
            else
            {
                mTrailEffect.Reset();
            }

            // Non-Muster free orbitrons show neutral grey immediately; Muster keeps its color, and
            // PreDraw gives its trail a cycling rainbow.
            if (characterType != CharacterType.Muster)
            {
                SetColor(new Color(128, 128, 128, 255), true);
            }

            PlayAnim(characterParams.mOrbitronAnimId, true, true, true);

            Update(0.0f);
        }

        public override void Kill(bool immediate)
        {
            // Only the machine with authority over this orbitron reports its death.
            if (CanModifyLocally())
                mWorld.SendOrbitronDeath(this);

            if (mParent != null)
            {
                mParent.DetachOrbitron(this);
            }
            base.Kill(immediate);
        }

        public override void PreDraw(float dt)
        {
            // Starts from the target color and blends from the source only while the fade is
            // unfinished; e.g. mColorTime 3 of 15 gives a blend of 0.2.
            mCurrentColor = mTargetColor;
            if (mColorTime < MAX_COLOR_TIME)
            {
                mColorTime += dt;
                // Free orbitrons advance the fade twice per step, finishing it twice as fast.
                if (mParent == null)
                    mColorTime += dt;
                float lerpVal = Math.Min(mColorTime / MAX_COLOR_TIME, 1.0f);
                mCurrentColor = Color.Lerp(mSourceColor, mTargetColor, lerpVal);
            }

            float scale = 1.0f;
            if (mAge < 1.0f)
            {
                // Fades in over the first unit of age; e.g. age 0.25 with dt 0.25 gives a scale of
                // 0.5, which halves alpha.
                scale = Math.Max(Math.Min((mAge + dt) / 1.0f, 1.0f), 0.0f);
                mCurrentColor.A = (byte)(mCurrentColor.A * scale);
            }

            Color drawColor = mCurrentColor;
            if (mParent != null && !mIsMuster)
            {
                if (mParent.Invincible)
                {
                    // If characters have powerup only, flash powerup color.
                    if (mParent.HasPowerUp(PowerUpType.Invincibility))
                    {
                        // A fixed 65% blend toward light grey while the Invincibility power-up is
                        // active.
                        drawColor = Color.Lerp(mCurrentColor, new Color(192, 192, 192, (int)mCurrentColor.A), 0.65f);
                    }
                    else
                    {
                        // Invincible so flash (sin wave).
                        float lerpVal = (float)(Math.Abs(Math.Sin(2 * Math.PI * mParent.Age))) * (0.65f);
                        // Other invincibility pulses by |sin(2π·age)|·0.65 of the parent's age,
                        // reaching 0.65 at age 0.25 and returning to 0 at age 0.5.
                        drawColor = Color.Lerp(drawColor, new Color(192, 192, 192, (int)drawColor.A), lerpVal);
                    }
                }

                // Fade if character has power up.
                if (mParent.HasPowerUp(PowerUpType.Invisibility))
                {
                    // Alpha is set to 96 when this orbitron is invincible and to 64 otherwise,
                    // which overrides the fade-in.
                    drawColor.A = (byte)(Invincible ? 96 : 64);
                }
            }
            mAnimControl.Color = drawColor;

            if (!mIsMuster)
            {
                if (mParent != null && mParent.HasPowerUp(PowerUpType.Invisibility))
                {
                    // A fully transparent color hides the trail entirely while the parent is
                    // invisible.
                    mTrailEffect.SetBlendColor(new Color(0, 0, 0, 0));
                }
                else
                {
                    if (mParent == null)
                        drawColor *= 0.5f;
                    SetTrailColor(drawColor);
                }
            }
            else
            {
                // Muster trails cycle through red, yellow, green, cyan, blue and purple and back
                // every 6 units of age; e.g. age 7.5 gives timer 1.5 and t 0.5, halfway from
                // yellow to green.
                float timer = mAge % 6.0f;
                float t = timer % 1.0f;
                Color trailColor = Color.White;
                if (timer < 1.0f)
                {
                    trailColor = Color.Lerp(Color.Red, Color.Yellow, t);
                }
                else if (timer < 2.0f)
                {
                    trailColor = Color.Lerp(Color.Yellow, Color.Green, t);
                }
                else if (timer < 3.0f)
                {
                    trailColor = Color.Lerp(Color.Green, Color.Cyan, t);
                }
                else if (timer < 4.0f)
                {
                    trailColor = Color.Lerp(Color.Cyan, Color.Blue, t);
                }
                else if (timer < 5.0f)
                {
                    trailColor = Color.Lerp(Color.Blue, Color.Purple, t);
                }
                else
                {
                    trailColor = Color.Lerp(Color.Purple, Color.Red, t);
                }
                // The rainbow keeps the drawn alpha, so the age fade-in still applies to the
                // trail.
                trailColor.A = drawColor.A;
                SetTrailColor(trailColor);
            }

            if (Alive)
            {
                mAnimControl.Update(dt);
            }
        }

        public float CalculateDetachmentDist(float baseDist)
        {
            // E.g. base 256 at orbit index 3 gives 271.
            return (baseDist + (mOrbitIndex * 5));
        }

        public override void Update(float dt)
        {
            if (!Alive)
                return;

            // A raised detachment range shrinks back at 100 per unit of dt and stops at
            // MIN_DETACHMENT_DIST.
            if (mDetachmentDist > MIN_DETACHMENT_DIST)
            {
                mDetachmentDist -= (100.0f * dt);
                mDetachmentDist = Math.Max(mDetachmentDist, MIN_DETACHMENT_DIST);
            }

            mHealth += mRegenerationRate * dt;
            mHealth = Math.Min(Math.Max(mHealth, 0), MaxHealth);

            float baseScale = 1.0f;
            // Maps health to a scale from 0.5 at zero health to 1.0 at full health; half health
            // gives 0.75.
            float healthScale = baseScale *mHealth / (MaxHealth * 2) + 0.5f;
            SetDefaultScale(healthScale);

            Vector2 currentFacing = GetFacing();
            Vector2 facing = Vector2.Zero;
            // Attached orbitrons build their facing from zero each step, while free ones keep (1 -
            // 2dt) of their current facing, so they coast and slow down.
            if (mParent == null)
            {
                facing = Vector2.Lerp(currentFacing, facing, 2.0f * dt);
            }
            Vector2 orbitronsAttractionForce = Vector2.Zero;
            Vector2 charactersAttractionForce = Vector2.Zero;
            mNearbyCharacters.Clear();

            if (mParent != null)
            {
                // The parent computes its own attraction on this orbitron.
                charactersAttractionForce += mParent.CalculateCharacterAttractionForce(this);

                // Invincibility mirrors the parent's, except for Muster orbitrons, which this code
                // sets to not invincible.
                if (!mIsMuster && mParent.Invincible)
                    Invincible = true;
                else
                    Invincible = false;                
            }
            else
            {
                Invincible = false;
                // Free orbitrons gather characters within 512 as attachment candidates.
                mWorld.GetCharacters(mPosition, 512.0f, ref mNearbyCharacters);
            }

            // Forces, detachment, attachment and movement run only for a nonzero step, so
            // Update(0) from Initialize changes neither position nor attachment.
            if (dt != 0.0f)
            {
                if (mParent != null)
                {
                    List<Orbitron> orbitrons = mParent.GetOrbitrons();
                    for (int i = 0; i < orbitrons.Count; ++i)
                    {
                        Orbitron other = orbitrons[i];
                        if (other != this)
                        {
                            Vector2 dir = mWorld.CalculateDir(other, this);
                            float dist = dir.Length();
                            dir /= dist;
                            // Each sibling adds 2000/(dist+1) along the normalized direction,
                            // divided by the square root of mOrbitIndex; e.g. distance 99 at orbit
                            // index 4 gives 10.
                            orbitronsAttractionForce += dir * 2000 / (dist + 1) / (float)Math.Sqrt(mOrbitIndex);
                        }
                    }

                    Vector2 dir2 = mWorld.CalculateDir(mParent, this);
                    float length = dir2.Length();
                    // Beyond the widened range, only the side that controls the parent sends the
                    // detach message and then detaches: the host for AI parents with non-human
                    // owners, or the machine of a local player who owns the parent.
                    if (length > (CalculateDetachmentDist(mDetachmentDist)))
                    {
                        if ((mParent.AI != null && !mParent.Owner.mIsHuman && mWorld.mGameState.IsHost())
                            || mParent.Owner is LocalPlayer)
                        {
                            mWorld.SendOrbitronDetach(this);
                            mParent.DetachOrbitron(this);
                        }
                    }
                }

                facing += (charactersAttractionForce + orbitronsAttractionForce);
                // Free orbitrons try to attach only while their health fraction exceeds
                // Character.ATTACHMENT_HEALTH.
                if (mParent == null && mHealth / mMaxHealth> Character.ATTACHMENT_HEALTH)
                {
                    Character closestCandidate = null;
                    float closestDist = 1e9f;
                    foreach (Character candidate in mNearbyCharacters.Keys)
                    {
                        if (candidate.Alive)
                        {
                            Vector2 candidateDir = mWorld.CalculateDir(candidate, this);
                            float length2 = candidateDir.Length();
                            // A character qualifies itself when it is within MIN_ATTACHMENT_DIST,
                            // and the nearest qualifying distance found so far wins.
                            if (length2 < closestDist && (length2 <= MIN_ATTACHMENT_DIST))
                            {
                                closestCandidate = candidate;
                                closestDist = length2;
                            }
                            // Within two thirds of the detachment range, the character's orbitrons
                            // also count as attachment points; e.g. range 261 at orbit index 1
                            // gives about 175.
                            if (length2 < (CalculateDetachmentDist(mDetachmentDist) * 0.67f))
                            {
                                for (int i = 0; i < candidate.GetOrbitrons().Count; ++i)
                                {
                                    Orbitron other = candidate.GetOrbitrons()[i];
                                    candidateDir = mWorld.CalculateDir(other, this);
                                    length2 = candidateDir.Length();
                                    // Each orbitron reaches 100 plus 5 for every orbitron after it
                                    // in the list, so with 4 orbitrons the first reaches 115 and
                                    // the last 100; closestDist is shared with the character
                                    // distances.
                                    float min = (candidate.GetOrbitrons().Count - i - 1) * 5.0f + 100.0f;
                                    if (length2 < closestDist && (length2 <= min))
                                    {
                                        closestCandidate = candidate;
                                        closestDist = length2;
                                    }
                                }
                            }
                        }
                    }

                    // Only the network host attaches the orbitron and broadcasts the attachment.
                    if (closestCandidate != null && Game1.sInstance.GameState.NetworkSession.IsHost)
                    {
                        closestCandidate.AttachOrbitron(this);
                        mWorld.SendOrbitronAttach(this);
                    }
                }

                SetFacing(facing);

                base.Update(dt);
            }
        }

        public void FireProjectile()
        {
            // Requires a parent, which is dereferenced; the shot starts 20 units along the
            // parent's fire direction with 1.1 times the parent's velocity and is raised through
            // the parent.
            mFireEventArgs.position = mParent.mPosition + mParent.GetFireDir() * 20;
            mFireEventArgs.velocity = mParent.mVelocity * 1.1f;
            mFireEventArgs.facing = mParent.GetFireDir();
            mParent.OnRaiseActorEvent(mFireEventArgs);
        }

        public override void SetFacing(Vector2 facing)
        {
            mFacing = facing;
            // Facing is the target velocity that UpdateVelocity moves toward, capped to
            // GetMaxVelocity in length; e.g. (3000, 4000) with a limit of 1200 becomes (720, 960).
            float lengthSquared = mFacing.LengthSquared();
            float maxVelocity = GetMaxVelocity();
            if (lengthSquared > maxVelocity * maxVelocity)
            {
                mFacing *= (float)(maxVelocity / Math.Sqrt(lengthSquared));
            }
        }

        public override FireParams GetFireParams(bool applyPowerUp)
        {
            FireParams fireParams = base.GetFireParams(applyPowerUp);
            if (mParent != null)
            {
                if (applyPowerUp)
                {
                    // The Damage power-up multiplies lifetime by 1.5, payload and mass by 4, and
                    // scale by 2.
                    if (mParent.HasPowerUp(PowerUpType.Damage))
                    {
                        fireParams.mLifetime *= 1.5f;
                        fireParams.mPayload *= 4.0f;
                        fireParams.mMass *= 4.0f;
                        fireParams.mScale *= 2.0f;
                    }
                    if (mParent.HasPowerUp(PowerUpType.Speed))
                    {
                        fireParams.mMaxVelocity *= 1.5f;
                        fireParams.mAccel *= 2.0f;
                    }
                    // Payload and mass then scale with the parent's max-health scale; e.g. payload
                    // 10 with Damage and a scale of 1.5 becomes 60.
                    fireParams.mPayload *= mParent.mMaxHealthScale;
                    fireParams.mMass *= mParent.mMaxHealthScale;
                }
            }
            return fireParams;
        }

        public float GetMaxVelocity()
        {
            // The limit doubles while the parent is speedy.
            return ((mParent != null && mParent.mSpeedy) ? mMaxVelocity * 2.0f : mMaxVelocity);
        }

        public override void UpdateVelocity(float dt)
        {
            // Velocity closes accel×dt of the gap to facing each step, doubled when the parent is
            // speedy and capped at 1; e.g. accel 4 and dt 0.05 close 20% of the gap.
            if (mParent != null && mParent.mSpeedy)
                mVelocity = Vector2.Lerp(mVelocity, mFacing, Math.Min(mAccel * dt * 2, 1.0f));
            else
                mVelocity = Vector2.Lerp(mVelocity, mFacing, Math.Min(mAccel * dt, 1.0f));

            // mNetDeltaPos is added for as many calls as mNetPosUpdates held and then cleared; a
            // count of 3 applies it on three calls and zeroes it on the fourth.
            if (mNetPosUpdates > 0)
            {
                --mNetPosUpdates;
            }
            else
            {
                mNetDeltaPos = Vector2.Zero;
            }
            Position = mPosition + mVelocity * dt + mNetDeltaPos;
        }

        public void SetFireTimeRemaining(float time)
        {
            // A new time is accepted only after the previous one has run out, so an active timer
            // is neither extended nor shortened.
            if (mFireTimeRemaining <= 0.0f)
            {
                mFireTimeRemaining = time;
            }
        }

        public float GetFireTimeRemaining()
        {
            return mFireTimeRemaining;
        }

        public Character GetParent()
        {
            return mParent;
        }

        public void SetParent(Character parent)
        {
            // Any pending network packet is cancelled on every parent change.
            PendingPacket = World.PacketTypes.None;
            if (parent != null)
            {
                mOwner = parent.GetOwner();
                // Attaching adopts the parent's owner and fades toward the parent's desired color
                // instead of switching at once.
                SetColor(parent.mDesiredColor, false);
            }
            else if (mParent != null)
            {
                // Detaching from an existing parent clears the owner; when there is no old and no
                // new parent, the owner is kept.
                mOwner = null;
            }
            mParent = parent;
        }

        public override void SetFireParams(FireParams fireParams)
        {
            mFireParams = fireParams;
        }

        public virtual void SetColor(Color color, bool immediate)
        {
            // The immediate case marks the fade complete so PreDraw shows the color directly;
            // otherwise a fade restarts from the currently displayed color.
            if (immediate)
            {
                mAnimControl.Color = color;
                mSourceColor = color;
                mCurrentColor = color;
                mColorTime = MAX_COLOR_TIME;
            }
            else
            {
                mSourceColor = mCurrentColor;
                mColorTime = 0.0f;
            }
            // In the fading case the trail takes the old drawn color, and PreDraw updates it as
            // the fade runs.
            SetTrailColor(mAnimControl.Color);
            mTargetColor = color;
        }

        public void SetTrailColor(Color color)
        {
            if (mTrailEffect != null)
            {
                mTrailEffect.SetBlendColor(color);
            }
        }

        public override float ModifyHealth(float value, Player killer)
        {
            float actual = base.ModifyHealth(value, killer);
            // When damage taken while attached is allowed by the parent, it rumbles a local
            // owner's controller by an amount tied to the damage and passes 10% of the applied
            // change to the parent; e.g. an actual change of -20 costs the parent 2.
            if (value < 0 && mParent != null && mParent.CanModifyHealth(value))
            {
                if (mParent.Owner is LocalPlayer)
                {
                    InputManager.sInstance.AddVibration((mParent.Owner as LocalPlayer).PlayerData.PlayerIndex, 0.5f, -value / 2.0f, -value / 2.0f);
                }
                // Hits of 99.9 damage or more are not passed on to the parent.
                if (value > -99.9f)
                {
                    mParent.ModifyHealth(actual * 0.1f, killer);
                }
            }
            return actual;
        }

        public override void ApplyProjectileCollision(Projectile projectile)
        {
            // Free orbitrons ignore projectile hits entirely.
            if (mParent != null)
            {
                base.ApplyProjectileCollision(projectile);
                // Invincibility from a non-Muster parent blocks damage, but only after the base
                // collision response has already run.
                if (!mIsMuster && mParent.Invincible)
                {
                    return;
                }

                bool collidedWithLocalCharacter = (projectile.GetOwner() != null && (projectile.GetOwner().Actor != null) && projectile.GetOwner().Actor.CanModifyLocally());
                // The controlling machine applies full damage for a local shooter and 67%
                // otherwise. A machine without control whose shooter is local sends 33% to the
                // parent character instead. E.g. 30 damage gives 30, about 20.1, or 9.9.
                if (CanModifyLocally())
                {
                    if (collidedWithLocalCharacter)
                    {
                        ModifyHealth(-projectile.GetDamage(), projectile.GetOwner());
                    }
                    else
                    {
                        ModifyHealth(-projectile.GetDamage() * 0.67f, projectile.GetOwner());
                    }
                }
                else if (collidedWithLocalCharacter)
                {
                    float damage = projectile.GetDamage() * 0.33f;
                    mWorld.SendCharacterDamage(mWorld.mGameState.FindGamerByPlayerId(mParent.GetOwnerId()), mParent, -damage, projectile.GetOwner().UniqueId);
                }
            }
        }

        public override bool CanModifyLocally()
        {
            // True when the parent belongs to a local player, or on the host when there is no
            // parent, no parent owner, or a non-human owner.
            if ((mParent != null && mParent.Owner is LocalPlayer) ||
                ((mParent == null || mParent.Owner == null || !mParent.Owner.mIsHuman) && mWorld.mGameState.IsHost()))
            {
                return true;
            }
            return false;
        }

        public override bool CanModifyHealth(float value)
        {
            // Free orbitrons cannot have their health changed through this check; attached ones
            // need local authority, and non-Muster ones then accept only healing while the parent
            // is invincible.
            if (mParent == null)
                return false;

            if (CanModifyLocally())
            {
                if (mIsMuster)
                    return true;

                if ((!mParent.Invincible || value > 0))
                {
                    return true;
                }
            }
            return false;
        }

        ///<summary>
        /// Apply gravity to Orbitron
        ///</summary>
        /// <param name="gravityForce">How much gravity to apply</param>
        /// <param name="gravityDir">The normalised direction of gravity</param>
        public override void ApplyGravity(ref float gravityForce, ref Vector2 gravityDir, Actor sourceActor)
        {
            // The pull scales with the source's mass and gravity modifier and is quadrupled while
            // attached; e.g. force 10, mass 0.5 and modifier 1 give 5, or 20 when attached.
            float movingGravity = gravityForce * sourceActor.mMass * sourceActor.GetGravityModifier();

            if (GetParent() != null)
                movingGravity *= 4.0f;

            mVelocity += gravityDir * movingGravity;

            // Facing is set to the new velocity, capped by SetFacing, so UpdateVelocity keeps the
            // gravity push instead of steering back toward the old facing.
            SetFacing(mVelocity);
        }
        #endregion
    }
}
