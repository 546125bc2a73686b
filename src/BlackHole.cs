/*
 * A gravity body that captures any actor whose centre comes within a third of its radius. With a
 * live linked white hole, the actor is moved there at the same offset, a CollisionHole packet is
 * queued and in/out sounds play. Otherwise characters lose all their health and other actors are
 * killed. The white hole link comes from SetWhiteHole and may be null; Update adds the idle sound
 * before the base update.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace GameProject1
{
    /*
     * A black hole: pulls like a sun. What falls into its centre comes out of its white hole;
     * without a white hole it is destroyed.
     */
    public class BlackHole : Object
    {
        private byte mIndex;
        private WhiteHole mWhiteHole;

        public BlackHole(World world, byte index)
            : base(world, null)
        {
            mIndex = index;

            SetAccel(999.9f);
            mMass = 999.9f;

            PlayAnim(AnimationID.BlackHole, true, true, true);
        }

        public WhiteHole GetWhiteHole()
        {
            return mWhiteHole;
        }

        public void SetWhiteHole(WhiteHole whiteHole)
        {
            mWhiteHole = whiteHole;
        }

        public override void Update(float dt)
        {
            UpdateIdleSound(dt, SoundEffectID.BlackHoleIdle);
            base.Update(dt);
        }

        // The World calls this when the centre of actor is inside the black hole
        public override void ApplyCollision(Actor actor)
        {
            // Holes, fixed actors and actors this machine cannot modify are never captured.
            if (actor is BlackHole || actor is WhiteHole || actor.GetFixedPos() || !actor.CanModifyLocally())
                return;

            Vector2 offset = mWorld.CalculateDir(this, actor);
            // Only the inner third captures: a radius of 60 gives 20, compared as squared lengths
            // (400).
            float effectRadius = mRadius / 3.0f;
            if (offset.LengthSquared() >= effectRadius * effectRadius)
                return;

            if (mWhiteHole != null && mWhiteHole.Alive)
            {
                // The actor keeps its offset, now measured from the white hole's centre.
                actor.Position = mWhiteHole.mPosition + offset;
                // mIndex tells the receiving side which black hole the actor went through.
                actor.mCollisionHole = mIndex;
                actor.PendingPacket = World.PacketTypes.CollisionHole;

                mWorld.PlaySoundEffect(SoundEffectID.BlackHoleIn, this, 0.0f, 0.0f);
                mWorld.PlaySoundEffect(SoundEffectID.WhiteHoleOut, mWhiteHole, 0.0f, 0.0f);
            }
            else if (actor is Character)
            {
                // The check with -1 comes before draining the full health, and the kill is
                // credited to this hole's owner.
                if (actor.CanModifyHealth(-1.0f))
                {
                    mWorld.PlaySoundEffect(SoundEffectID.BlackHoleIn, this, 0.0f, 0.0f);
                    actor.ModifyHealth(-actor.GetHealth(), GetOwner());
                }
            }
            else
            {
                mWorld.PlaySoundEffect(SoundEffectID.BlackHoleIn, this, 0.0f, 0.0f);
                actor.PendingPacket = World.PacketTypes.ActorDeath;
                actor.Kill(true);
            }
        }
    }
}
