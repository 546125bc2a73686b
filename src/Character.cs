/*
 * Runs one character per frame: it counts down respawn and power-up timers, fades the character in
 * after spawning, regenerates health, and takes stick input from the gamepad, the AI or network
 * packets. It also fires shots in turn from the character and each attached orbitron. Orbitrons
 * live in an ordered list whose order gives each one its orbit index, and attaching or detaching
 * one recomputes the cached maximum health. Death detaches every orbitron, raises a destroyed
 * event and starts the respawn timer, and Initialize later resets the state. Health changes and
 * outgoing network messages are gated by CanModifyLocally, which holds for the owning machine's
 * player or, for ownerless and non-human characters, the host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics.PackedVector;
using Math = System.Math;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using GameProject1.Events;

namespace GameProject1
{
    /// <summary>
    /// An Actor that owns a list of orbitrons, drives them when it fires, and tints itself from
    /// power-up state.
    /// </summary>
    public class Character : Actor
    {
        /// <summary>
        /// An orbitron is attracted only while its health fraction is strictly above this: 3 of 5
        /// (0.6) is pulled, 2.5 of 5 (exactly 0.5) is not.
        /// </summary>
        public const float ATTACHMENT_HEALTH = 0.5f;
        public const float DETACHMENT_HEALTH = 0.0f;
        /// <summary>
        /// Set on death; while it is positive, Update only counts it down by dt and does nothing
        /// else.
        /// </summary>
        public const float RESPAWN_TIME = 5.0f;
        /// <summary>
        /// While mAge is below this, the character fades in, is invincible and cannot fire.
        /// </summary>
        public const float SPAWN_TIME = 1.0f;

        /// <summary>
        /// Base tint; Update derives the drawn colour from it each live frame, so a tint has to go
        /// through SetColor to last.
        /// </summary>
        public Color mDesiredColor = Color.White;

        /// <summary>
        /// One countdown per PowerUpType, indexed by the enum value; a power-up counts as active
        /// only while its timer is above zero.
        /// </summary>
        private float[] mPowerUpTimers = new float[(int)PowerUpType.NumPowerUpTypes];

        /// <summary>
        /// Health gained per unit of dt (0.1 by default); the constructor and Initialize overwrite
        /// it from CharacterDB params.
        /// </summary>
        public float mRegenerationRate = 100.0f / 1000.0f;
        /// <summary>
        /// Whose turn it is to fire: -1 is the character itself, and 0 to Count-1 selects an
        /// orbitron in mOrbitrons.
        /// </summary>
        public int mFireIndex = -1;
        /// <summary>
        /// Multiplies the cached max health, shot payload and mass, and divides the fire cooldown
        /// rate.
        /// </summary>
        public float mMaxHealthScale = 1.0f;
        /// <summary>
        /// One args object is reused for every shot the character itself fires; UpdateFire rewrites
        /// only its position, velocity and facing.
        /// </summary>
        private FireEventArgs mFireEventArgs;

        /// <summary>
        /// Recomputed each live frame from the speed power-up; GetMaxVelocity multiplies max speed
        /// by 1.5 while it is set.
        /// </summary>
        public bool mSpeedy = false;

        /// <summary>
        /// Holds the last result of UpdateMaxHealth and is what MaxHealth returns, so it is stale
        /// until UpdateMaxHealth runs after mMaxHealth, the orbitron list or mMaxHealthScale
        /// changes.
        /// </summary>
        private float mMaxHealthCache = 5.0f;
        private float mRespawnTimer = 0.0f;
        /// <summary>
        /// Fire cooldown; it is counted down in Update, and UpdateFire shoots only once it is zero
        /// or below.
        /// </summary>
        public float mFireTimeRemaining = 0.0f;
        public Vector2 mFireDir = Vector2.Zero;
        /// <summary>
        /// List order matters: ResortOrbitrons numbers orbit indices from it and mFireIndex walks
        /// it.
        /// </summary>
        protected List<Orbitron> mOrbitrons;

        /// <summary>
        /// Sticks are held as ByteVector2 so that Serialize and Deserialize can move each axis as a
        /// single byte.
        /// </summary>
        protected ByteVector2 mLeftStick = new ByteVector2(Vector2.Zero);
        /// <summary>
        /// The Previous stick fields are snapshots taken whenever Serialize writes a packet.
        /// </summary>
        private ByteVector2 mPreviousLeftStick = new ByteVector2(Vector2.Zero);
        private ByteVector2 mRightStick = new ByteVector2(Vector2.Zero);
        private ByteVector2 mPreviousRightStick = new ByteVector2(Vector2.Zero);
        /// <summary>
        /// Assign through the AI property so the AI gets bound to this character.
        /// </summary>
        public CharacterAI mAI = null;
        /// <summary>
        /// Set by ModifyHealth only when health crosses from positive to zero or below; OnDeath
        /// reports it in the destroyed event.
        /// </summary>
        private Player mKiller = null;

        public CharacterType mCharacterType = CharacterType.Plasma;

        public float RespawnTimer
        {
            get { return mRespawnTimer; }
            set { mRespawnTimer = value; }
        }

        public Vector2 FireDir
        {
            get { return mFireDir; }
            set { mFireDir = value; }
        }

        public CharacterAI AI
        {
            get { return mAI; }
            // Binding happens only for a non-null AI; assigning null just clears the reference.
            set
            {
                mAI = value;
                if (mAI != null)
                {
                    mAI.SetCharacter(this);
                }
            }
        }

        public override bool Alive
        {
            get { return mAlive; }
            // The world's handler is added only on a false-to-true change, so setting true twice
            // does not subscribe it twice; removing a delegate that is not attached does nothing
            // in C#.
            set
            {
                if (value == true)
                {
                    if (mAlive == false)
                    {
                        mRaiseActorEvent += mWorld.HandleActorEvents;
                    }
                }
                else
                {
                    mRaiseActorEvent -= mWorld.HandleActorEvents;
                }
                base.Alive = value;
            }
        }

        public override float MaxHealth
        {
            get { return mMaxHealthCache; }
        }

        public float HealthPercent
        {
            // For example, 3 health against a cached max of 6 gives 0.5.
            get { return mHealth / MaxHealth; }
        }

        public Player Owner
        {
            get
            {
                return mOwner;
            }
            // Links both ways: the player is pointed back at this character, and the character
            // type is copied from the player's data.
            set
            {
                mOwner = value;
                if (mOwner != null)
                {
                    mOwner.Actor = this;
                    mCharacterType = mOwner.PlayerData.CharacterType;
                }
            }
        }

        public Player Killer
        {
            get { return mKiller; }
            set { mKiller = value; }
        }

        public byte KillerId
        {
            // Returns 0 when no killer is recorded.
            get
            {
                if (mKiller == null)
                {
                    return 0;
                }
                return mKiller.UniqueId;
            }
        }

        public ByteVector2 LeftStick
        {
            get { return mLeftStick; }
        }

        public ByteVector2 PreviousLeftStick
        {
            get { return mPreviousLeftStick; }
        }

        public ByteVector2 RightStick
        {
            get { return mRightStick; }
        }

        public ByteVector2 PreviousRightStick
        {
            get { return mPreviousRightStick; }
        }

        public Character(World world, CharacterAI ai, Vector2 pos, Player owner)
            :
            base(world, owner)
        {
            mFireEventArgs = new FireEventArgs(EventType.FireProjectile, Vector2.Zero, Vector2.Zero, Vector2.Zero, this);
            // Goes through the AI property so the AI is bound to this character.
            AI = ai;
            Position = pos;
            mMass = 1.0f;
            SetAccel(3.0f);
            MaxVelocity = 800.0f;
            mFireTimeRemaining = 0.0f;
            mFireIndex = -1;
            // Starts with room for 64 orbitrons.
            mOrbitrons = new List<Orbitron>(64);

            // The lookup uses the type held at this point, which is the field's default because
            // Owner is assigned below; Initialize(position, resetState) reloads params from the
            // owner's type.
            CharacterParams pParams = CharacterDB.sInstance.GetParams(mCharacterType);
            mMaxHealth = pParams.mMaxHealth;
            // mOrbitrons must already exist here, because UpdateMaxHealth iterates it.
            UpdateMaxHealth();
            MaxVelocity = pParams.mMaxVelocity;
            mRegenerationRate = pParams.mRegenerationRate;
            mFireDir = new Vector2(0, 0);
            Owner = owner;

            PlayAnim(pParams.mAnimId, true, true, true);
        }

        /// <summary>
        /// Replaces the trail: any existing one is stopped first so repeated calls do not stack
        /// trails. Plasma and Fuzz get their own effect, and every other type gets the fire trail.
        /// </summary>
        private void CreateTrailEffect(bool immediate)
        {
            // With no manager, no trail is made; Update, SetColor and Kill all check mTrailEffect
            // for null.
            if (this.ParticleEffectManager == null)
            {
                return;
            }
            if (mTrailEffect != null)
            {
                mTrailEffect.Stop(false);
            }

            // Trail stuff
            if (mCharacterType == CharacterType.Plasma)
            {
                mTrailEffect = this.ParticleEffectManager.SpawnEffect(ParticleEffectType.PlasmaTrail, this);
            }
            else if (mCharacterType == CharacterType.Fuzz)
            {
                mTrailEffect = this.ParticleEffectManager.SpawnEffect(ParticleEffectType.FuzzTrail, this);
            }
            else
            {
                mTrailEffect = this.ParticleEffectManager.SpawnEffect(ParticleEffectType.FireTrail, this);
            }
            mTrailEffect.SetBlendColor(mDesiredColor);
        }

        /// <summary>
        /// Reloads type params from the owner when there is one. With resetState it also revives
        /// the character and clears position, health, motion and power-ups. It always rebuilds the
        /// trail, re-initializes orbitrons at their current positions, then calls Update(0) to
        /// apply colour and state without advancing time.
        /// </summary>
        public void Initialize(Vector2 position, bool resetState)
        {
            mNetDeltaPos = Vector2.Zero;
            mNetPosUpdates = 0;
            if (mOwner != null)
            {
                mCharacterType = mOwner.PlayerData.CharacterType;

                CharacterParams pParams = CharacterDB.sInstance.GetParams(mCharacterType);
                PlayAnim(pParams.mAnimId, true, true, true);

                mMaxHealth = pParams.mMaxHealth;
                UpdateMaxHealth();
                mRegenerationRate = pParams.mRegenerationRate;
            }
            if (resetState == true)
            {
                // Alive is set only when false, so the world handler is subscribed exactly once.
                if (Alive == false)
                {
                    Alive = true;
                }
                Killer = null;
                Position = position;
                mAge = 0.0f;
                Invincible = true;
                mFireTimeRemaining = 0.0f;
                mFireIndex = -1;
                mFireDir = Vector2.Zero;
                // Refills to the max that UpdateMaxHealth just cached.
                mHealth = MaxHealth;
                mVelocity = new Vector2(0.0f);
                mFacing = new Vector2(0.0f);
                // Cleared before the Update(0) below; a positive respawn timer would make that
                // update return at once.
                mRespawnTimer = 0.0f;
                CollidedThisFrame = false;
                mPowerUpTimers[(int)PowerUpType.Invincibility] = 0.0f;
                mPowerUpTimers[(int)PowerUpType.Invisibility] = 0.0f;
                mPowerUpTimers[(int)PowerUpType.Damage] = 0.0f;
                mPowerUpTimers[(int)PowerUpType.Speed] = 0.0f;
                mSpeedy = false;


            }
            CreateTrailEffect(resetState);

            // Reset orbitrons
            foreach (Orbitron orb in mOrbitrons)
            {
                // They need to come back as they were when we first had them
                orb.Initialize(this, orb.mPosition, resetState);
            }

            Update(0);
        }

        /// <summary>
        /// Starts the type's animation fully transparent; Update then raises alpha over SPAWN_TIME.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            PlayAnim(CharacterDB.sInstance.GetParams(mCharacterType).mAnimId, true, true, true);
            Color transparent = mDesiredColor;
            transparent.A = 0;
            mAnimControl.Color = transparent;
        }

        /// <summary>
        /// Order per frame: respawn wait, power-up countdown, colour, death or regeneration, input,
        /// movement, firing, detaching dead orbitrons, then base.Update. A waiting or dead
        /// character returns before base.Update.
        /// </summary>
        public override void Update(float dt)
        {
            if (mRespawnTimer > 0.0f)
            {
                mRespawnTimer -= dt;
                return;
            }
            if (Alive == false)
            {
                return;
            }

            // Timers may go slightly negative on their last tick and then stop changing;
            // HasPowerUp only tests for a value above zero.
            for (int i = 0; i < mPowerUpTimers.Length; i++)
            {
                if (mPowerUpTimers[i] > 0.0f)
                {
                    mPowerUpTimers[i] -= dt;
                }
            }

            float transparency = 1.0f;
            if (mAge < SPAWN_TIME)
            {
                // A linear fade-in, e.g. at age 0.25 the factor is 0.25, so a base alpha of 255 is
                // drawn at about 63.
                transparency = Math.Max(Math.Min(mAge / SPAWN_TIME, 1.0f), 0.0f);
            }

            Color cColor = mDesiredColor;

            mSpeedy = HasPowerUp(PowerUpType.Speed);
            // Spawn protection comes from age alone, so it ends by itself once mAge reaches
            // SPAWN_TIME.
            Invincible = HasPowerUp(PowerUpType.Invincibility) || mAge < SPAWN_TIME;

            if (Invincible == true)
            {
                if (HasPowerUp(PowerUpType.Invincibility))
                {
                    // The invincibility power-up gives a steady tint 65% of the way to light grey.
                    cColor = Color.Lerp(cColor, new Color(192, 192, 192, (int)cColor.A), 0.65f);
                }
                else
                {
                    // Spawn protection pulses instead: |sin(2π·age)|·0.65 peaks at 0.65 at age
                    // 0.25 and 0.75 and falls to zero at age 0.5.
                    float timeFactor = (float)Math.Abs(Math.Sin(Math.PI * 2.0f * mAge)) * 0.65f;
                    cColor = Color.Lerp(cColor, new Color(192, 192, 192, (int)cColor.A), timeFactor);
                }
            }

            if (HasPowerUp(PowerUpType.Invisibility))
            {
                // Replaces alpha before the fade is applied, e.g. invisible and invincible at age
                // 0.5 gives 96·0.5 = 48.
                cColor.A = (byte)(Invincible ? 96 : 64);
            }

            cColor.A = (byte)(cColor.A * transparency);
            mAnimControl.Color = cColor;
            if (mTrailEffect != null)
            {
                if (HasPowerUp(PowerUpType.Invisibility))
                {
                    // While invisible, the trail is made fully transparent rather than tinted.
                    mTrailEffect.SetBlendColor(new Color(0, 0, 0, 0));
                }
                else
                {
                    mTrailEffect.SetBlendColor(cColor);
                }
            }

            // Death is checked before regeneration, so a character at zero health dies instead of
            // healing back up.
            if (Alive == true && mHealth <= 0.0f)
            {
                Die();
            }
            else
            {
                mHealth += mRegenerationRate * dt;
                // Keeps health within [0, MaxHealth].
                mHealth = Math.Min(Math.Max(mHealth, 0.0f), MaxHealth);

                // Once the cooldown has gone below zero it is pinned at zero. If the fire stick is
                // released (length² under 0.1), the turn order restarts at the character.
                if (mFireTimeRemaining < 0.0f)
                {
                    mFireTimeRemaining = 0.0f;
                    if (mFireDir.LengthSquared() < 0.1f)
                    {
                        mFireIndex = -1;
                    }
                }
                else
                {
                    mFireTimeRemaining -= dt;
                }

                // In a ProxyPlayer world, the AI drives the sticks when present but the right
                // stick always comes from the pad; it is zero when the pad is not read.
                if (mWorld.mCreationType == World.WorldCreationType.ProxyPlayer)
                {
                    Vector2 gamePadRightStick = Vector2.Zero;
                    // Requires mOwner to be a LocalPlayer; the cast throws otherwise.
                    GamePadState gamepad = GamePad.GetState(((LocalPlayer)mOwner).PlayerData.PlayerIndex, GamePadDeadZone.Circular);
                    if (gamepad.IsConnected && mWorld.mGameState.isPlaying() == true)
                    {
                        // Input is taken outside the lobby, or in the lobby only when the owner
                        // exists in a state other than NotExist.
                        if (mWorld.mGameState.GamerState != GamerState.Lobby || (mOwner != null && mOwner.PlayerState != PlayerState.NotExist))
                        {
                            if (AI != null)
                            {
                                UpdateAI(dt);
                            }

                            GamePadThumbSticks rightSticks = gamepad.ThumbSticks;
                            gamePadRightStick = rightSticks.Right;
                            // XNA thumbstick Y is positive upward; negating it matches the Y
                            // direction used for movement and firing.
                            gamePadRightStick.Y *= -1.0f;
                        }
                        else
                        {
                            mLeftStick.Vector2 = Vector2.Zero;
                        }
                    }
                    else
                    {
                        mLeftStick.Vector2 = Vector2.Zero;
                    }
                    mRightStick.Vector2 = gamePadRightStick;
                }
                else
                {
                    // Local players read their pad, non-human AI characters are driven only on the
                    // host, and other characters keep the sticks that Deserialize wrote.
                    if (mOwner is LocalPlayer)
                    {
                        UpdateInput(dt);
                    }
                    else if (AI != null && mOwner.mIsHuman == false && mWorld.mGameState.IsHost() == true)
                    {
                        UpdateAI(dt);
                    }
                }
                // The left stick sets the movement target scaled by max speed; SetFacing clamps
                // its length.
                SetFacing(mLeftStick.Vector2 * GetMaxVelocity());

                // The right stick replaces mFireDir every live frame, so values set through
                // FireDir last only until then.
                mFireDir = mRightStick.Vector2;
                UpdateFire(dt);

                // Letter characters skip the scan for dead orbitrons.
                if (!(this is Letter))
                {
                    // Walks backwards because DetachOrbitron removes entries from mOrbitrons.
                    for (int i = mOrbitrons.Count - 1; i >= 0; i--)
                    {
                        Orbitron orbitron = mOrbitrons[i];
                        // A dead orbitron is detached only on the machine allowed to modify it,
                        // and that machine sends the detach message first.
                        if (orbitron.GetHealth() <= 0 && orbitron.CanModifyLocally() == true)
                        {
                            mWorld.SendOrbitronDetach(orbitron);
                            DetachOrbitron(orbitron);
                        }
                    }
                }
            }

            base.Update(dt);
        }

        /// <summary>
        /// Base max health plus a tenth of each orbitron's max, times the scale. For example, base
        /// 5 with two orbitrons of max 10 gives 7, and scale 1.5 makes that 10.5. Health is lowered
        /// to fit but never raised.
        /// </summary>
        public void UpdateMaxHealth()
        {
            mMaxHealthCache = mMaxHealth;
            foreach (Orbitron orb in mOrbitrons)
            {
                mMaxHealthCache += orb.MaxHealth / 10.0f;
            }
            mMaxHealthCache *= mMaxHealthScale;
            mHealth = Math.Min(mHealth, mMaxHealthCache);
        }

        /// <summary>
        /// Both sticks become zero when the pad is disconnected, the game is not playing, or the
        /// lobby check fails. Requires mOwner to be a LocalPlayer.
        /// </summary>
        public void UpdateInput(float dt)
        {
            Vector2 gamePadLeftStick = Vector2.Zero;
            Vector2 gamePadRightStick = Vector2.Zero;
            GamePadState gamepad = GamePad.GetState(((LocalPlayer)mOwner).PlayerData.PlayerIndex, GamePadDeadZone.Circular);

            if (gamepad.IsConnected && mWorld.mGameState.isPlaying() == true)
            {
                if (mWorld.mGameState.GamerState != GamerState.Lobby || (mOwner != null && mOwner.PlayerState != PlayerState.NotExist))
                {
                    GamePadThumbSticks rightSticks = gamepad.ThumbSticks;

                    gamePadRightStick = rightSticks.Right;
                    gamePadRightStick.Y *= -1.0f;

                    gamePadLeftStick = gamepad.ThumbSticks.Left;
                    gamePadLeftStick.Y *= -1.0f;
                }
            }
            mLeftStick.Vector2 = gamePadLeftStick;
            mRightStick.Vector2 = gamePadRightStick;
        }

        public void UpdateAI(float dt)
        {
            // Current sticks are passed by ref so the AI can keep or change them; the results are
            // written back through the ByteVector2 setters.
            Vector2 aiLeft = mLeftStick.Vector2;
            Vector2 aiRight = mRightStick.Vector2;
            mAI.Update(dt, ref aiLeft, ref aiRight);
            mLeftStick.Vector2 = aiLeft;
            mRightStick.Vector2 = aiRight;
        }

        /// <summary>
        /// Fires one shot per cooldown in turn order: the character, then orbitron 0, 1 and so on,
        /// then back to the character.
        /// </summary>
        public void UpdateFire(float dt)
        {
            if (mAge < SPAWN_TIME)
            {
                return;
            }

            // A squared length of 0.1 means the right stick must be pushed past about 0.32.
            if (mFireTimeRemaining <= 0.0f
                && mFireDir.LengthSquared() > 0.1f)
            {
                mFireDir.Normalize();

                // If the orbitron whose turn it is has mIsMuster set, the turn moves on to the
                // next index.
                if (mFireIndex >= 0
                    && mFireIndex < mOrbitrons.Count
                    && mOrbitrons[mFireIndex].mIsMuster == true)
                {
                    mFireIndex++;
                }
                // Past the end of the list, the turn wraps back to the character.
                if (mFireIndex >= mOrbitrons.Count)
                {
                    mFireIndex = -1;
                }
                if (mFireIndex == -1)
                {
                    // mFireIndex = -1 is the main character firing (as opposed to any 
                    // associated orbitrons)
                    mFireEventArgs.position = mPosition + mFireDir * 20.0f;
                    mFireEventArgs.velocity = mVelocity * 1.1f;
                    mFireEventArgs.facing = mFireDir;
                    OnRaiseActorEvent(mFireEventArgs);
                }
                else
                {
                    // otherwise we're firing the orbitron at mFireIndex
                    mOrbitrons[mFireIndex].FireProjectile();
                }
                // Advances the turn for the next shot.
                mFireIndex++;

                // The cooldown is rate·(n+1)^-0.33. With rate 0.3 and 7 orbitrons, 8^0.67 ≈ 4.03,
                // and dividing by 8 gives about 0.151. The group then fires more often, while each
                // shooter waits about 1.21.
                mFireTimeRemaining = GetFireParams(true).mRate * (float)Math.Pow(mOrbitrons.Count + 1, 0.67f) / (mOrbitrons.Count + 1);
            }
        }

        public override void DrawQuick(ViewportRenderer renderer)
        {
            if (mAlive == false)
            {
                return;
            }

            // Other viewers of an invisible character see only its mIsMuster orbitrons; its
            // owner's own viewport still draws everything.
            if (HasPowerUp(PowerUpType.Invisibility) && Owner != renderer.mPlayer)
            {
                foreach (Orbitron orb in mOrbitrons)
                {
                    if (orb.mIsMuster)
                    {
                        orb.DrawQuick(renderer);
                    }
                }

                return;
            }

            foreach (Orbitron orb in mOrbitrons)
            {
                orb.DrawQuick(renderer);
            }

            base.DrawQuick(renderer);
        }

        /// <summary>
        /// Returns the live list; callers that change it bypass ResortOrbitrons and
        /// UpdateMaxHealth.
        /// </summary>
        public virtual List<Orbitron> GetOrbitrons()
        {
            return mOrbitrons;
        }

        public void CreateOrbitrons(int numOrbitrons, bool addToWorld)
        {
            // A count of zero makes nothing, and a negative count skips the loop.
            if (numOrbitrons == 0)
            {
                return;
            }
            // Spreads orbitrons evenly on a circle of radius 25, with each one 0.1 farther out.
            // For 4 orbitrons the angles are 0°, 90°, 180° and 270°, and the first offset is (0,
            // 25).
            float theta = (float)Math.PI * 2.0f / numOrbitrons;
            float orbitDist = 25.0f;
            float orbitTheta = 0.0f;
            for (int i = 0; i < numOrbitrons; i++)
            {
                Vector2 offset = new Vector2(orbitDist * (float)Math.Sin(orbitTheta), orbitDist * (float)Math.Cos(orbitTheta));
                orbitTheta += theta;
                orbitDist += 0.1f;

                CreateOrbitron(mPosition + offset, addToWorld, -1);

            }
        }

        /// <summary>
        /// Gets the orbitron from the world when addToWorld is set (passing the index through),
        /// otherwise builds a local one with id 0. It then attaches and initializes it and refills
        /// health to the new max.
        /// </summary>
        public Orbitron CreateOrbitron(Vector2 position, bool addToWorld, int index)
        {
            Orbitron orbitron;
            if (addToWorld == true)         // add to world = orbitron gets assigned by world
            {
                orbitron = mWorld.CreateOrbitron(index);
            }
            else
            {
                orbitron = new Orbitron(mWorld, 0);
            }

            AttachOrbitron(orbitron);
            orbitron.Initialize(this, position, true);

            // Attaching raised the cached max, so health is topped up to it.
            mHealth = MaxHealth;

            return orbitron;
        }

        public void AttachOrbitron(Orbitron orbitron)
        {
            // The detachment distance is set even when the orbitron is already attached here.
            orbitron.mDetachmentDist = 2.0f * 128.0f; // 2 screens away

            // If the orbitron is already part of the character, return
            if (orbitron.GetParent() == this)
            {
                return;
            }

            // Detach the orbitron from its old parent
            if (orbitron.GetParent() != null)
            {
                if (orbitron.CanModifyLocally() == true)
                {
                    mWorld.SendOrbitronDetach(orbitron);
                }
                // An orbitron owned by another character is taken from it, with the detach message
                // sent only where this machine may modify the orbitron.
                orbitron.GetParent().DetachOrbitron(orbitron);
            }

            // Attach the orbitron to us
            mOrbitrons.Add(orbitron);
            orbitron.SetParent(this);
            orbitron.SetTrailColor(orbitron.GetColor());

            // Renumbers orbit indices and recomputes max health for the new list.
            ResortOrbitrons();
        }

        /// <summary>
        /// Assigns orbit indices 1 to n in list order, e.g. three orbitrons get 1, 2 and 3. The
        /// attraction force divides by the square root of this index.
        /// </summary>
        public virtual void ResortOrbitrons()
        {
            // Hand out orbit index values 1..n in list order
            float count = mOrbitrons.Count; // number of orbitrons in the whole system
            int orb = 0;
            for (int i = 0; i < count; i++)
            {
                mOrbitrons[i].mOrbitIndex = (orb += 1);
            }
            UpdateMaxHealth();
        }

        public void DetachOrbitron(Orbitron orbitron)
        {
            // Does nothing for an orbitron that is not in this character's list.
            if (mOrbitrons.Contains(orbitron) == true)
            {
                mOrbitrons.Remove(orbitron);
                orbitron.SetParent(null);
                // The orbitron's colour with the flag true is kept at full alpha, and its colour
                // with the flag false becomes grey.
                Color color = orbitron.GetColor();
                color.A = 255;
                orbitron.SetColor(color, true);
                orbitron.SetColor(new Color(128, 128, 128, (int)color.A), false);

                ResortOrbitrons();
            }
        }

        /// <summary>
        /// Caps the length at GetMaxVelocity: with a max of 800, (600, 800) has length 1000 and is
        /// scaled by 0.8 to (480, 640).
        /// </summary>
        public override void SetFacing(Vector2 facing)
        {
            mFacing = facing;

            // Restrict our movement to maxVelocity
            float lenSquared = mFacing.LengthSquared();
            float maxVelocity = GetMaxVelocity();
            if (lenSquared > (maxVelocity * maxVelocity))
            {
                mFacing *= maxVelocity / (float)Math.Sqrt(lenSquared);
            }
        }

        public override FireParams GetFireParams(bool applyPowerUp)
        {
            FireParams fParams = base.GetFireParams(applyPowerUp);

            if (applyPowerUp)
            {
                // The damage power-up multiplies payload and mass by 4, lifetime by 1.5 and scale
                // by 2.
                if (HasPowerUp(PowerUpType.Damage))
                {
                    fParams.mLifetime *= 1.5f;
                    fParams.mPayload *= 4.0f;
                    fParams.mMass *= 4.0f;
                    fParams.mScale *= 2.0f;

                }

                if (HasPowerUp(PowerUpType.Speed))
                {
                    fParams.mMaxVelocity *= 1.5f;
                    fParams.mAccel *= 2.0f;
                    // The speed power-up shortens the cooldown rate to 80% as well as speeding
                    // shots up.
                    fParams.mRate *= 0.8f;
                }

                // The health scale applies even without power-ups, e.g. scale 2 doubles payload
                // and mass and halves the rate.
                fParams.mPayload *= mMaxHealthScale;
                fParams.mMass *= mMaxHealthScale;
                fParams.mRate /= mMaxHealthScale;
            }

            return fParams;
        }

        public float GetMaxVelocity()
        {
            if (mSpeedy)
            {
                return mMaxVelocity * 1.5f;
            }
            return mMaxVelocity;
        }

        public Vector2 GetFireDir()
        {
            return mFireDir;
        }

        public float GetFireTimeRemaining()
        {
            return mFireTimeRemaining;
        }

        /// <summary>
        /// Flings each orbitron along the direction CalculateDir gives, at maxVelocity·min(0.5,
        /// 8/dist). With a max of 800, an orbitron 32 away gets 200 and one 10 away gets 400. It
        /// then plays the explosion and sound and runs OnDeath.
        /// </summary>
        public void Die()
        {
            for (int i = mOrbitrons.Count - 1; i >= 0; --i)
            {
                Orbitron orbitron = mOrbitrons[i];
                Vector2 dir = mWorld.CalculateDir(this, orbitron);
                float dist = dir.Length();
                dir.Normalize();
                if (dist > 0.01f)
                {
                    // Closer orbitrons are pushed harder, capped at half of max speed.
                    dir *= GetMaxVelocity() * Math.Min(0.5f, 8.0f / dist);
                }
                else
                {
                    dir *= GetMaxVelocity() * 0.5f;
                }
                orbitron.mVelocity = dir;
                orbitron.SetFacing(dir);
            }

            ParticleEffectManager.SpawnEffect(ParticleEffectType.Explosion, mPosition);
            mWorld.PlaySoundEffect(SoundEffectID.CharacterDeath, this, 0.0f, 0.0f);
            OnDeath();
        }

        public void OnDeath()
        {
            // Detach all of our orbitrons
            // must be done backwards because DetachOrbitron modifies the mOrbitrons array
            for (int i = mOrbitrons.Count - 1; i >= 0; --i)
            {
                Orbitron orbitron = mOrbitrons[i];
                if (orbitron.CanModifyLocally() == true)
                {
                    mWorld.SendOrbitronDetach(orbitron);
                }
                DetachOrbitron(orbitron);
            }

            // Raise the event
            OnRaiseActorEvent(new ActorEventArgs(EventType.CharacterDestroyed, this, Killer));
            
            Alive = false;
            // Update spends this time counting down before anything else runs.
            mRespawnTimer = RESPAWN_TIME;

            if (CanModifyLocally() == true)
            {
                // The death message is sent only from the machine with authority over this
                // character.
                mWorld.SendCharacterDeath(this);
            }

            if (mOwner is LocalPlayer == true)
            {
                InputManager.sInstance.AddVibration(((LocalPlayer)mOwner).PlayerData.PlayerIndex, 0.5f, 1f, 1f);
            }
        }

        public override void Kill(bool immediate)
        {
            // The loop relies on each Orbitron.Kill taking that orbitron out of mOrbitrons;
            // otherwise index 0 never changes.
            while (mOrbitrons.Count > 0)
            {
                Orbitron orb = mOrbitrons[0];
                orb.Kill(immediate);
            }

            Alive = false;
            if (mTrailEffect != null)
            {
                mTrailEffect.Stop(immediate);
                mTrailEffect = null;
            }
        }

        /// <summary>
        /// Stores the tint as the base that Update derives from, and applies it at once to the
        /// animation and trail.
        /// </summary>
        public override void SetColor(Color color)
        {
            mDesiredColor = color;
            mAnimControl.Color = color;
            if (mTrailEffect != null)
            {
                mTrailEffect.SetBlendColor(color);
            }
        }

        public override float ModifyHealth(float value, Player killer)
        {
            float oldHealth = GetHealth();
            float result = base.ModifyHealth(value, killer);
            // The killer is recorded only on the hit that crosses from positive to zero or below,
            // so later hits on a dead character do not replace it.
            if (oldHealth > 0.0f && GetHealth() <= 0.0f)
            {
                Killer = killer;
                if (mOwner is LocalPlayer == true)
                {
                    InputManager.sInstance.AddVibration(((LocalPlayer)mOwner).PlayerData.PlayerIndex, 0.5f, 0.75f, 0.75f);
                }
            }
            else if (value < 0.0f && mOwner is LocalPlayer == true)
            {
                // Damage vibration scales with the hit, e.g. -1 health gives strength 0.5.
                InputManager.sInstance.AddVibration(((LocalPlayer)mOwner).PlayerData.PlayerIndex, 0.5f, -value / 2.0f, -value / 2.0f);
            }
            return result;
        }

        public override bool CanModifyLocally()
        {
            // If it's our own character, we can modify health locally
            // otherwise, only the server can modify health locally
            if (Owner is LocalPlayer || ((Owner == null || mOwner.mIsHuman == false) && mWorld.mGameState.IsHost() == true))
            {
                return true;
            }
            return false;
        }

        public override bool CanModifyHealth(float value)
        {
            if (CanModifyLocally() == true)
            {
                // Healing is allowed while invincible; damage is not.
                if (Invincible == false || value > 0)
                {
                    return true;
                }
            }
            return false;
        }

        public override void ApplyProjectileCollision(Projectile projectile)
        {
            base.ApplyProjectileCollision(projectile);

            if (Invincible == false)
            {

                // The hit counts as from an own shooter when the projectile owner's actor may be
                // modified on this machine.
                bool fromOwn = (projectile.GetOwner() != null && projectile.GetOwner().Actor != null && projectile.GetOwner().Actor.CanModifyLocally());
                // Take damage
                if (CanModifyLocally() == true)
                {
                    if (fromOwn)
                    {
                        // When both characters are local, the full damage applies; a remote
                        // shooter's hit applies 0.67 of it. For damage 3 that is 3 or 2.01.
                        ModifyHealth(-projectile.GetDamage(), projectile.GetOwner());
                    }
                    else
                    {
                        ModifyHealth(-projectile.GetDamage() * 0.67f, projectile.GetOwner());
                    }
                }
                else if (fromOwn)
                {
                    // Notify the server that this character took damage
                    float netMult = 0.33f;
                    float netDamage = projectile.GetDamage() * netMult;
                    mWorld.SendCharacterDamage((mWorld.mGameState).FindGamerByPlayerId(GetOwnerId()), this, -netDamage, projectile.GetOwner().UniqueId);
                }
            }
        }

        public override void ApplyGravity(ref float gravityForce, ref Vector2 gravityDir, Actor sourceActor)
        {
            // Pull strength is the force times the source's mass and gravity modifier.
            float gravityMagnitude = gravityForce * sourceActor.mMass * sourceActor.GetGravityModifier();

            float bhFactor = 4.0f;
            // Velocity gets four times the pull, while the facing target gets it once and is then
            // clamped by SetFacing.
            mVelocity += gravityDir * gravityMagnitude * bhFactor;
            SetFacing(mFacing + gravityDir * gravityMagnitude);

            if (mOwner is LocalPlayer == true)
            {
                float mag = Math.Abs(gravityMagnitude);
                float minVib = 2.0f;
                // Vibrates only above a pull of 2, at sqrt((mag - 2)/200) capped at 1; for
                // example, mag 52 gives sqrt(0.25) = 0.5.
                if (mag > minVib)
                {
                    float range = minVib * 100.0f;
                    float vib = Math.Min(1.0f, (mag - minVib) / range);
                    vib = (float)Math.Sqrt(vib);
                    InputManager.sInstance.AddVibration(((LocalPlayer)mOwner).PlayerData.PlayerIndex, 0, vib, vib);
                }
            }
        }

        public virtual Vector2 CalculateCharacterAttractionForce(Orbitron orbitron)
        {
            Vector2 orbitronForce = Vector2.Zero;
            float orbitIndex = orbitron.mOrbitIndex;
            // An orbitron that is not ours is treated as if it would become the next index, Count
            // + 1.
            if (this != orbitron.GetParent())      // modifies orbit index based on which character we're attached to
            {
                orbitIndex = GetOrbitrons().Count + 1;
            }
                
            Vector2 dir = mWorld.CalculateDir(this, orbitron);   // direction vector
            float dirLen = dir.Length();                         // magnitude of that vector
            
            // there are 128 pixels per square; if the orbitron is more than 4
            // squares away, we won't apply gravity to it
            if (dirLen > 4.0f * 128.0f)
            {
                return orbitronForce;
            }

            // if the orbitron has more than 50% health
            if (orbitron.GetHealth() / orbitron.MaxHealth > ATTACHMENT_HEALTH)
            {
                // Tether and repulsion both divide by sqrt(index), so they cancel where 6000/(d+1)
                // = 30d, i.e. d(d+1) = 200, about 13.65 units, for every orbit index.
                dir.Normalize();
                float sqrt = (float)Math.Sqrt(orbitIndex);

                // charForce is the strength of the tether between a character's orbitrons
                // and a character itself.
                Vector2 charForce = (dir / (dirLen + 1.0f)) * 6000.0f / sqrt;

                // contForce is the strength of the repulsion between a character's orbitrons and a character.
                Vector2 contForce = (-dir * 30.0f * dirLen) / sqrt;
            
                // We're checking if the orbitron is attached to this actor
                if (this == orbitron.GetParent())
                {
                    // An attached orbitron gets the full tether and repulsion wherever it is
                    // within 512.
                    orbitronForce += charForce;
                    orbitronForce += contForce;
                }
                // the orbitron is not attached to this actor
                else if (dirLen < 2.0f * 128.0f)
                {
                    orbitronForce += charForce;
                    if (orbitron.GetParent() == null)
                    {
                        // Free orbitrons get four times the repulsion, e.g. at distance 128 the
                        // net factor is 4·0.5·0.5 = 1.
                        contForce *= 4.0f;
                    }
                    // giving more range to the repelling force, so that the orbitron can pass by another character 
                    // more easily (otherwise the interrepulsion is too strong)
                    orbitronForce += contForce * (1.0f - dirLen / 256.0f) * 0.5f;
                }
            }

            return orbitronForce;
        }

        /// <summary>
        /// Both packet types write the same layout that Deserialize reads back: packed
        /// half-precision position and velocity (a uint each), then the left and right stick axes.
        /// Half precision has a step of 1 unit for coordinates from 1024 to 2048.
        /// </summary>
        public void Serialize(PacketWriter packetWriter, World.PacketTypes packetType)
        {
            switch (packetType)
            {
                case World.PacketTypes.CharacterData:
                    {
                        HalfVector2 pos = new HalfVector2(mPosition);
                        packetWriter.Write(pos.PackedValue);
                        HalfVector2 vel = new HalfVector2(mVelocity);
                        packetWriter.Write(vel.PackedValue);
                        packetWriter.Write(LeftStick.X);
                        packetWriter.Write(LeftStick.Y);
                        packetWriter.Write(RightStick.X);
                        packetWriter.Write(RightStick.Y);
                        // Records what was last sent in the Previous stick fields.
                        mPreviousLeftStick = LeftStick;
                        mPreviousRightStick = RightStick;
                    }
                    break;
                case World.PacketTypes.CharacterInput:
                    {
                        HalfVector2 pos = new HalfVector2(mPosition);
                        packetWriter.Write(pos.PackedValue);
                        HalfVector2 vel = new HalfVector2(mVelocity);
                        packetWriter.Write(vel.PackedValue);
                        packetWriter.Write(LeftStick.X);
                        packetWriter.Write(LeftStick.Y);
                        packetWriter.Write(RightStick.X);
                        packetWriter.Write(RightStick.Y);
                        mPreviousLeftStick = LeftStick;
                        mPreviousRightStick = RightStick;
                    }
                    break;
            }
        }


        public static void Deserialize(Character character, PacketReader packetReader, World.PacketTypes packetType, bool forcePos)
        {
            switch (packetType)
            {
                case World.PacketTypes.CharacterData:
                    {
                        // Every field is read even when character is null, so the reader stays
                        // aligned for the data that follows.
                        HalfVector2 pos = new HalfVector2();
                        pos.PackedValue = packetReader.ReadUInt32();
                        HalfVector2 vel = new HalfVector2();
                        vel.PackedValue = packetReader.ReadUInt32();
                        byte LeftStickX = packetReader.ReadByte();
                        byte LeftStickY = packetReader.ReadByte();
                        byte RightStickX = packetReader.ReadByte();
                        byte RightStickY = packetReader.ReadByte();

                        if (character != null)
                        {
                            Vector2 newPos = pos.ToVector2();
                            // Only CharacterData can snap the position directly; otherwise it goes
                            // to NetPosition.
                            if (forcePos == true)
                            {
                                character.Position = newPos;
                            }
                            else
                            {
                                character.NetPosition = newPos;
                            }
                            character.mVelocity = vel.ToVector2();
                            character.mLeftStick.X = LeftStickX;
                            character.mLeftStick.Y = LeftStickY;
                            character.mRightStick.X = RightStickX;
                            character.mRightStick.Y = RightStickY;
                        }
                    }
                    break;
                // Same layout as CharacterData, but the position always goes to NetPosition.
                case World.PacketTypes.CharacterInput:
                    {
                        HalfVector2 pos = new HalfVector2();
                        pos.PackedValue = packetReader.ReadUInt32();
                        HalfVector2 vel = new HalfVector2();
                        vel.PackedValue = packetReader.ReadUInt32();
                        byte LeftStickX = packetReader.ReadByte();
                        byte LeftStickY = packetReader.ReadByte();
                        byte RightStickX = packetReader.ReadByte();
                        byte RightStickY = packetReader.ReadByte();
                        if (character != null)
                        {
                            character.NetPosition = pos.ToVector2();
                            character.mVelocity = vel.ToVector2();
                            character.mLeftStick.X = LeftStickX;
                            character.mLeftStick.Y = LeftStickY;
                            character.mRightStick.X = RightStickX;
                            character.mRightStick.Y = RightStickY;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Overwrites rather than adds, so collecting the same power-up again restarts its
        /// duration.
        /// </summary>
        public void ReceivePowerUp(PowerUpType type, float timer)
        {
            mPowerUpTimers[(int)type] = timer;
            mWorld.PlaySoundEffect(SoundEffectID.PowerUpCollect, this, 0.0f, 0.0f);
            if (mOwner is LocalPlayer == true)
            {
                InputManager.sInstance.AddVibration(((LocalPlayer)mOwner).PlayerData.PlayerIndex, 0.33f, 0.33f, 0.33f);
            }
        }

        public bool HasPowerUp(PowerUpType type)
        {
            // A timer exactly at zero, or below it after its last tick, counts as inactive.
            return mPowerUpTimers[(int)type] > 0.0f;
        }
    }
}
