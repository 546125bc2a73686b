/*
 * Simulates one body in the World. Each Update ages it and, unless it is fixed, eases its velocity
 * towards mFacing and moves it, adding a share of any network correction. Every position write is
 * wrapped by the World. Gravity and collisions change mVelocity directly and then reset mFacing to
 * it, so the easing keeps the new motion instead of pulling back to the old target. ApplyCollision
 * pushes an overlapping pair apart and marks both actors with CollidedThisFrame and a pending
 * Collision packet; Update clears that flag for the next frame. PreDraw hands the position to the
 * AnimationController before Draw, DrawQuick sets it itself, and a dead actor draws nothing.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using GameProject1.Events;

namespace GameProject1
{
    /*
     * Anything that lives in the World: moves, feels gravity, collides, has health and an owner,
     * and draws itself through its AnimationController.
     */
    public class Actor : GameObject
    {
        // collision radius at scale 1 when the animation gives no collision sphere
        private const float DEFAULT_RADIUS = 32.0f;
        // number of updates over which a position received from the network is blended in
        private const int NET_POS_UPDATES = 10;

        public World mWorld;
        public Player mOwner;
        public float mAge = 0.0f;
        protected bool mAlive = true;
        public AnimationController mAnimControl = new AnimationController();

        public Vector2 mVelocity = Vector2.Zero;
        public Vector2 mFacing = Vector2.Zero;   // the velocity the actor accelerates towards
        public float mAccel = 0.0f;
        public float mMass = 1.0f;
        public float mMaxVelocity = 800.0f;
        public float mHealth = 1.0f;
        public float mMaxHealth = 1.0f;
        public FireParams mFireParams;

        /// <summary>
        /// Per-update share of the last network correction. UpdateVelocity adds it while
        /// mNetPosUpdates counts down from NET_POS_UPDATES, then zeroes it.
        /// </summary>
        public Vector2 mNetDeltaPos = Vector2.Zero;
        public int mNetPosUpdates = 0;
        public byte mCollisionHole = 0;

        public ParticleEffectManager mParticleEffectManager;
        public ParticleEffect mTrailEffect;

        public event EventHandler<ActorEventArgs> mRaiseActorEvent;

        /// <summary>
        /// When true, Update does not move the actor, ApplyGravity ignores it and ApplyCollision
        /// moves only the other actor; two fixed actors do not collide at all.
        /// </summary>
        private bool mFixedPos = false;
        private float mGravityModifier = 1.0f;
        private string mName;
        private bool mInvincible = false;
        private bool mCollidedThisFrame = false;
        /// <summary>
        /// Set to Collision on both actors by ApplyCollision.
        /// </summary>
        private World.PacketTypes mPendingPacket = World.PacketTypes.None;
        private Vector2 mNetPosition = Vector2.Zero;

        public Actor(World world, Player owner)
        {
            mWorld = world;
            mOwner = owner;
            mParticleEffectManager = world.mParticleEffectManager;
        }

        #region Properties
        public override Vector2 Position
        {
            set
            {
                // the world wraps around at its extents
                mWorld.ApplyExtentsCheap(ref value);
                base.Position = value;
            }
        }

        public virtual bool Alive
        {
            get { return mAlive; }
            set { mAlive = value; }
        }

        public virtual float MaxHealth
        {
            get { return mMaxHealth; }
        }

        public float Age
        {
            get { return mAge; }
            set { mAge = value; }
        }

        public float MaxVelocity
        {
            get { return mMaxVelocity; }
            set { mMaxVelocity = value; }
        }

        public float Mass
        {
            get { return mMass; }
            set { mMass = value; }
        }

        public bool Invincible
        {
            get { return mInvincible; }
            set { mInvincible = value; }
        }

        public bool CollidedThisFrame
        {
            get { return mCollidedThisFrame; }
            set { mCollidedThisFrame = value; }
        }

        public World.PacketTypes PendingPacket
        {
            get { return mPendingPacket; }
            set { mPendingPacket = value; }
        }

        // A position received from the network: the actor moves there over the next updates
        public Vector2 NetPosition
        {
            get { return mNetPosition; }
            set
            {
                mNetPosition = value;
                // The offset goes through the same extents check as positions before it is split
                // up. Example: a correction of (100, -50) with NET_POS_UPDATES 10 gives
                // mNetDeltaPos (10, -5) for each of the next ten moves.
                Vector2 delta = value - mPosition;
                mWorld.ApplyExtentsCheap(ref delta);
                mNetDeltaPos = delta / NET_POS_UPDATES;
                mNetPosUpdates = NET_POS_UPDATES;
            }
        }

        public ParticleEffectManager ParticleEffectManager
        {
            get { return mParticleEffectManager; }
        }
        #endregion

        public virtual void Initialize()
        {
            mAnimControl.Position = mPosition;
            mAnimControl.Initialize();
        }

        public virtual void Update(float dt)
        {
            mAge += dt;
            // Cleared at the start of each update so ApplyCollision, which skips a pair only when
            // both actors already collided, can resolve this actor again this frame.
            CollidedThisFrame = false;

            if (!mFixedPos)
            {
                UpdateVelocity(dt);
            }
        }

        // Accelerate towards the facing velocity and move
        public virtual void UpdateVelocity(float dt)
        {
            // Closes the fraction mAccel*dt of the gap to mFacing, capped at 1 so a long step
            // lands exactly on it. With mAccel 5 and dt 0.02 a tenth of the gap closes; mAccel 0
            // leaves the velocity unchanged.
            mVelocity = Vector2.Lerp(mVelocity, mFacing, Math.Min(mAccel * dt, 1.0f));

            // The NetPosition setter sets this counter to 10, so the delta is added on ten moves
            // and the eleventh call clears it.
            if (mNetPosUpdates > 0)
            {
                --mNetPosUpdates;
            }
            else
            {
                mNetDeltaPos = Vector2.Zero;
            }
            // Assigning through Position rather than mPosition keeps the result inside the world's
            // wrapping.
            Position = mPosition + mVelocity * dt + mNetDeltaPos;
        }

        public virtual void PreDraw(float dt)
        {
            if (Alive)
            {
                // The animation is placed before it is updated, so Draw uses this frame's
                // position.
                mAnimControl.Position = mPosition;
                mAnimControl.Update(dt);
            }
        }

        public virtual void Draw(ViewportRenderer renderer)
        {
            if (Alive)
            {
                mAnimControl.Draw(renderer);
            }
        }

        public virtual void DrawQuick(ViewportRenderer renderer)
        {
            if (Alive)
            {
                mAnimControl.Position = mPosition;
                mAnimControl.DrawQuick(renderer);
            }
        }

        public virtual void Kill(bool immediate)
        {
            Alive = false;
            // The trail is stopped and dropped, so a second Kill does not stop it again.
            if (mTrailEffect != null)
            {
                mTrailEffect.Stop(immediate);
                mTrailEffect = null;
            }
        }

        /// <summary>
        /// Pull of sourceActor on this actor
        /// </summary>
        /// <param name="gravityForce">Gravity constant over the squared distance, times dt</param>
        /// <param name="gravityDir">The normalised direction of the pull</param>
        public virtual void ApplyGravity(ref float gravityForce, ref Vector2 gravityDir, Actor sourceActor)
        {
            if (mFixedPos)
            {
                return;
            }

            // The pull scales with the source's mass and gravity modifier, not with this actor's
            // mass, so every body at the same distance gains the same velocity. Example: force
            // 0.5, source mass 4 and modifier 1 add 2 along gravityDir.
            float gravityMagnitude = gravityForce * sourceActor.mMass * sourceActor.GetGravityModifier();
            mVelocity += gravityDir * gravityMagnitude;
            // Facing follows the new velocity so that UpdateVelocity does not ease the pull away
            // again.
            SetFacing(mVelocity);
        }

        // The projectile explodes on this actor
        public virtual void ApplyProjectileCollision(Projectile projectile)
        {
            // An invincible target gets its own sound. This base version deals no damage and only
            // ends the projectile.
            mWorld.PlaySoundEffect(Invincible ? SoundEffectID.ExplosionInvincible : SoundEffectID.Explosion, this, 0.0f, 0.0f);
            mWorld.CreateExplosion(projectile.mPosition);
            projectile.Alive = false;
        }

        // Elastic bounce of actor off this actor, weighted by mass; a fixed actor does not move
        public virtual void ApplyCollision(Actor actor)
        {
            // A pair is skipped only when both sides already collided this frame, so an actor that
            // bounced off one neighbour can still be hit by another.
            if ((actor.CollidedThisFrame == true) && (CollidedThisFrame == true))
                return;

            if (actor.GetFixedPos() && GetFixedPos())
                return;

            Vector2 pushDir = mWorld.CalculateDir(actor, this);
            float dist = pushDir.Length();
            // Depth of interpenetration, never negative: radii 32 and 32 at distance 50 give 14,
            // and touching or separated pairs give 0 and are not moved.
            float overlap = Math.Max(mRadius + actor.mRadius - dist, 0.0f);

            pushDir /= dist;
            Vector2 positionOffset = pushDir * overlap;

            // Velocities before the bounce, used below to judge how hard the hit was.
            Vector2 actorVelocityStore = actor.mVelocity;
            Vector2 velocityStore = mVelocity;

            float totalMass = actor.mMass + mMass;
            // Each side moves by the other's share of the mass. With masses 1 and 3, actorWeight
            // is 0.25 and weight 0.75, so the light actor takes three quarters of the push and of
            // the velocity change, and this actor a quarter.
            float actorWeight = actor.mMass / totalMass;
            float weight = mMass / totalMass;

            // Only the closing speed along pushDir counts. If the pair is already separating,
            // impact is 0 and only the positions are corrected; doubling it reflects that
            // component, as in an elastic bounce.
            float impact = Math.Max(Vector2.Dot(actor.mVelocity - mVelocity, pushDir), 0.0f);
            Vector2 velocityDelta = 2.0f * pushDir * impact;

            // A fixed actor absorbs nothing: the free one takes the whole position offset and
            // velocity change.
            if (actor.GetFixedPos())
            {
                mVelocity += velocityDelta;
                Position = mPosition + positionOffset;
            }
            else if (GetFixedPos())
            {
                actor.mVelocity -= velocityDelta;
                actor.Position = actor.mPosition - positionOffset;
            }
            else
            {
                actor.mVelocity -= velocityDelta * weight;
                actor.Position = actor.mPosition - positionOffset * weight;

                mVelocity += velocityDelta * actorWeight;
                Position = mPosition + positionOffset * actorWeight;
            }

            actor.SetFacing(actor.mVelocity);
            SetFacing(mVelocity);

            // A squared speed change above 200000 (about 447 units per second) plays the collision
            // sound at the actor that changed. The other actor is checked first, and at most one
            // sound plays per pair.
            if ((actor.mVelocity - actorVelocityStore).LengthSquared() > 200000.0f)
            {
                mWorld.PlaySoundEffect(SoundEffectID.Collision, actor, 0.0f, 0.0f);
            }
            else if ((mVelocity - velocityStore).LengthSquared() > 200000.0f)
            {
                mWorld.PlaySoundEffect(SoundEffectID.Collision, this, 0.0f, 0.0f);
            }

            // Both actors are flagged to send a collision packet and are marked so that this pair
            // is not resolved again this frame.
            actor.PendingPacket = World.PacketTypes.Collision;
            PendingPacket = World.PacketTypes.Collision;
            actor.CollidedThisFrame = true;
            CollidedThisFrame = true;
        }

        // Only the host changes actors that belong to nobody
        public virtual bool CanModifyLocally()
        {
            return mWorld.mGameState.IsHost();
        }

        public virtual bool CanModifyHealth(float value)
        {
            // Invincibility blocks only damage: a positive value still passes when the actor can
            // be changed locally.
            return CanModifyLocally() && (Invincible == false || value > 0);
        }

        // Returns the change actually made to the health
        public virtual float ModifyHealth(float value, Player killer)
        {
            float oldHealth = mHealth;
            // Checks neither CanModifyHealth nor Invincible. Health stays within 0 to MaxHealth
            // and the return value is the clamped change: at 0.8 of 1.0, adding 0.5 sets 1.0 and
            // returns 0.2.
            mHealth = MathHelper.Clamp(mHealth + value, 0.0f, MaxHealth);
            return mHealth - oldHealth;
        }

        public virtual void SetFireParams(FireParams fireParams)
        {
            mFireParams = fireParams;
        }

        /// <summary>
        /// The base actor ignores applyPowerUp and returns the stored parameters.
        /// </summary>
        public virtual FireParams GetFireParams(bool applyPowerUp)
        {
            return mFireParams;
        }

        public virtual void SetColor(Color color)
        {
            mAnimControl.Color = color;
        }

        public Color GetColor()
        {
            return mAnimControl.Color;
        }

        public virtual void SetFacing(Vector2 facing)
        {
            mFacing = facing;
        }

        public Vector2 GetFacing()
        {
            return mFacing;
        }

        public bool GetFixedPos()
        {
            return mFixedPos;
        }

        public void SetFixedPos(bool fixedPos)
        {
            mFixedPos = fixedPos;
        }

        public float GetGravityModifier()
        {
            return mGravityModifier;
        }

        public void SetGravityModifier(float gravityModifier)
        {
            mGravityModifier = gravityModifier;
        }

        public float GetHealth()
        {
            return mHealth;
        }

        public void SetHealth(float health)
        {
            mHealth = health;
        }

        public string GetName()
        {
            return mName;
        }

        public void SetName(string name)
        {
            mName = name;
        }

        public Player GetOwner()
        {
            return mOwner;
        }

        // 0 means no owner
        public byte GetOwnerId()
        {
            if (mOwner == null)
            {
                return 0;
            }
            return mOwner.UniqueId;
        }

        public float GetScale()
        {
            return mAnimControl.Scale;
        }

        public void SetDefaultScale(float scale)
        {
            // Changing the scale also rescales the collision radius.
            mAnimControl.Scale = scale;
            UpdateRadius();
        }

        public void SetAccel(float accel)
        {
            mAccel = accel;
        }

        public void SetAnimSpeed(float animSpeed)
        {
            mAnimControl.SetAnimSpeed(animSpeed);
        }

        public void PlayAnim(AnimationID id, bool loop, bool interrupt, bool randStart)
        {
            mAnimControl.Play(id, loop, interrupt, randStart);
            // A new animation may carry a different collision sphere, so the radius is recomputed.
            UpdateRadius();
        }

        public virtual void OnRaiseActorEvent(ActorEventArgs e)
        {
            // Raised only when a handler is subscribed; with none, the event is dropped.
            if (mRaiseActorEvent != null)
            {
                mRaiseActorEvent(this, e);
            }
        }

        // The collision radius follows the animation's collision sphere and the actor's scale
        private void UpdateRadius()
        {
            float radius = DEFAULT_RADIUS;
            List<BoundingSphere> spheres = mAnimControl.GetCollisionSpheres();
            if (spheres.Count > 0)
            {
                // Only the first sphere is used. A sphere of radius 20 at scale 1.5 gives mRadius
                // 30; no sphere at scale 2 gives 64.
                radius = spheres[0].Radius;
            }
            mRadius = radius * mAnimControl.Scale;
        }
    }
}
