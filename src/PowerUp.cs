using System;
using Microsoft.Xna.Framework;

namespace GameProject1
{
    /*
     * A power-up: a ship (or one of its orbitrons) that touches it gets its effect for mEffectLifetime seconds.
     * Every RESPAWN_TIME seconds of age, collected or not, the host moves it to a new spawn point.
     */
    public class PowerUp : Actor
    {
        private const float RESPAWN_TIME = 60.0f;

        // colour of each PowerUpType: Invisibility, Invincibility, Speed, Damage
        private static readonly Color[] sColors = { Color.CornflowerBlue, Color.White, Color.Yellow, Color.Red };

        public PowerUpType mType;
        public Color mColor;
        public float mEffectLifetime;

        public PowerUp(World world, Vector2 position, PowerUpType type, float effectLifetime, float age)
            : base(world, null)
        {
            mType = type;
            // The array order must match PowerUpType. A type value outside 0..3 throws
            // IndexOutOfRangeException here.
            mColor = sColors[(int)type];
            mEffectLifetime = effectLifetime;
            // The starting age counts toward RESPAWN_TIME: an age of 45 leaves 15 seconds before
            // the host moves it.
            mAge = age;
            Position = position;

            PlayAnim(AnimationID.PowerUp, true, true, true);
            SetColor(mColor);
        }

        public override void Update(float dt)
        {
            base.Update(dt);

            if (mAge >= RESPAWN_TIME)
            {
                mWorld.RespawnPowerUp(this);
            }
        }
    }
}
