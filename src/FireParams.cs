/*
 * A value type holding one character's projectile settings; CharacterDB builds one for each
 * character type and stores it in CharacterParams. Because it is a struct, assigning it copies
 * every field.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using System.Xml.Serialization;
using Microsoft.Xna.Framework.Audio;

namespace GameProject1
{
    public struct FireParams
    {
        public float mRate;
        public float mMaxVelocity;
        public float mAccel;
        public float mMass;
        public float mPayload;
        public Color mColor;
        public float mLifetime;
        public AnimationID mAnimID;
        public float mScale;
        public FireParams(float rate, float maxVelocity, float accel, float mass, float payload, float lifetime, Color color, AnimationID animID)
        {
            mRate = rate;
            mMaxVelocity = maxVelocity;
            mAccel = accel;
            mMass = mass;
            mPayload = payload;
            mLifetime = lifetime;
            mColor = color;
            mAnimID = animID;
            // mScale is not a constructor argument, so every value built through this constructor
            // starts at scale 1.
            mScale = 1.0f;
        }
    }

}
