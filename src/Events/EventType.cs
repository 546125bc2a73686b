/*
 * Declares two event kinds, FireProjectile and CharacterDestroyed, numbered 0 and 1 by default.
 */
using Microsoft.Xna.Framework;

namespace GameProject1.Events
{
    public enum EventType
    {
        FireProjectile,
        CharacterDestroyed,
    }

}
