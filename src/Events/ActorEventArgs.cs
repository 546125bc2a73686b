/*
 * Event payloads for actor events. ActorEventArgs carries the event type, the actor involved and
 * the player credited as killer. FireEventArgs adds a projectile's position, velocity and facing.
 * Every property has a setter, so a handler can change the values it receives.
 */
using System;
using Microsoft.Xna.Framework;

namespace GameProject1.Events
{
    public class ActorEventArgs : EventArgs
    {
        private EventType mType;
        private Actor mActor;
        private Player mKiller;

        /// <summary>
        /// The killer argument may be null; FireEventArgs always passes null for it.
        /// </summary>
        public ActorEventArgs(EventType eventType, Actor actor, Player killer)
        {
            mType = eventType;
            mActor = actor;
            mKiller = killer;
        }
        public EventType eventType
        {
            get { return mType; }
            set { mType = value; }
        }
        public Actor actor
        {
            get { return mActor; }
            set { mActor = value; }
        }
        public Player killer
        {
            get { return mKiller; }
            set { mKiller = value; }
        }
    }

    public class FireEventArgs : ActorEventArgs
    {
        private Vector2 mPosition;
        private Vector2 mVelocity;
        private Vector2 mFacing;


        /// <summary>
        /// The firing actor becomes the base actor, and the killer is left null.
        /// </summary>
        public FireEventArgs(EventType eventType, Vector2 pos, Vector2 velocity, Vector2 facing, Actor owner)
            : base(eventType, owner, null)
        {
            mPosition = pos;
            mVelocity = velocity;
            mFacing = facing;
        }

        /// <summary>
        /// Position of projectile
        /// </summary>
        public Vector2 position
        {
            get { return mPosition; }
            set { mPosition = value; }
        }
        /// <summary>
        /// Velocity of projectile
        /// </summary>
        public Vector2 velocity
        {
            get { return mVelocity; }
            set { mVelocity = value; }
        }
        /// <summary>
        /// Orientation of projectile
        /// </summary>
        public Vector2 facing
        {
            get { return mFacing; }
            set { mFacing = value; }
        }
    }
}
